/*
 * Downloads, verifies and installs a fixed company archive that one owned product needs in its
 * game's mod folder. Each stage checks the file against an expected size and SHA-256 pair. Install
 * and Verified choose between two pairs through IsFr, and DownloadAsync can also take a third pair
 * from Vm3SiderCompanyAddon. DownloadAsync writes into a per-user temporary folder and returns
 * that path. Install then stages a copy beside the destination, backs up a recognized existing
 * archive, swaps the copy in and verifies the result, and DeleteTemp removes the temporary file.
 * Reparse points are refused along the way.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace VMGuardLauncher;

internal static class Vm3CompanyBundle
{
    internal const string FileName = "CompanyBau.scs";
    internal const long Size = 12_761_301;
    internal const string Hash = "1AA7537F20AB8316CBC2E7DE2F10F753FFE71B8008F9C56F2B8BCC8B1F302092";
    private const string FrHash = "4A18AF10204A2B75EE539909EBB1432FCB161DD9B739DA73ADC93E1F1539A993";
    private const long FrSize = 12_240_543;
    private const string KnownLegacy = "6B9E6D06CFE38AC22EC75E6A530C2EC972FA5EE6DC8801DCC2AB4685D956E498";
    /// <summary>
    /// One shared client serves every download, and redirects and cookies are disabled.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromMinutes(8) };
    /// <summary>
    /// IsFr also calls Required, so the alternate size and hash apply only to that artifact id
    /// within the required product and game.
    /// </summary>
    private static bool IsFr(Vm3OwnedPackage item) => item.ArtifactId == "vm_loading_ets2_fr_150_20261127" && Required(item);
    private static long ExpectedSize(Vm3OwnedPackage item) => IsFr(item) ? FrSize : Size;
    private static string ExpectedHash(Vm3OwnedPackage item) => IsFr(item) ? FrHash : Hash;
    internal static bool Required(Vm3OwnedPackage item) => item?.ProductId == "vm_loading" && item.Game == "ETS2";
    private static string Sha(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
    /// <summary>
    /// Returns false for directories, because File.Exists is false for them, and for any reparse
    /// point or entry with a link target.
    /// </summary>
    private static bool Regular(string path) { if (!File.Exists(path)) return false; var info = new FileInfo(path); return (info.Attributes & FileAttributes.ReparsePoint) == 0 && info.LinkTarget == null; }
    private static string ModFolder(Vm3OwnedPackage item, string? modDir)
    {
        if (!Required(item)) throw new UnauthorizedAccessException("VMG_COMPANY_NOT_OWNED_PRODUCT");
        return Path.GetDirectoryName(VmPermanentScsInstall.Target(item, modDir))!;
    }
    internal static bool Verified(Vm3OwnedPackage item, string? modDir = null)
    {
        // Packages that do not need the archive count as verified, so callers can pass any
        // package.
        if (!Required(item)) return true;
        // I/O, access, argument, data and unsupported-path errors, including ModFolder failures,
        // make the result false instead of throwing.
        try
        {
            var destination = Path.Combine(ModFolder(item, modDir), FileName);
            return Regular(destination) && new FileInfo(destination).Length == ExpectedSize(item) && Sha(destination).Equals(ExpectedHash(item), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException or NotSupportedException) { return false; }
    }
    private static string TempFolder()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenmeRex", "VMGuardLauncher", "company-bundle-temp");
        Directory.CreateDirectory(folder);
        // The attribute check runs after CreateDirectory, so a junction already standing in place
        // of the folder also stops the download.
        if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) throw new IOException("VMG_COMPANY_CACHE_REDIRECTED");
        return folder;
    }
    internal static async Task<string> DownloadAsync(string token, string deviceId, Vm3OwnedPackage? item = null)
    {
        var fr = item is not null && IsFr(item);
        var siderFr = item is not null && Vm3SiderCompanyAddon.IsFr(item);
        // For example, a Sider FR package takes its size and hash from Vm3SiderCompanyAddon and
        // also uses the fr-company endpoint with its artifact id.
        var expectedSize = fr ? FrSize : siderFr ? Vm3SiderCompanyAddon.FrBytes : Size;
        var expectedHash = fr ? FrHash : siderFr ? Vm3SiderCompanyAddon.FrSha : Hash;
        var endpoint = fr || siderFr ? "/api/vmod3/fr-company/" + item!.ArtifactId : "/api/vmod3/company-bau/ets2";
        using var request = Vm3ProtectedDelivery.RequestV2(HttpMethod.Get, endpoint, token, deviceId);
        using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        // A 401 or 403 is reported as a missing purchase, and any other non-success status is
        // reported as the server being unavailable.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new UnauthorizedAccessException("VMG_COMPANY_PURCHASE_REQUIRED");
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("VMG_COMPANY_SERVER_UNAVAILABLE", null, response.StatusCode);
        // The Content-Length and the X-Company-Bau-SHA256 header are checked before any byte is
        // written, and a missing length fails because null never equals the expected size.
        if (response.Content.Headers.ContentLength != expectedSize
            || !response.Headers.TryGetValues("X-Company-Bau-SHA256", out var h)
            || !string.Equals(h.FirstOrDefault(), expectedHash, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("VMG_COMPANY_SERVER_METADATA_INVALID");
        // A random name opened with CreateNew means a concurrent download never overwrites another
        // file.
        var path = Path.Combine(TempFolder(), Guid.NewGuid().ToString("N") + ".scs.part");
        // On any failure, including a hash mismatch, the partial file is deleted and the exception
        // is rethrown.
        try
        {
            // Flush(true) forces the data to disk before the file is re-read for the size and hash
            // check.
            await using (var source = await response.Content.ReadAsStreamAsync())
            await using (var target = new FileStream(path, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None, BufferSize = 1 << 20 }))
            { await source.CopyToAsync(target, 1 << 20); await target.FlushAsync(); target.Flush(true); }
            if (new FileInfo(path).Length != expectedSize || !Sha(path).Equals(expectedHash, StringComparison.OrdinalIgnoreCase)) throw new CryptographicException("VMG_COMPANY_DOWNLOAD_HASH_INVALID");
            return path;
        }
        catch { if (File.Exists(path)) File.Delete(path); throw; }
    }
    internal static void DeleteTemp(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var tempRoot = TempFolder();
        var fullPath = Path.GetFullPath(path);
        // The trailing separator limits deletion to files inside the temp folder, so a sibling
        // path such as company-bundle-temp2 does not match.
        if (!fullPath.StartsWith(tempRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return;
        if (Regular(fullPath)) File.Delete(fullPath);
    }
    private static void VerifiedBackup(string original)
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenmeRex", "VMGuardLauncher", "company-bau-backups");
        Directory.CreateDirectory(directory);
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("VMG_COMPANY_BACKUP_DIR_REDIRECTED");
        var backup = Path.Combine(directory, "CompanyBau_" + Guid.NewGuid().ToString("N") + ".scs.bak");
        // The backup is compared by length and hash and is kept after a successful install.
        File.Copy(original, backup, overwrite: false);
        if (new FileInfo(backup).Length != new FileInfo(original).Length || Sha(backup) != Sha(original)) throw new IOException("VMG_COMPANY_BACKUP_VERIFY_FAILED");
    }
    internal static string Install(Vm3OwnedPackage item, string source, string? modDir = null)
    {
        // Installation is refused while the game is running.
        if (!Required(item) || BriteRen.VmGameRouting.IsGameRunning(item.Game)) throw new InvalidOperationException("VMG_COMPANY_GAME_RUNNING_OR_WRONG_PRODUCT");
        var folder = ModFolder(item, modDir);
        var destination = Path.Combine(folder, FileName);
        // An already correct archive returns at once, and the source is not even checked.
        if (Regular(destination) && Verified(item, modDir)) return destination;
        if (!Regular(source) || new FileInfo(source).Length != ExpectedSize(item) || !Sha(source).Equals(ExpectedHash(item), StringComparison.OrdinalIgnoreCase)) throw new CryptographicException("VMG_COMPANY_SOURCE_INVALID");
        Directory.CreateDirectory(folder);
        // The destination is rejected if the folder is a reparse point, the target name is a
        // directory, or the existing file is not a regular file.
        if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0 || Directory.Exists(destination) || (File.Exists(destination) && !Regular(destination))) throw new IOException("VMG_COMPANY_DESTINATION_UNTRUSTED");
        var replace = Regular(destination);
        // An existing archive is replaced only when its hash is the known legacy one or the other
        // variant's hash, so installing FR over a file matching Hash is allowed, and any unknown
        // file is preserved by throwing.
        if (replace && !Sha(destination).Equals(KnownLegacy, StringComparison.OrdinalIgnoreCase) && !Sha(destination).Equals(IsFr(item) ? Hash : FrHash, StringComparison.OrdinalIgnoreCase))
            throw new IOException("VMG_COMPANY_EXISTING_UNKNOWN_PRESERVED");
        // Staging in the destination folder keeps the copy on the same volume, which File.Replace
        // needs.
        var staging = destination + ".vmguard-" + Guid.NewGuid().ToString("N") + ".part";
        // The finally block deletes the staging file on failure, and after a successful move or
        // replace it no longer exists.
        try
        {
            File.Copy(source, staging, overwrite: false);
            if (new FileInfo(staging).Length != ExpectedSize(item) || !Sha(staging).Equals(ExpectedHash(item), StringComparison.OrdinalIgnoreCase)) throw new CryptographicException("VMG_COMPANY_COPY_HASH_INVALID");
            // Checking again just before the swap covers a game started while the copy was being
            // hashed.
            if (BriteRen.VmGameRouting.IsGameRunning(item.Game)) throw new InvalidOperationException("VMG_COMPANY_GAME_STARTED_DURING_INSTALL");
            if (replace) { VerifiedBackup(destination); File.Replace(staging, destination, null, ignoreMetadataErrors: true); }
            else File.Move(staging, destination, overwrite: false);
            // The installed file is hashed once more in place, and a mismatch throws even though
            // the swap has already happened.
            if (!Verified(item, modDir)) throw new CryptographicException("VMG_COMPANY_INSTALL_VERIFY_FAILED");
            return destination;
        }
        finally { if (File.Exists(staging)) File.Delete(staging); }
    }
}
