/*
 * Tests the protected delivery client against the loopback server: which owned-catalogue entries
 * survive parsing, how each HTTP refusal maps to an exception, verified downloads with cache
 * reuse, the physical fallback, and the path rules for the cache and temp folders. Each test
 * registers the routes it needs just before calling the client. Tests in the "user state"
 * collection run one at a time, so they do not overlap other tests that share per-user state.
 */
using System.Net;
using System.Security.Cryptography;
using VMGuardLauncher;

namespace ZalmeFen.Tests;

[Collection("user state")]
public class DeliveryTests
{
    /// <summary>
    /// Read once for the class; every request below sends it, and the first test checks that it is
    /// 64 lower-case hex characters.
    /// </summary>
    private static readonly string Device = Vm3ProtectedDelivery.DeviceId;

    [Fact]
    public async Task OwnedCatalogueBecomesValidPackagesAndCarriesTheSession()
    {
        var good = Loopback.Package("vm_sider", [1, 2, 3], Loopback.Scs(64));
        // An ATS release of vm_sider, a pairing that SupportedProductGame refuses further down, so
        // OwnedAsync is expected to drop it.
        var wrongGame = new Vm3OwnedPackage { ProductId = "vm_sider", ArtifactId = "vm_sider_ats_x1", ReleaseId = "r1", Game = "ATS", FileName = "vm_sider_ats_x1.vmod3", DownloadUrl = "/api/vmod3/download/vm_sider_ats_x1", PackageHash = good.PackageHash, PackageSize = 3, SourceHash = good.SourceHash, SourceSize = 64 };
        Loopback.Route("/api/vmod3/owned", 200, "{\"ok\":true,\"packages\":[" + Loopback.Json(good) + "," + Loopback.Json(wrongGame) + "]}");

        var owned = await new Vm3ProtectedDelivery().OwnedAsync(Loopback.Bearer, Device);
        // Single proves that the unsupported entry was filtered out instead of failing the whole
        // catalogue.
        var only = Assert.Single(owned);
        Assert.True(Vm3ProtectionReview.ExactRelease(good, only));
        Assert.True(Vm3ProtectionReview.ValidRelease(only));
        // The loopback stores the Authorization and device-id headers joined by "|", so this one
        // check covers both headers.
        Assert.Equal("Bearer " + Loopback.Bearer + "|" + Device, Loopback.Seen["/api/vmod3/owned"]);
        Assert.Matches("^[0-9a-f]{64}$", Device);
    }

    [Fact]
    public async Task OnlyRefusalsOfTheSessionRevokeIt()
    {
        var delivery = new Vm3ProtectedDelivery();
        // Both 401 and 403 count as a refusal of the session, and the exception carries the
        // status.
        foreach (var status in new[] { 401, 403 })
        {
            Loopback.Route("/api/vmod3/owned", status, "{}");
            var rejected = await Assert.ThrowsAsync<Vm3SessionRejectedException>(() => delivery.OwnedAsync(Loopback.Bearer, Device));
            Assert.Equal((HttpStatusCode)status, rejected.HttpStatus);
        }
        // A 503 is an outage, not a refusal: it surfaces as a plain HttpRequestException that is
        // classed as transient.
        Loopback.Route("/api/vmod3/owned", 503, "{}");
        var outage = await Assert.ThrowsAsync<HttpRequestException>(() => delivery.OwnedAsync(Loopback.Bearer, Device));
        Assert.Equal(HttpStatusCode.ServiceUnavailable, outage.StatusCode);
        Assert.True(VmGuardInstallHelp.IsTransientCatalogError(outage));
        // A 200 reply whose ok is false is treated as a malformed answer.
        Loopback.Route("/api/vmod3/owned", 200, "{\"ok\":false,\"packages\":[]}");
        await Assert.ThrowsAsync<InvalidDataException>(() => delivery.OwnedAsync(Loopback.Bearer, Device));
        // The route still serves the ok:false body, so the UnauthorizedAccessException here comes
        // from the malformed bearer, not from the reply that gave InvalidDataException above.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => delivery.OwnedAsync("bad bearer", Device));
    }
    
