/*
 * Detects the WinFsp driver through its registry install path and, with the user's consent,
 * downloads the vendor installer, checks its size and SHA-256 against fixed values and runs it
 * elevated. Every failure surfaces as an InvalidOperationException carrying a fixed message code,
 * which the physical fallback classifier matches to decide whether staging may proceed.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using Microsoft.Web.WebView2.Core;

namespace VMGuardLauncher
{
    // Vendor prerequisite, not a VM Guard filesystem driver.
    internal static class VmWinFspPrerequisite
    {
        private const string OfficialMsi = "https://github.com/winfsp/winfsp/releases/download/v2.2B5/winfsp-2.2.26286.msi";
        private const string ExpectedSha256 = "293FFB9BCC0B625C85079FE85FA77F8FE98170ABA51A02AC9C83D58F6C3B0E2F";
        /// <summary>
        /// Cap of 48 MiB, applied to the declared Content-Length and again to the bytes actually
        /// read.
        /// </summary>
        private const long MaxMsiBytes = 48L * 1024L * 1024L;

        /// <summary>
        /// Checks both the 32-bit registry view and the native key. An InstallDir pointing at a
        /// folder that no longer exists counts as not installed.
        /// </summary>
        internal static bool IsInstalled()
        {
            foreach (var key in new[] { @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\WinFsp", @"HKEY_LOCAL_MACHINE\SOFTWARE\WinFsp" })
            {
                var dir = Microsoft.Win32.Registry.GetValue(key, "InstallDir", null) as string;
                if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns at once when WinFsp is present. Declining the prompt throws INSTALL_REQUIRED,
        /// which the fallback classifier treats as recoverable. The MSI goes to a unique temp file
        /// that the outer finally tries to delete, ignoring IO and access errors.
        /// </summary>
        internal static async Task InstallWithConsentAsync(Window? owner, bool english)
        {
            if (IsInstalled()) return;
            string msg = english
                ? "VM Guard needs the WinFsp Windows filesystem driver for protected mods.\n\nWinFsp is currently missing. Download the official WinFsp installer from the developer, verify its SHA-256 and ask Windows permission to install it?\n\nNo game files, licenses or mods will be changed."
                : "O VM Guard precisa do componente WinFsp do Windows para montar os mods protegidos.\n\nO WinFsp não está instalado. Baixar o instalador oficial do desenvolvedor, verificar o SHA-256 e pedir autorização do Windows para instalá-lo?\n\nNenhum arquivo dos jogos, licença ou mod será alterado.";
            if ((owner == null ? MessageBox.Show(msg, "VM Guard • WinFsp", MessageBoxButton.YesNo, MessageBoxImage.Information) : MessageBox.Show(owner, msg, "VM Guard • WinFsp", MessageBoxButton.YesNo, MessageBoxImage.Information)) != MessageBoxResult.Yes)
                throw new InvalidOperationException("VMOD3_WINFSP_INSTALL_REQUIRED");
            var temp = Path.Combine(Path.GetTempPath(), "vmguard-winfsp-" + Guid.NewGuid().ToString("N") + ".msi");
            try
            {
                // Hash and size failures become HASH_INVALID. HTTP errors and cancellations,
                // including the three-minute client timeout, become DOWNLOAD_FAILED.
                try
                {
                    using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
                    // ResponseHeadersRead lets the declared length be checked before the body is
                    // downloaded.
                    using var response = await client.GetAsync(OfficialMsi, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();
                    // When no length is declared the pattern does not match, and only the running
                    // total below limits the size.
                    if (response.Content.Headers.ContentLength is > MaxMsiBytes) throw new CryptographicException("WINFSP_VENDOR_MSI_OVERSIZED");
                    using var source = await response.Content.ReadAsStreamAsync();
                    using var dest = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough);
                    var buffer = new byte[65536]; long total = 0; int n;
                    using var sha = SHA256.Create();
                    // The hash is computed while writing, so the file is never read back before it
                    // is checked.
                    while ((n = await source.ReadAsync(buffer)) > 0)
                    {
                        total += n;
                        if (total > MaxMsiBytes) throw new CryptographicException("WINFSP_VENDOR_MSI_OVERSIZED");
                        sha.TransformBlock(buffer, 0, n, null, 0);
                        await dest.WriteAsync(buffer.AsMemory(0, n));
                    }
                    sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                    await dest.FlushAsync(); dest.Flush(true);
                    // Files under 100,000 bytes are rejected along with any hash mismatch.
                    if (total < 100_000 || Convert.ToHexString(sha.Hash!) != ExpectedSha256)
                        throw new CryptographicException("WINFSP_VENDOR_MSI_SHA_MISMATCH");
                }
                catch (CryptographicException) { throw new InvalidOperationException("VMOD3_WINFSP_HASH_INVALID"); }
                catch (HttpRequestException) { throw new InvalidOperationException("VMOD3_WINFSP_DOWNLOAD_FAILED"); }
                catch (TaskCanceledException) { throw new InvalidOperationException("VMOD3_WINFSP_DOWNLOAD_FAILED"); }
                // A Win32Exception from starting the elevated process, such as a refused elevation
                // prompt, becomes ADMIN_REQUIRED.
                try
                {
                    // The runas verb with UseShellExecute asks Windows for elevation. msiexec is
                    // taken from the system directory and runs with /passive and /norestart.
                    var psi = new ProcessStartInfo { FileName = Path.Combine(Environment.SystemDirectory, "msiexec.exe"), Arguments = "/i \"" + temp + "\" /passive /norestart", Verb = "runas", UseShellExecute = true };
                    using var installer = Process.Start(psi);
                    if (installer == null) throw new InvalidOperationException("VMOD3_WINFSP_INSTALL_FAILED");
                    await installer.WaitForExitAsync();
                    // Only exit codes 0 and 3010 are accepted.
                    if (installer.ExitCode != 0 && installer.ExitCode != 3010)
                        throw new InvalidOperationException("VMOD3_WINFSP_INSTALL_FAILED");
                }
                catch (Win32Exception) { throw new InvalidOperationException("VMOD3_WINFSP_ADMIN_REQUIRED"); }
                // The registry is checked again, so a zero exit code without an installed driver
                // still fails.
                if (!IsInstalled()) throw new InvalidOperationException("VMOD3_WINFSP_INSTALL_FAILED");
                if (owner != null) MessageBox.Show(owner, english ? "WinFsp was installed successfully. VM Guard will continue checking the protected components." : "WinFsp instalado com sucesso. O VM Guard continuará verificando os componentes protegidos.", "VM Guard", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
    }
}
