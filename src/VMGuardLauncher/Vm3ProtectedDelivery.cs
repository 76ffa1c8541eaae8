using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BriteRen;
using BriteRen.Vmod3;

namespace VMGuardLauncher;

/// <summary>
/// Client of the protected delivery API: the owned catalogue, the encrypted package cache and the
/// plaintext .scs downloads. Every request carries the session's Bearer token and this PC's
/// device id; nothing is trusted until its size and SHA-256 match the catalogue entry.
/// </summary>
internal sealed class Vm3ProtectedDelivery
{
    private static readonly Uri DefaultAuthority = new("https://portal.example/");
    /// <summary>
    /// VMG_VMOD3_AUTHORITY points the client at another server (a test or staging host).
    /// </summary>
    private static Uri Authority => Environment.GetEnvironmentVariable("VMG_VMOD3_AUTHORITY") is { Length: > 0 } value
        ? new Uri(value) : DefaultAuthority;

    /// <summary>
    /// Redirects are off, so the Bearer token is never resent to another host, and cookies are off.
    /// The timeout covers the largest package; catalogue calls use a shorter deadline.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false, UseCookies = false
    })
    {
        Timeout = TimeSpan.FromMinutes(30),
    };

    private static readonly string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static readonly string CacheRoot = Path.Combine(LocalAppData, "ZenmeRex", "VMGuardSimpleQA", "protected-cache");
    private static readonly Lazy<string> Device = new(() => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        Vm3DeviceInstallationIdStore.ReadOrCreate(Path.Combine(LocalAppData, "ZenmeRex", "VMGuardLauncher", "device-installation.id"))))).ToLowerInvariant());

    /// <summary>
    /// 64 lowercase hex characters: the SHA-256 of this installation's stored id, so the window
    /// and the Steam wrapper process see the same value.
    /// </summary>
    internal static string DeviceId => Device.Value;

    /// <summary>
    /// The path is filled even on false, so a caller can tell a missing package from an altered
    /// one. An entry that is not a valid release gets an empty path.
    /// </summary>
    internal static bool VerifyCached(Vm3OwnedPackage item, out string path)
    {
        path = "";
        if (item is null || !Vm3ProtectionReview.ValidRelease(item)) return false;
        path = Path.Combine(CacheRoot, item.ArtifactId, item.ReleaseId, item.FileName);
        return Vm3CommercialV2ReleaseBindings.ValidLocalCiphertext(item.ToModFile(), path);
    }

    /// <summary>
    /// The path must lie under root, and no existing folder or file from root down to it may be a
    /// link. Called before and after CreateDirectory, so a link planted in between is caught.
    /// </summary>
    internal static void AssertCacheDirectoryTree(string root, string path)
    {
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string full = Path.GetFullPath(path);
        if (!full.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("VMOD3_CACHE_OUTSIDE_ROOT");
        string current = fullRoot;
        foreach (string part in full[fullRoot.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            if ((Directory.Exists(current) || File.Exists(current)) &&
                ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0 || new FileInfo(current).LinkTarget is not null))
                throw new IOException("VMOD3_CACHE_LINK_BLOCKED");
        }
    }

    /// <summary>
    /// Only relative /api/vmod3/ endpoints may carry the session's Bearer token.
    /// </summary>
    internal static HttpRequestMessage RequestV2(HttpMethod method, string endpoint, string token, string deviceId)
    {
        if (string.IsNullOrWhiteSpace(token) || token.Length > 8192 || token.Any(ch => ch <= ' ' || ch >= 0x7f))
            throw new UnauthorizedAccessException("VMOD3_LOGIN_REQUIRED");
        if (deviceId is null || deviceId.Length != 64 || !deviceId.All(Uri.IsHexDigit))
            throw new InvalidOperationException("VMOD3_BAD_DEVICE_ID");
        if (!endpoint.StartsWith("/api/vmod3/", StringComparison.Ordinal) || endpoint.Contains("..") || endpoint.Contains('?'))
            throw new InvalidOperationException("VMOD3_ENDPOINT_FORBIDDEN");
        var req = new HttpRequestMessage(method, new Uri(Authority, endpoint));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.Add("X-VMOD3-Device-ID", deviceId);
        req.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true, NoCache = true };
        return req;
    }

    /// <summary>
    /// The game tag inside the artifact id (as in Vm3CommercialV2ReleaseBindings.ValidForGame) must
    /// be the catalogue's game; an id tagged with both games, or with the other one, is refused.
    /// </summary>
    internal static bool CatalogHasUnambiguousGame(string game, string artifact)
    {
        if (game is not ("ETS2" or "ATS") || string.IsNullOrWhiteSpace(artifact)) return false;
        string normalized = artifact.ToLowerInvariant();
        bool ats = normalized.Contains("_ats_", StringComparison.Ordinal) || normalized.EndsWith("_ats", StringComparison.Ordinal);
        bool ets2 = normalized.Contains("_ets2_", StringComparison.Ordinal) || normalized.EndsWith("_ets2", StringComparison.Ordinal);
        return ats != ets2 && (ats ? "ATS" : "ETS2") == game;
    }

    /// <summary>
    /// The product and game pairs that have an approved release.
    /// </summary>
    internal static bool SupportedProductGame(string product, string artifact, string game) =>
        CatalogHasUnambiguousGame(game, artifact) && SupportedProduct(product, game);

    internal static bool SupportedProduct(string product, string game) => product switch
    {
        "vm_loading" or "vm_loading_cegonha" or "vm_collision" => game is "ETS2" or "ATS",
        "vm_sider" or "vm_cacamba" or "vm_constellation_dinamico" => game == "ETS2",
        _ => false
    };

    /// <summary>
    /// Per-game folder under local application data for plaintext .scs files; never the mod folder.
    /// </summary>
    internal static string PhysicalTempRoot(string game) => game is "ETS2" or "ATS"
        ? Path.Combine(LocalAppData, "ZenmeRex", "VMGuardLauncher", "physical-temp", game)
        : throw new ArgumentException("VMOD3_GAME_UNKNOWN", nameof(game));

    /// <summary>
    /// True when the temp file is gone. Only files inside the game's temp folder are deleted; a
    /// file that cannot be removed gives false rather than an exception.
    /// </summary>
    internal static bool DeleteAuthorizedPhysicalTemp(Vm3OwnedPackage item, string source)
    {
        if (string.IsNullOrWhiteSpace(source)) return true;
        try
        {
            string full = Path.GetFullPath(source);
            if (item is not null && full.StartsWith(PhysicalTempRoot(item.Game) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) == 0)
                File.Delete(full);
            return !File.Exists(full);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    /// <summary>
    /// Removes plaintext left behind by a session that crashed. A file still in use stays.
    /// </summary>
    internal static void RecoverStalePhysicalDownloads(string game)
    {
        string root = PhysicalTempRoot(game);
        if (!Directory.Exists(root)) return;
        AssertCacheDirectoryTree(LocalAppData, root);
        foreach (string file in Directory.EnumerateFiles(root))
        {
            try { if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0) File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    internal async Task<IReadOnlyList<Vm3OwnedPackage>> OwnedAsync(string bearer, string deviceId, CancellationToken ct = default)
    {
        using var req = RequestV2(HttpMethod.Get, "/api/vmod3/owned", bearer, deviceId);
        using var document = await SendJsonAsync(req, ct);
        return Packages(document.RootElement);
    }

    /// <summary>
    /// True only when the server reports this V2 device key as ACTIVE.
    /// </summary>
    internal async Task<bool> EnrolledSignedV2Async(string bearer, Vm3DeviceV2Proof device)
    {
        using var req = RequestV2(HttpMethod.Get, "/api/vmod3/device-enrollment/status", bearer, device.DeviceId);
        using var document = await SendJsonAsync(req, default);
        var data = document.RootElement;
        return Text(data, "device_id") == device.DeviceId && string.Equals(Text(data, "status"), "ACTIVE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The signed catalogue: the server issues a challenge for this device, the device key signs
    /// it, and the catalogue comes back only for that signature.
    /// </summary>
    internal async Task<IReadOnlyList<Vm3OwnedPackage>> OwnedSignedV2Async(string bearer, Vm3DeviceV2Proof device)
    {
        string challengeId, canonical, customerId, licenseId;
        using (var req = RequestV2(HttpMethod.Post, "/api/vmod3/owned-v2/challenges", bearer, device.DeviceId))
        using (var issued = await SendJsonAsync(req, default))
        {
            challengeId = Text(issued.RootElement, "challenge_id");
            canonical = Text(issued.RootElement, "challenge");
            using var parsed = JsonDocument.Parse(canonical, new JsonDocumentOptions { MaxDepth = 5 });
            if (Text(parsed.RootElement, "device_id") != device.DeviceId)
                throw new UnauthorizedAccessException("VMOD3_V2_CHALLENGE_DEVICE_MISMATCH");
            customerId = Text(parsed.RootElement, "customer_id");
            licenseId = Text(parsed.RootElement, "license_id");
        }
        using var signed = RequestV2(HttpMethod.Post, "/api/vmod3/owned-v2", bearer, device.DeviceId);
        signed.Content = JsonContent.Create(new
        {
            challenge_id = challengeId,
            challenge_signature_base64 = device.SignIssuedChallenge(canonical, challengeId, customerId, licenseId, DateTimeOffset.UtcNow)
        });
        using var document = await SendJsonAsync(signed, default);
        return Packages(document.RootElement);
    }

    /// <summary>
    /// The whole install of one purchased package, stage by stage (VmGuardInstallHelp.Stage keys):
    /// the entitlement is confirmed with the server, the ciphertext and the plaintext .scs are
    /// downloaded and verified, the .scs and the product's company files go into the mod folder,
    /// the plugin runtime into the game's plugins folder, and the receipt is written last. Every
    /// stage is reported before it runs, so a failure can be explained with the last stage seen.
    /// Collision installs its complete three-part set.
    /// </summary>
    internal async Task DownloadAsync(Vm3OwnedPackage package, string token, Action<Vm3DownloadProgress> progress, CancellationToken ct)
    {
        void Stage(string stage) => progress(new Vm3DownloadProgress(stage, 0, 0, 0));
        Stage("verify_entitlement_and_product");
        if (package is null || !Vm3ProtectionReview.ValidRelease(package)) throw new UnauthorizedAccessException("VMOD3_RELEASE_NOT_OWNED");
        if (VmGameRouting.IsGameRunning(package.Game)) throw new InvalidOperationException("VMOD3_INSTALL_CLOSE_GAME_BEFORE_WRITING_PLUGIN");
        string exe = GameExecutable(package.Game);
        Vm3PaidReleaseCompatibilityGate.RequireCompatiblePaidRelease(package, exe);
        var owned = await OwnedAsync(token, DeviceId, ct);
        if (!owned.Any(x => Vm3ProtectionReview.ExactRelease(x, package))) throw new UnauthorizedAccessException("VMOD3_RELEASE_NOT_OWNED");
        IReadOnlyList<Vm3OwnedPackage> parts = Vm3CollisionBundlePolicy.IsCollision(package)
            ? Vm3CollisionBundlePolicy.RequireComplete(owned, package) : [package];

        var ciphertexts = new List<string>();
        foreach (var part in parts)
        {
            Stage("download_stream");
            string cipher = await DownloadAuthorizedAsync(part, token, DeviceId, new StageProgress("download_stream", progress), ct);
            Stage("verify_hash");
            if (!VerifyCached(part, out string verified) || verified != cipher) throw new CryptographicException("VMOD3_CACHE_HASH_INVALID");
            ciphertexts.Add(cipher);
        }
        if (parts.Count > 1 && !Vm3CollisionBundlePolicy.AllCached(parts)) throw new CryptographicException("VMOD3_COLLISION_BUNDLE_CACHE_INCOMPLETE");
        foreach (var part in parts)
        {
            Stage("download_official_scs");
            string source = Vm3SecurePhysicalPrecache.RestoreAuthorizedSource(part, DeviceId)
                ?? await DownloadAuthorizedPhysicalFallbackAsync(part, token, DeviceId, ct);
            try
            {
                Stage("install_permanent_scs");
                if (VmGameRouting.IsGameRunning(part.Game)) throw new InvalidOperationException("VMOD3_INSTALL_GAME_STARTED_DURING_DOWNLOAD");
                VmPermanentScsInstall.Install(part, source);
            }
            finally
            {
                if (!DeleteAuthorizedPhysicalTemp(part, source)) throw new IOException("VMOD3_PHYSICAL_TEMP_CLEANUP_FAILED");
            }
        }
        if (Vm3CompanyBundle.Required(package) && !Vm3CompanyBundle.Verified(package) ||
            Vm3SiderCompanyAddon.IsFr(package) && !Vm3SiderCompanyAddon.Verified(package))
        {
            Stage("download_company_bau");
            string company = await Vm3CompanyBundle.DownloadAsync(token, DeviceId, package);
            try
            {
                Stage("install_company_bau");
                if (Vm3SiderCompanyAddon.IsFr(package)) Vm3SiderCompanyAddon.Install(package, null, company);
                else Vm3CompanyBundle.Install(package, company);
            }
            finally { Vm3CompanyBundle.DeleteTemp(company); }
        }
        if (Vm3CegonhaCompanyAddon.Required(package))
        {
            Stage("install_company_cegonha");
            Vm3CegonhaCompanyAddon.Install(package);
        }
        if (Vm3SiderCompanyAddon.Required(package) && !Vm3SiderCompanyAddon.Verified(package))
        {
            Stage("install_permanent_scs");
            Vm3SiderCompanyAddon.Install(package);
        }
        Stage("install_native_plugin");
        string plugin = VmProductPluginInstaller.EnsureInstalled(package.ProductId, package.Game, exe, true,
            VmProductPluginInstaller.HasKnownMigrationSource(package.ProductId, package.Game, exe));
        Stage("save_protected_install");
        Vm3ActualInstallReceipt.SaveVerified(package, ciphertexts[0], exe, plugin);
        progress(new Vm3DownloadProgress("save_protected_install", package.PackageSize, package.PackageSize, 0));
    }

    /// <summary>
    /// The game's executable from the saved choice, else from Steam discovery.
    /// </summary>
    private static string GameExecutable(string game)
    {
        string? root;
        try { root = VmInstallPathPreferences.SelectedGameRoot(game); }
        catch (DirectoryNotFoundException) { root = null; }
        root ??= VmGameRouting.DiscoverGameRoot(VmInstallPathPreferences.GameTitle(game), VmGameRouting.BinaryName(game))
            ?? throw new FileNotFoundException("VMOD3_INSTALL_STEAM_GAME_NOT_FOUND");
        string exe = Path.Combine(root, "bin", "win_x64", VmGameRouting.BinaryName(game));
        return VmGameRouting.IsExactGameExecutable(exe, game) ? exe : throw new InvalidDataException("VMOD3_INSTALL_STEAM_GAME_INVALID");
    }

    /// <summary>
    /// Download progress under the install stage's key.
    /// </summary>
    private sealed class StageProgress(string stage, Action<Vm3DownloadProgress> report) : IProgress<Vm3DownloadProgress>
    {
        public void Report(Vm3DownloadProgress value) => report(value with { Stage = stage });
    }

    /// <summary>
    /// Makes sure the verified package of this exact release is in the cache and returns the path
    /// that VerifyCached gives. Nothing is downloaded when the cache already verifies.
    /// </summary>
    internal async Task<string> DownloadAuthorizedAsync(Vm3OwnedPackage item, string token, string device,
        IProgress<Vm3DownloadProgress>? progress = null, CancellationToken ct = default)
    {
        if (VerifyCached(item, out string path)) return path;
        if (path.Length == 0) throw new InvalidDataException("VMOD3_RELEASE_INVALID");
        await DownloadVerifiedAsync(item.DownloadUrl, token, device, path, item.PackageSize, item.PackageHash, progress, ct);
        if (!VerifyCached(item, out path)) throw new CryptographicException("VMOD3_CACHE_HASH_INVALID");
        return path;
    }

    /// <summary>
    /// A verified plaintext .scs in the game's temp folder. The caller removes it with
    /// DeleteAuthorizedPhysicalTemp once it has been copied where it belongs.
    /// </summary>
    internal async Task<string> DownloadAuthorizedPhysicalFallbackAsync(Vm3OwnedPackage item, string token, string device,
        CancellationToken ct = default)
    {
        if (item is null || !Vm3ProtectionReview.ValidRelease(item)) throw new InvalidDataException("VMOD3_RELEASE_INVALID");
        string path = Path.Combine(PhysicalTempRoot(item.Game), item.ArtifactId + "_" + Guid.NewGuid().ToString("N") + ".scs");
        await DownloadVerifiedAsync("/api/vmod3/physical/" + item.ArtifactId, token, device, path, item.SourceSize, item.SourceHash, null, ct);
        return path;
    }

    /// <summary>
    /// Streams into a new partial file beside the target, checks the exact size and SHA-256, and
    /// only then moves it into place. Any failure leaves no file behind.
    /// </summary>
    private static async Task DownloadVerifiedAsync(string endpoint, string token, string device, string target,
        long size, string sha256, IProgress<Vm3DownloadProgress>? progress, CancellationToken ct)
    {
        string directory = Path.GetDirectoryName(target)!;
        AssertCacheDirectoryTree(LocalAppData, directory);
        Directory.CreateDirectory(directory);
        AssertCacheDirectoryTree(LocalAppData, directory);
        using var req = RequestV2(HttpMethod.Get, endpoint, token, device);
        using var response = await Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        Refuse(response);
        if (response.Content.Headers.ContentLength is { } length && length != size)
            throw new InvalidDataException("VMOD3_DOWNLOAD_SIZE_MISMATCH");
        string partial = target + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous))
            {
                await Vm3EncryptedTransfer.CopyAsync(source, output, size, progress, ct);
                output.Flush(true);
            }
            string actual;
            using (var written = new FileStream(partial, FileMode.Open, FileAccess.Read, FileShare.Read))
                actual = Convert.ToHexString(await SHA256.HashDataAsync(written, ct));
            if (!actual.Equals(sha256, StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException("VMOD3_CACHE_HASH_INVALID");
            if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("VMOD3_CACHE_LINK_BLOCKED");
            File.Move(partial, target, true);
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }

    /// <summary>
    /// 401 and 403 mean the server refused this session; any other failure keeps its status so
    /// callers can tell a transient outage from a refusal.
    /// </summary>
    private static void Refuse(HttpResponseMessage response)
    {
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new Vm3SessionRejectedException(response.StatusCode);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException("VMOD3_SERVER_" + (int)response.StatusCode, null, response.StatusCode);
    }

    /// <summary>
    /// Bounded read (64 KiB per answer on a 45-second deadline) of a JSON object that says "ok": true.
    /// </summary>
    private static async Task<JsonDocument> SendJsonAsync(HttpRequestMessage req, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(45));
        using var response = await Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        Refuse(response);
        if (response.Content.Headers.ContentLength is > 1_048_576) throw new InvalidDataException("VMOD3_RESPONSE_TOO_LARGE");
        await using var body = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var bytes = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int read;
        while ((read = await body.ReadAsync(buffer, deadline.Token)) > 0)
        {
            if (bytes.Length + read > 1_048_576) throw new InvalidDataException("VMOD3_RESPONSE_TOO_LARGE");
            bytes.Write(buffer, 0, read);
        }
        var document = JsonDocument.Parse(bytes.ToArray(), new JsonDocumentOptions { MaxDepth = 8 });
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
        {
            document.Dispose();
            throw new InvalidDataException("VMOD3_SERVER_RESPONSE_DENIED");
        }
        return document;
    }

    private static string Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    private static long Number(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long n) ? n : 0;

    /// <summary>
    /// "packages" becomes the owned list; entries that are not a valid release are left out.
    /// </summary>
    private static IReadOnlyList<Vm3OwnedPackage> Packages(JsonElement root)
    {
        if (!root.TryGetProperty("packages", out var packages) || packages.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("VMOD3_CATALOG_INVALID");
        return packages.EnumerateArray().Where(p => p.ValueKind == JsonValueKind.Object).Select(p => new Vm3OwnedPackage
        {
            ProductId = Text(p, "product_id"),
            ArtifactId = Text(p, "artifact_id"),
            ReleaseId = Text(p, "release_id"),
            Game = Text(p, "game"),
            Name = Text(p, "name"),
            Version = Text(p, "version"),
            FileName = Text(p, "file_name"),
            DownloadUrl = Text(p, "download_url"),
            PackageHash = Text(p, "package_sha256"),
            SourceHash = Text(p, "source_sha256"),
            PackageSize = Number(p, "package_size"),
            SourceSize = Number(p, "source_size"),
        }).Where(Vm3ProtectionReview.ValidRelease).ToArray();
    }
}
