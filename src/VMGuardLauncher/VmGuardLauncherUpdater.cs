/*
 * Fetches a signed update envelope, checks it against an embedded RSA public key and strict
 * manifest rules, then downloads the named setup into a per-user updates folder. CheckAsync reads
 * at most 64 KiB and passes the bytes to ParseAndVerify, and the resulting UpdateInfo is returned
 * only when its version is newer than the running one. DownloadWithNetworkRetriesAsync wraps
 * DownloadVerifiedSetupAsync. That method re-checks the URL and either reuses a matching file
 * already on disk or streams to a temporary file, hashing as it writes. It renames the file only
 * after size and SHA-256 match.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VMGuardLauncher;

/// <summary>
/// Verifica e baixa apenas o pacote oficial seguro do proprio launcher.
///
/// Segurança: chave pública RSA embutida, require SHA-256 exato, tamanho máximo e
/// rede/cache sem cookies.  O servidor nunca pode trocar o destino do instalador.
/// </summary>
internal static class VmGuardLauncherUpdater
{
    /// <summary>
    /// As returned by ParseAndVerify, Sha256 is uppercase hex and Url equals Prefix plus FileName.
    /// </summary>
    internal sealed record UpdateInfo(
        Version Version,
        string Url,
        string Sha256,
        long Size,
        string Notes,
        string FileName);

    private const string Endpoint = "https://updates.example/api/client/vmguard/updates/international/stable";
    /// <summary>
    /// An accepted setup URL must be this prefix followed directly by the validated file name, so
    /// the manifest cannot point the download to another address.
    /// </summary>
    private const string Prefix = "https://updates.example/api/client/vmguard/updates/international/stable/files/";

    private const string PublicPem = @"-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAmoNoE9nn43OzuN+DXA0+
xAzXGFsPyC+XoV8qQn/r3FethHQHhKfBncTp+/PHQZafOw3SZgqKDN0BdcI+vSor
qyTU9WS8UgtWbKV7vmIHq1/VMXv5OW5WXJ+oposDhI43lzFx485aYIqN9XRav/cw
XQ56JtS+i3WpwRQj/XDPstEtq8PX/pU7Xx5CFiYmpcht4CcxAQL6yP9p8v1WwkPc
8M33Il+i3GVT2OQmdAF8qInXeIi8KrmxwEwoJpYZEcSJAFEzBTQDvkzk0wwM/F46
AsnZ/Pe4coMc7LFourVe7uwz24q9atOUebrsNbnaRVvyi+6rCJMxldZstK2Hwi+0
b/DvZuxHvWpaTKZ4YYVqUaUNomdhmnOn/my++eOrWBT2N6cqczzbO6debuJNw0bk
Cr7sVHWAzRivbXuXb/+ZsqZyGaD0f4j6lHAPT1URm4UInvqHVOJRe5W5HQKzboP4
ZGLJ6UB7MhH1/ZyJpmQhhVuiLGX2UCXLjFzQuKTqLoYLAgMBAAE=
-----END PUBLIC KEY-----";

    /// <summary>
    /// 512 MiB, the upper bound enforced both when parsing the manifest and while streaming the
    /// download.
    /// </summary>
    private const long MaxSetupBytes = 512L * 1024 * 1024;

    private static HttpClient Client()
    {
        // With redirects off, a 3xx response fails as a non-OK status instead of being followed.
        // Without decompression, Content-Length and the counted bytes refer to the same raw body.
        var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = System.Net.DecompressionMethods.None };
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25) };
    }

    /// <summary>
    /// Valida o envelope externo antes de expor pacote/hash/notas.
    /// </summary>
    internal static UpdateInfo ParseAndVerify(byte[] envelopeBytes, Version installed)
    {
        // The raw envelope is bounded before it reaches the JSON parser, and the decoded manifest
        // is bounded before it reaches the RSA check.
        if (envelopeBytes.Length < 80 || envelopeBytes.Length > 65536)
            throw new InvalidDataException("VM_GUARD_UPDATE_ENVELOPE_INVALID");
        using var env = JsonDocument.Parse(envelopeBytes);
        var manifestB64 = env.RootElement.GetProperty("manifest_base64").GetString() ?? "";
        var signatureB64 = env.RootElement.GetProperty("signature_base64").GetString() ?? "";
        var manifestData = Convert.FromBase64String(manifestB64);
        var signature = Convert.FromBase64String(signatureB64);
        if (manifestData.Length < 80 || manifestData.Length > 16384 || signature.Length != 384)
            throw new InvalidDataException("VM_GUARD_UPDATE_SIGNATURE_FORMAT_INVALID");
        using var rsa = RSA.Create();
        rsa.ImportFromPem(PublicPem);
        // The signature covers the exact manifest bytes with SHA-256 and PSS padding, and no
        // manifest field is read until this check passes.
        if (!rsa.VerifyData(manifestData, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new CryptographicException("VM_GUARD_UPDATE_SIGNATURE_INVALID");
        using var doc = JsonDocument.Parse(manifestData);
        var obj = doc.RootElement;
        string field(string name) =>
            obj.GetProperty(name).GetString() ?? "";
        if (field("schema") != "VMGuardLauncherUpdateV1" ||
            field("channel") != "stable")
            throw new InvalidDataException("VM_GUARD_UPDATE_CHANNEL_INVALID");
        // Major versions outside 1 to 50 are rejected even if they parse.
        if (!Version.TryParse(field("version"), out var version) ||
            version.Major < 1 || version.Major > 50)
            throw new InvalidDataException("VM_GUARD_UPDATE_VERSION_INVALID");
        var fileName = field("setup_file");
        // The name must equal the prefix plus the three-part version, so version 2.4.1 must name
        // VM_Guard_Setup_English_2.4.1.exe. The length and character checks before it fail earlier
        // with the same error.
        if (fileName.Length < 15 || fileName.Length > 120 ||
            !fileName.StartsWith("VM_Guard_Setup_English_", StringComparison.Ordinal) ||
            !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
            fileName.IndexOfAny(new[] { '/', '\\', ':', '?', '#', '%', ' ' }) >= 0 ||
            fileName != "VM_Guard_Setup_English_" + version.ToString(3) + ".exe")
            throw new InvalidDataException("VM_GUARD_UPDATE_FILENAME_INVALID");
        var url = field("setup_url");
        if (url != Prefix + fileName)
            throw new InvalidDataException("VM_GUARD_UPDATE_URL_INVALID");
        var sha = field("sha256");
        // The \A and \z anchors make the pattern match the whole string, so no trailing newline is
        // accepted.
        if (sha.Length != 64 || !System.Text.RegularExpressions.Regex.IsMatch(sha, "\\A[0-9a-fA-F]{64}\\z"))
            throw new InvalidDataException("VM_GUARD_UPDATE_HASH_INVALID");
        var size = obj.GetProperty("size").GetInt64();
        // Sizes below 500,000 bytes or above MaxSetupBytes are refused, and the download loop
        // later holds the body to this exact size.
        if (size < 500_000 || size > MaxSetupBytes)
            throw new InvalidDataException("VM_GUARD_UPDATE_SIZE_INVALID");
        var notes = field("notes");
        // Notes are capped at 600 characters and may not contain control characters such as
        // newlines.
        if (notes.Length > 600 || notes.Any(char.IsControl))
            throw new InvalidDataException("VM_GUARD_UPDATE_NOTES_INVALID");
        // Uppercasing matches Convert.ToHexString output, which the download code compares with
        // ordinal equality.
        return new UpdateInfo(version, url, sha.ToUpperInvariant(), size, notes, fileName);
    }

    internal static async Task<UpdateInfo?> CheckAsync(Version current, CancellationToken ct = default)
    {
        using var http = Client();
        using var msg = new HttpRequestMessage(HttpMethod.Get, Endpoint);
        // Asks intermediaries neither to serve nor to store a cached envelope.
        msg.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache=true, NoStore=true };
        using var res = await http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct);
        // A 404 is read as no update being published and yields null rather than an error.
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        if (res.StatusCode != System.Net.HttpStatusCode.OK)
            throw new HttpRequestException("VM_GUARD_UPDATE_SERVER_STATUS_" + (int)res.StatusCode);
        var declaredLength = res.Content.Headers.ContentLength;
        // A declared length over 64 KiB is refused up front. When the header is absent the
        // comparison is false, and the loop below enforces the same cap.
        if (declaredLength > 65536)
            throw new InvalidDataException("VM_GUARD_UPDATE_ENVELOPE_TOO_LARGE");
        using var stream = await res.Content.ReadAsStreamAsync(ct);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            // Counts bytes as they arrive, so a body with a missing or false Content-Length still
            // cannot exceed 64 KiB.
            if (output.Length + read > 65536)
                throw new InvalidDataException("VM_GUARD_UPDATE_ENVELOPE_TOO_LARGE");
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
        }
        var info = ParseAndVerify(output.ToArray(), current);
        // Only a strictly greater version is offered; an equal or older signed manifest returns
        // null.
        return info.Version > current ? info : null;
    }

    /// <summary>
    /// Root must exist and not be a reparse point. The directory is created if needed, then refused
    /// if it is itself a reparse point.
    /// </summary>
    private static void EnsureSafeUpdatePath(string root, string directory)
    {
        if (!Directory.Exists(root) ||
            (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("VM_GUARD_UPDATE_ROOT_UNTRUSTED");
        Directory.CreateDirectory(directory);
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("VM_GUARD_UPDATE_DIRECTORY_REDIRECTED");
    }

    /// <summary>
    /// Falhas de rede ou de arquivo temporariamente bloqueado são repetidas até três vezes,
    /// com pausa cancelável de 2/4/8 s.
    /// </summary>
    internal static async Task<string> DownloadWithNetworkRetriesAsync(
        UpdateInfo update,
        IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        Exception? last = null;
        // Four attempts in all; the filter lets only the first three failures be retried, so the
        // fourth exception propagates unchanged.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            try { return await DownloadVerifiedSetupAsync(update, progress, ct); }
            catch (Exception ex) when (
                (attempt < 3) && (ex is HttpRequestException ||
                    (ex is IOException ioEx && VmGuardNativeFileRecovery.IsTransient(ioEx))))
            {
                last = ex;
                // Resets progress because the next attempt starts over with a fresh temporary
                // file.
                progress?.Report(0);
                // 2 << attempt gives waits of 2, 4 and 8 seconds after the first, second and third
                // failures.
                await Task.Delay(TimeSpan.FromSeconds(2 << attempt), ct);
            }
        }
        throw last ?? new HttpRequestException("VM_GUARD_UPDATE_DOWNLOAD_RETRY_FAILED");
    }

    /// <summary>
    /// Baixa em arquivo temporário, valida tamanho/hash e só então o move para o nome final.
    /// </summary>
    internal static async Task<string> DownloadVerifiedSetupAsync(
        UpdateInfo update,
        IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        // Repeats the URL rule from ParseAndVerify, because any caller can construct an
        // UpdateInfo.
        if (update.Url != Prefix + update.FileName)
            throw new UnauthorizedAccessException("VM_GUARD_UPDATE_URL_NOT_TRUSTED");
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenmeRex");
        if (!Directory.Exists(root)) Directory.CreateDirectory(root);
        var updatesRoot = Path.Combine(root, "VMGuardLauncher", "updates");
        var appRoot = Path.Combine(root, "VMGuardLauncher");
        if (!Directory.Exists(appRoot))
            Directory.CreateDirectory(appRoot);
        // Each level is checked in turn, so neither the app folder nor the updates folder can
        // route the write through a reparse point.
        EnsureSafeUpdatePath(root, appRoot);
        EnsureSafeUpdatePath(appRoot, updatesRoot);
        // The new GUID name, together with FileMode.CreateNew below, means the temp file never
        // reuses an existing path.
        var temp = Path.Combine(updatesRoot, Guid.NewGuid().ToString("N") + ".partial");
        var final = Path.Combine(updatesRoot, update.FileName);
        // A setup from an earlier download with matching size and hash is returned without network
        // access; otherwise it is replaced after a new download.
        if (File.Exists(final))
        {
            if ((File.GetAttributes(final) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("VM_GUARD_UPDATE_FILE_REDIRECTED");
            using var fileStream = File.OpenRead(final);
            if (fileStream.Length == update.Size &&
                Convert.ToHexString(SHA256.HashData(fileStream)) == update.Sha256)
                return final;
        }
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(updatesRoot))!);
        // Requires the setup size plus a 128 MiB margin free on the target drive.
        if (drive.AvailableFreeSpace < update.Size + 128L * 1024 * 1024)
            throw new IOException("VM_GUARD_UPDATE_NOT_ENOUGH_SPACE");
        using var http = Client();
        // The client's 25-second timeout would cut off large downloads, so it is raised to 25
        // minutes here.
        http.Timeout = TimeSpan.FromMinutes(25);
        try
        {
            using var response = await http.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
                throw new HttpRequestException("VM_GUARD_UPDATE_DOWNLOAD_STATUS_" + (int)response.StatusCode);
            var declared = response.Content.Headers.ContentLength;
            // A declared Content-Length must match the manifest size. A missing header is allowed
            // because the loop enforces the size.
            if (declared is long d && d != update.Size)
                throw new InvalidDataException("VM_GUARD_UPDATE_DOWNLOAD_SIZE_MISMATCH");
            using var sha = SHA256.Create();
            long received = 0;
            await using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous))
            await using (var input = await response.Content.ReadAsStreamAsync(ct))
            {
                var buffer = new byte[128 * 1024];
                int read;
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    received += read;
                    if (received > update.Size || received > MaxSetupBytes)
                        throw new InvalidDataException("VM_GUARD_UPDATE_SIZE_EXCEEDED");
                    // Hashes the same buffer that is written, so the digest covers exactly the
                    // bytes on disk.
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    // Reports the percentage of the manifest size: for example, 250,000 of 500,000
                    // bytes reports 50.
                    progress?.Report((int)(received * 100 / update.Size));
                }
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                await file.FlushAsync(ct);
                // Flush(true) also forces operating-system buffers to disk before the file is
                // verified and renamed.
                file.Flush(true);
            }
            // A short body ends the loop without error, so the byte count is checked here as well
            // as the hash.
            if (received != update.Size || Convert.ToHexString(sha.Hash!) != update.Sha256)
                throw new CryptographicException("VM_GUARD_UPDATE_SHA256_MISMATCH");
            if (File.Exists(final))
            {
                if ((File.GetAttributes(final) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("VM_GUARD_UPDATE_FINAL_REDIRECTED");
                // File.Move without overwrite fails when the target exists, so the old setup is
                // deleted after its reparse-point check.
                File.Delete(final);
            }
            File.Move(temp, final);
            return final;
        }
        finally
        {
            // Removes the temp file after any failure; after a successful move it no longer
            // exists. Delete errors are ignored so they do not mask the original exception.
            try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { }
        }
    }
}
