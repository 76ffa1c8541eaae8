/*
 * Tests the install pipeline on a temporary ATS home and shows which stages run before it stops.
 * Home saves the game root and mod folder choices, Owned publishes a single owned package, and
 * each DownloadAsync records the stages it reports. The second class starts a copy of /bin/sleep
 * named like the ATS binary, so the checks for a running game find it. Its collection turns
 * parallelization off so that process cannot affect other tests.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using VMGuardLauncher;

namespace ZalmeFen.Tests;

/// <summary>
/// The install pipeline on a temporary ATS home with the loopback server. Saved game and mod
/// folder choices are per user, so these run in the "user state" collection, one at a time.
/// </summary>
[Collection("user state")]
public class InstallTests
{
    /// <summary>
    /// Returns the exe path under bin/win_x64 of a fresh Steam-style root; the mod folder sits in a
    /// separate temp directory.
    /// </summary>
    private static (string Exe, string ModDir) Home()
    {
        var root = TestHome.SteamGame("ATS");
        var modDir = Directory.CreateDirectory(Path.Combine(TestHome.NewDir(), "American Truck Simulator", "mod")).FullName;
        // These saved choices are per user, which is why the class belongs to the "user state"
        // collection.
        VmInstallPathPreferences.ChooseGameRoot("ATS", root);
        VmInstallPathPreferences.ChooseModFolder("ATS", modDir);
        return (Path.Combine(root, "bin", "win_x64", "amtrucks.exe"), modDir);
    }

    private static Vm3OwnedPackage Owned(byte[] source)
    {
        // The ciphertext is 5000 random bytes; the plaintext that gets installed comes from the
        // physical route that Package registers.
        var package = Loopback.Package("vm_loading", RandomNumberGenerator.GetBytes(5000), source, "ATS");
        Loopback.Route("/api/vmod3/owned", 200, "{\"ok\":true,\"packages\":[" + Loopback.Json(package) + "]}");
        return package;
    }

    [Fact]
    public async Task InstallRunsEveryStageUpToThePluginStep()
    {
        var (exe, modDir) = Home();
        var package = Owned(Loopback.Scs(20_000));
        var stages = new List<string>();
        var failure = await Assert.ThrowsAsync<CryptographicException>(() =>
            new Vm3ProtectedDelivery().DownloadAsync(package, Loopback.Bearer, p => stages.Add(p.Stage), default));

        // Distinct counts each stage once when it is reported more than once; the run reaches
        // install_native_plugin and fails there with CryptographicException.
        Assert.Equal(new[] { "verify_entitlement_and_product", "download_stream", "verify_hash", "download_official_scs", "install_permanent_scs", "install_native_plugin" }, stages.Distinct());
        // Explain turns the last reported stage into the text shown to the user.
        Assert.Contains("Stage: driver and plugin installation.", VmGuardInstallHelp.Explain(failure, stages[^1]));
        // The permanent SCS is already in place as "VMGuard_<artifact>.scs" with the source hash,
        // even though the plugin step failed.
        var installed = Path.Combine(modDir, "VMGuard_" + package.ArtifactId + ".scs");
        Assert.Equal(package.SourceHash, Loopback.Sha(File.ReadAllBytes(installed)));
        Assert.True(VmPermanentScsInstall.Verified(package));
        Assert.True(Vm3ProtectedDelivery.VerifyCached(package, out _));
        Assert.Empty(Directory.GetFiles(Vm3ProtectedDelivery.PhysicalTempRoot("ATS")));
        // No install receipt is written, because the plugin stage did not complete.
        Assert.False(Vm3ActualInstallReceipt.IsInstalledLocal(package, exe));
        Assert.False(Vm3ActualInstallReceipt.HasRecordedInstallation("ATS", "vm_loading"));
    }

    [Fact]
    public async Task BadPackagesOrAnUnownedReleaseLeaveTheModFolderUntouched()
    {
        var (_, modDir) = Home();
        var package = Owned(Loopback.Scs(20_000));
        // Right-length random bytes fail the hash check while streaming, before anything reaches
        // the mod folder.
        Loopback.Route(package.DownloadUrl, new Loopback.Reply(200, RandomNumberGenerator.GetBytes((int)package.PackageSize)));
        var stages = new List<string>();
        await Assert.ThrowsAsync<CryptographicException>(() => new Vm3ProtectedDelivery().DownloadAsync(package, Loopback.Bearer, p => stages.Add(p.Stage), default));
        Assert.Equal("download_stream", stages[^1]);
        Assert.Empty(Directory.GetFileSystemEntries(modDir));

        var notOwned = Owned(Loopback.Scs(100));
        // The release is published and then the catalogue is replaced by an empty list, so the
        // ownership check refuses it.
        Loopback.Route("/api/vmod3/owned", 200, "{\"ok\":true,\"packages\":[]}");
        Assert.Equal("VMOD3_RELEASE_NOT_OWNED", (await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            new Vm3ProtectedDelivery().DownloadAsync(notOwned, Loopback.Bearer, _ => { }, default))).Message);
        Assert.Empty(Directory.GetFileSystemEntries(modDir));
    }
}

/// <summary>Runs alone: it starts a process named like the game.</summary>
[CollectionDefinition("running game", DisableParallelization = true)]
public class RunningGameCollection { }

[Collection("running game")]
public class RunningGameTests
{
    /// <summary>
    /// Copies /bin/sleep to a file named "amtrucks" and runs it for 30 seconds, so a process lookup
    /// by that name finds it; this only works on Unix.
    /// </summary>
    private static Process FakeAts()
    {
        var fake = Path.Combine(TestHome.NewDir(), "amtrucks");
        File.Copy("/bin/sleep", fake);
        File.SetUnixFileMode(fake, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        return Process.Start(fake, "30");
    }

    [Fact]
    public async Task AnInstallIsRefusedWhileItsGameRuns()
    {
        using var game = FakeAts();
        try
        {
            // The hashes are filler, since the request is refused before anything is downloaded.
            var package = new Vm3OwnedPackage { ProductId = "vm_loading", ArtifactId = "vm_loading_ats_run1", ReleaseId = "r1_ats", Game = "ATS", FileName = "vm_loading_ats_run1.vmod3", DownloadUrl = "/api/vmod3/download/vm_loading_ats_run1", PackageHash = new string('a', 64), PackageSize = 10, SourceHash = new string('b', 64), SourceSize = 10 };
            var stages = new List<string>();
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => new Vm3ProtectedDelivery().DownloadAsync(package, Loopback.Bearer, p => stages.Add(p.Stage), default));
            Assert.Equal("GAME_RUNNING", VmGuardInstallHelp.Code(refused));
            // Only the first stage is reported, and the cache folder is not even created.
            Assert.Equal(new[] { "verify_entitlement_and_product" }, stages);
            Assert.False(Vm3ProtectedDelivery.VerifyCached(package, out var cache));
            Assert.False(Directory.Exists(Path.GetDirectoryName(cache)));
        }
        finally { game.Kill(); game.WaitForExit(); }
    }

    [Fact]
    public void StartupRecoveryWaitsForTheGameToClose()
    {
        var modDir = Directory.CreateDirectory(Path.Combine(TestHome.NewDir(), "American Truck Simulator", "mod")).FullName;
        var journal = new Vm3PresentationJournal(TestHome.NewDir());
        var link = Path.Combine(modDir, "zz_vm3_running.scs");
        File.CreateSymbolicLink(link, Path.Combine(TestHome.NewDir(), "mounted.scs"));
        Directory.CreateDirectory(journal.Root);
        // The journal entry holds the full path of a link in the mod folder, as RecoverForGame
        // expects.
        File.WriteAllText(Path.Combine(journal.Root, "ATS_1.link"), link);
        using var game = FakeAts();
        try
        {
            // While the game runs, recovery removes nothing and leaves both the link and its
            // journal entry.
            Assert.Equal(0, Vm3StartupRecovery.RecoverForGame("ATS", modDir, journal));
            Assert.NotNull(new FileInfo(link).LinkTarget);
            Assert.Single(journal.Entries("ATS"));
        }
        finally { game.Kill(); game.WaitForExit(); }
    }
}
