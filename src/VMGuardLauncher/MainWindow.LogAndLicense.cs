using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;

namespace VMGuardLauncher;

public partial class MainWindow
{
    /// <summary>
    /// Appends one JSON line to the security log. Logging never throws, so it cannot change the
    /// outcome of the operation it records.
    /// </summary>
    private static void WriteEvent(string kind, string detail)
    {
        try
        {
            Directory.CreateDirectory(Storage);
            File.AppendAllText(EventFile, JsonSerializer.Serialize(new { time = DateTime.UtcNow.ToString("O"), kind, detail }) + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Shows the latest 200 events of the security log, newest first.
    /// </summary>
    private void RefreshLog()
    {
        var lines = new List<string>();
        try
        {
            if (File.Exists(EventFile))
                foreach (var line in File.ReadLines(EventFile).TakeLast(200).Reverse())
                {
                    try
                    {
                        using var entry = JsonDocument.Parse(line);
                        var e = entry.RootElement;
                        lines.Add(e.GetProperty("time").GetString() + "   " + e.GetProperty("kind").GetString() + "   " + e.GetProperty("detail").GetString());
                    }
                    catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { }
                }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { lines.Add("Registro indisponível."); }
        SecurityLog.ItemsSource = lines;
    }

    /// <summary>
    /// A short code for a failure, safe to show and to log: never the exception's own text.
    /// </summary>
    private static string ClassifyError(Exception error) => VmGuardInstallHelp.Code(error);

    private static string SafeVm3Error(Exception error) => "VMG-" + ClassifyError(error);

    /// <summary>
    /// Brings the licence-dependent controls in line with the current licence and busy state.
    /// </summary>
    private void ApplyAuth()
    {
        LicenseKey.IsEnabled = !working;
        RefreshGames();
    }

    /// <summary>
    /// Opens an https address in the default browser; anything else is ignored.
    /// </summary>
    private static void Url(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) return;
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Win32Exception) { }
    }

    /// <summary>
    /// The official store, the same hosts that the store cookie and page script accept.
    /// </summary>
    private static bool IsOfficialSite(Uri? uri) =>
        uri is not null && uri.Scheme == Uri.UriSchemeHttps && uri.Host.ToLowerInvariant() is "loja.example" or "www.loja.example";

    private static string Pack(string file) => "pack://application:,,,/Assets/" + file;

    /// <summary>
    /// No licence issuer key ships with this build, so every receipt is refused (fail-closed).
    /// </summary>
    private static RSA Issuer() => throw new CryptographicException("Emissor da licença não configurado");

    /// <summary>
    /// Activates the key on this PC: the server signs a receipt bound to this PC's legacy id and
    /// its non-exportable RSA key, and the receipt counts only after it validates.
    /// </summary>
    private async Task<SignedPermit> RequestLicense(string key)
    {
        using var issuer = Issuer();
        using var device = DeviceIdentity.OpenOrCreateBoundKey();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        using var response = await http.PostAsJsonAsync(Endpoint, new
        {
            product_id = Sku,
            license_key = key,
            device_id = DeviceIdentity.LegacyBuild93Hash(),
            device_public_key = Convert.ToBase64String(device.ExportSubjectPublicKeyInfo())
        });
        if (!response.IsSuccessStatusCode) throw new UnauthorizedAccessException("Licença recusada pela VPS");
        var permit = await response.Content.ReadFromJsonAsync<SignedPermit>() ?? throw new CryptographicException("Recibo comercial malformado");
        CryptographicOperations.ZeroMemory(permit.Validate(Sku, issuer, device, DateTime.UtcNow));
        return permit;
    }

    private async void ActivateLicense_Click(object sender, RoutedEventArgs e)
    {
        if (working) return;
        await ActivateShopLicenseAsync(LicenseKey.Text.Trim());
        if (!authorized) ActivationStatus.Text = ShopStatus.Text;
    }
}