    [Fact]
    public async Task PackageDownloadsLandOnlyWhenVerified()
    {
        var delivery = new Vm3ProtectedDelivery();
        // 300,000 random bytes stand in for the ciphertext; Package sets PackageHash to their
        // SHA-256 and PackageSize to their length.
        var cipher = RandomNumberGenerator.GetBytes(300_000);
        var good = Loopback.Package("vm_loading", cipher, Loopback.Scs(64));
        // Nothing is cached yet, but the out value still gives the cache path that the later
        // asserts use.
        Assert.False(Vm3ProtectedDelivery.VerifyCached(good, out var expected));

        // Three bad bodies: 1000 bytes and one byte too many are wrong lengths
        // (InvalidDataException), while right-length random bytes only fail the hash check
        // (CryptographicException).
        foreach (var (served, refusal) in new[] { (cipher[..1000], typeof(InvalidDataException)), (cipher.Concat(new byte[] { 1 }).ToArray(), typeof(InvalidDataException)), (RandomNumberGenerator.GetBytes(cipher.Length), typeof(CryptographicException)) })
        {
            Loopback.Route(good.DownloadUrl, new Loopback.Reply(200, served));
            await Assert.ThrowsAsync(refusal, () => delivery.DownloadAuthorizedAsync(good, Loopback.Bearer, Device));
            // After each refusal neither the final file nor any partial file is left in the cache
            // folder.
            Assert.False(File.Exists(expected));
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(expected)!));
        }

        Loopback.Route(good.DownloadUrl, new Loopback.Reply(200, cipher));
        Assert.Equal(expected, await delivery.DownloadAuthorizedAsync(good, Loopback.Bearer, Device));
        Assert.True(Vm3ProtectedDelivery.VerifyCached(good, out _));
        // The second download must be served from the cache, so the hit count for the download URL
        // stays the same.
        int hits = Loopback.Hits[good.DownloadUrl];
        Assert.Equal(expected, await delivery.DownloadAuthorizedAsync(good, Loopback.Bearer, Device));
        Assert.Equal(hits, Loopback.Hits[good.DownloadUrl]);

        // Altered on disk: VerifyCached still names the path, so the caller can say "altered".
        File.WriteAllBytes(expected, new byte[cipher.Length]);
        Assert.False(Vm3ProtectedDelivery.VerifyCached(good, out var altered));
        Assert.Equal(expected, altered);

        // The fallback fetches the plaintext from the "/api/vmod3/physical/<artifact>" route that
        // Package registered, and it lands under the ETS2 temp root.
        var plain = await delivery.DownloadAuthorizedPhysicalFallbackAsync(good, Loopback.Bearer, Device);
        Assert.StartsWith(Vm3ProtectedDelivery.PhysicalTempRoot("ETS2"), plain);
        Assert.Equal(good.SourceHash, Loopback.Sha(File.ReadAllBytes(plain)));
        Assert.True(Vm3ProtectedDelivery.DeleteAuthorizedPhysicalTemp(good, plain));
        Assert.False(File.Exists(plain));
    }

    [Fact]
    public void CacheAndTempPathRules()
    {
        // A real folder plus a symbolic link to it, to check that the tree rule looks at the
        // actual folders and not only at the path text.
        var root = TestHome.NewDir();
        var real = Directory.CreateDirectory(Path.Combine(root, "real")).FullName;
        Directory.CreateSymbolicLink(Path.Combine(root, "link"), real);
        Vm3ProtectedDelivery.AssertCacheDirectoryTree(root, Path.Combine(real, "a", "b"));
        Assert.Throws<IOException>(() => Vm3ProtectedDelivery.AssertCacheDirectoryTree(root, Path.Combine(root, "link", "a")));
        Assert.Throws<IOException>(() => Vm3ProtectedDelivery.AssertCacheDirectoryTree(root, Path.Combine(TestHome.NewDir(), "a")));
        // root + "-sibling" begins with the same characters as root but lies outside it, so a
        // plain string-prefix test would accept it.
        Assert.Throws<IOException>(() => Vm3ProtectedDelivery.AssertCacheDirectoryTree(root, root + "-sibling"));

        var temp = Vm3ProtectedDelivery.PhysicalTempRoot("ATS");
        Assert.Throws<ArgumentException>(() => Vm3ProtectedDelivery.PhysicalTempRoot("GTA"));
        Directory.CreateDirectory(temp);
        // A leftover file in the ATS temp root must be cleared by RecoverStalePhysicalDownloads.
        File.WriteAllText(Path.Combine(temp, "leftover.scs"), "x");
        Vm3ProtectedDelivery.RecoverStalePhysicalDownloads("ATS");
        Assert.Empty(Directory.GetFiles(temp));

        // Only Game is set, which is enough for the temp-path check to refuse a file outside the
        // temp root.
        var package = new Vm3OwnedPackage { Game = "ATS" };
        var foreign = Path.Combine(root, "user.scs");
        File.WriteAllText(foreign, "mine");
        Assert.False(Vm3ProtectedDelivery.DeleteAuthorizedPhysicalTemp(package, foreign));
        Assert.True(File.Exists(foreign));

        Assert.True(Vm3ProtectedDelivery.SupportedProductGame("vm_collision", "vm_collision_ats_x", "ATS"));
        Assert.False(Vm3ProtectedDelivery.SupportedProductGame("vm_sider", "vm_sider_ats_x", "ATS"));
        // An id that names both games, or neither game, does not resolve to one game.
        Assert.False(Vm3ProtectedDelivery.CatalogHasUnambiguousGame("ETS2", "vm_x_ets2_ats_1"));
        Assert.False(Vm3ProtectedDelivery.CatalogHasUnambiguousGame("ETS2", "vm_loading_plain"));
        // RequestV2 refuses a relative path that climbs out of /api/vmod3 and an absolute URL on
        // another host.
        Assert.Throws<InvalidOperationException>(() => Vm3ProtectedDelivery.RequestV2(HttpMethod.Get, "/api/vmod3/../admin", Loopback.Bearer, Device));
        Assert.Throws<InvalidOperationException>(() => Vm3ProtectedDelivery.RequestV2(HttpMethod.Get, "https://elsewhere/api/vmod3/owned", Loopback.Bearer, Device));
    }
}
