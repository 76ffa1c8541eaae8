/*
 * Covers several rule checks that return answers without side effects. They are package identity
 * validation for catalog entries, verification of signed update envelopes, Portuguese-to-English
 * text translation, and the mapping of install exceptions to stable diagnostic codes. The file
 * also checks creation of the per-device installation id, which is the one check here that touches
 * the disk. Most tests pass one good case and then vary a single input to show what is refused.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BriteRen;
using BriteRen.Vmod3;
using VMGuardLauncher;

namespace ZalmeFen.Tests;

public class RulesTests
{
    /// <summary>
    /// 64 hex characters, the length of a SHA-256 digest written in hex.
    /// </summary>
    private static readonly string Sha = new('a', 64);

    [Fact]
    public void PackageIdentityRules()
    {
        // The baseline is accepted: the file name is the artifact id plus .vmod3, and the download
        // URL is the relative catalog path for that artifact.
        Assert.True(Vmod3CatalogDelivery.Validate("vm_loading", "vm_loading_ets2_1", "vm_loading_ets2_1.vmod3", "r-1.2", "/api/vmod3/download/vm_loading_ets2_1", Sha, 10));
        // Each following case changes one argument against the baseline: a parent-path segment in
        // the file name, an absolute URL to another host, the reserved device name CON, a product
        // id containing dots, a non-hex hash, and a zero size.
        Assert.False(Vmod3CatalogDelivery.Validate("vm_loading", "vm_loading_ets2_1", "../vm_loading_ets2_1.vmod3", "r-1.2", "/api/vmod3/download/vm_loading_ets2_1", Sha, 10));
        Assert.False(Vmod3CatalogDelivery.Validate("vm_loading", "vm_loading_ets2_1", "vm_loading_ets2_1.vmod3", "r-1.2", "https://elsewhere/api/vmod3/download/vm_loading_ets2_1", Sha, 10));
        Assert.False(Vmod3CatalogDelivery.Validate("vm_loading", "CON", "CON.vmod3", "r-1.2", "/api/vmod3/download/CON", Sha, 10));
        Assert.False(Vmod3CatalogDelivery.Validate("vm..x", "vm_loading_ets2_1", "vm_loading_ets2_1.vmod3", "r-1.2", "/api/vmod3/download/vm_loading_ets2_1", Sha, 10));
        Assert.False(Vmod3CatalogDelivery.Validate("vm_loading", "vm_loading_ets2_1", "vm_loading_ets2_1.vmod3", "r-1.2", "/api/vmod3/download/vm_loading_ets2_1", "xyz", 10));
        Assert.False(Vmod3CatalogDelivery.Validate("vm_loading", "vm_loading_ets2_1", "vm_loading_ets2_1.vmod3", "r-1.2", "/api/vmod3/download/vm_loading_ets2_1", Sha, 0));
        // ValidSourceHash refuses this size even though the hash is well formed.
        Assert.False(Vmod3CatalogDelivery.ValidSourceHash(Sha, 17179869185L));
    }

    [Fact]
    public void UpdateChannelRefusesUnsignedOrAlteredEnvelopes()
    {
        // The manifest itself is well formed, so only the signature and the envelope vary across
        // the cases below.
        var manifest = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            schema = "VMGuardLauncherUpdateV1", channel = "stable", version = "9.0.0", setup_file = "VM_Guard_Setup_English_9.0.0.exe",
            setup_url = "https://updates.example/api/client/vmguard/updates/international/stable/files/VM_Guard_Setup_English_9.0.0.exe",
            sha256 = Sha, size = 600000, notes = "x"
        }));
        byte[] Envelope(byte[] signature) => JsonSerializer.SerializeToUtf8Bytes(new { manifest_base64 = Convert.ToBase64String(manifest), signature_base64 = Convert.ToBase64String(signature) });
        using var foreignKey = RSA.Create(3072);
        // The signature comes from a fresh 3072-bit key created here, so verification must fail as
        // a cryptographic error.
        var forged = foreignKey.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        Assert.Throws<CryptographicException>(() => VmGuardLauncherUpdater.ParseAndVerify(Envelope(forged), new Version(1, 0)));
        // A 16-byte signature and a 10-byte body that is not JSON are both rejected as malformed
        // data.
        Assert.Throws<InvalidDataException>(() => VmGuardLauncherUpdater.ParseAndVerify(Envelope(new byte[16]), new Version(1, 0)));
        Assert.Throws<InvalidDataException>(() => VmGuardLauncherUpdater.ParseAndVerify(new byte[10], new Version(1, 0)));
    }

    [Fact]
    public void EnglishTextsGoThroughTheirThreeTiers()
    {
        // Translation keeps the original letter case and the surrounding whitespace, carries a
        // trailing number into the translated phrase, leaves unknown text alone, and turns null
        // into an empty string.
        Assert.Equal("PLAY", VmEnglishCopy.Translate("JOGAR"));
        Assert.Equal("  Play\n", VmEnglishCopy.Translate("  Jogar\n"));
        Assert.Equal("Your mod library: 3", VmEnglishCopy.Translate("Sua biblioteca de mods: 3"));
        Assert.Equal("Conta 7", VmEnglishCopy.Translate("Conta 7"));
        Assert.Equal("", VmEnglishCopy.Translate(null));
    }

    [Fact]
    public void InstallDiagnosticsGiveStableCodes()
    {
        // The HTTP status takes priority over the message, so a 503 whose message names a
        // cache-hash error still yields HTTP503.
        Assert.Equal("HTTP503", VmGuardInstallHelp.Code(new HttpRequestException("VMOD3_CACHE_HASH_INVALID", null, HttpStatusCode.ServiceUnavailable)));
        // Without a status, the code comes from the message with its VMOD3_ prefix removed.
        Assert.Equal("CACHE_HASH_INVALID", VmGuardInstallHelp.Code(new IOException("VMOD3_CACHE_HASH_INVALID")));
        // The stage name refines access errors, giving the native-plugin stage its own code.
        Assert.Equal("PLUGIN_ACCESS_DENIED", VmGuardInstallHelp.Code(new UnauthorizedAccessException(), "install_native_plugin"));
        Assert.Equal("ACCESS_DENIED", VmGuardInstallHelp.Code(new UnauthorizedAccessException(), "download_stream"));
        Assert.Equal("TIMEOUT", VmGuardInstallHelp.Code(new TaskCanceledException()));
        // Explain ends with the stage's readable name and the code prefixed with VMG-, and an
        // unknown stage falls back to "product preparation".
        Assert.EndsWith("Stage: package download. Code: VMG-HTTP429.", VmGuardInstallHelp.Explain(new HttpRequestException("x", null, HttpStatusCode.TooManyRequests), "download_stream"));
        Assert.EndsWith("Stage: product preparation. Code: VMG-UNEXPECTED_FAILURE.", VmGuardInstallHelp.Explain(new Exception("x"), "unknown"));
        // An HTTP error with no status counts as transient, but an Unauthorized one does not.
        Assert.True(VmGuardInstallHelp.IsTransientCatalogError(new HttpRequestException("x")));
        Assert.False(VmGuardInstallHelp.IsTransientCatalogError(new HttpRequestException("x", null, HttpStatusCode.Unauthorized)));
    }

    [Fact]
    public void InstallationIdIsCreatedOnceAndNeverReplaced()
    {
        var path = Path.Combine(TestHome.NewDir(), "sub", "device.id");
        // The sub folder does not exist yet, so ReadOrCreate must create the parent folder as well
        // as the file.
        var id = Vm3DeviceInstallationIdStore.ReadOrCreate(path);
        Assert.Matches("^[0-9a-f]{32}$", id);
        Assert.Equal(id, Vm3DeviceInstallationIdStore.ReadOrCreate(path));
        File.WriteAllText(path, "{not-a-guid}");
        // A corrupt id file raises InvalidDataException and is left exactly as it was, so the id
        // is never silently regenerated.
        Assert.Throws<InvalidDataException>(() => Vm3DeviceInstallationIdStore.ReadOrCreate(path));
        Assert.Equal("{not-a-guid}", File.ReadAllText(path));
    }
}
