/*
 * Tests the headless Steam wrapper and the physical fallback that copies an authorised package
 * into the mod folder for one session. Argument parsing is strict, and each refusal in these tests
 * returns a fixed exit code. Staging writes a zz_vm3_ slot file and journals it, and disposal
 * removes that file unless the session was handed off to the watchdog. A later transaction
 * recovers whatever was left behind, while cleanup and recovery keep any file they did not write
 * or whose content has changed.
 */
using VMGuardLauncher;

namespace ZalmeFen.Tests;

public class SteamWrapperTests
{
    [Fact]
    public async Task WrapperArgumentsAreParsedStrictly()
    {
        var exe = Path.Combine(TestHome.SteamGame("ETS2"), "bin", "win_x64", "eurotrucks2.exe");
        // The path contains spaces (Euro Truck Simulator 2) and is passed word by word, so the
        // parser must join the pieces back into one path.
        var split = exe.Split(' ');
        var request = VmSteamNativeHeadless.Parse(new[] { "--vmguard-steam-native", "--" }.Concat(split).ToArray());
        // The parsed request names the game and the rejoined path, with all three flags off.
        Assert.Equal(new VmSteamNativeHeadless.Request("ETS2", exe, false, false, false), request);

        // An unknown mode, an executable that does not exist and a wrong separator all return the
        // same exit code, 37.
        Assert.Equal(37, await VmSteamNativeHeadless.RunAsync(new[] { "--vmguard-steam-other", "--" }.Concat(split).ToArray()));
        Assert.Equal(37, await VmSteamNativeHeadless.RunAsync(["--vmguard-steam-native", "--", "/nowhere/eurotrucks2.exe"]));
        Assert.Equal(37, await VmSteamNativeHeadless.RunAsync(new[] { "--vmguard-steam-native", "-x" }.Concat(split).ToArray()));
        // These three flags each return 58, which differs from the 37 returned for bad arguments.
        foreach (var disabled in new[] { "--vmguard-steam-verify", "--vmguard-steam-prefetch", "--vmguard-steam-admin-mount" })
            Assert.Equal(58, await VmSteamNativeHeadless.RunAsync(new[] { disabled, "--" }.Concat(split).ToArray()));
    }

    /// <summary>
    /// Builds an ETS2 mod folder and a journal folder, creates a package over a set of source
    /// bytes, and saves those same bytes as the authorised file.
    /// </summary>
    private static (string ModDir, string Journals, Vm3OwnedPackage Package, string Source) Session()
    {
        var modDir = Directory.CreateDirectory(Path.Combine(TestHome.NewDir(), "Euro Truck Simulator 2", "mod")).FullName;
        var source = Loopback.Scs(4096);
        var package = Loopback.Package("vm_sider", [9, 9, 9], source);
        var file = Path.Combine(TestHome.NewDir(), "authorized.scs");
        File.WriteAllBytes(file, source);
        return (modDir, TestHome.NewDir(), package, file);
    }

    [Fact]
    public void StagedPackagesAreRecoveredAfterAnInterruptedSession()
    {
        var (modDir, journals, package, source) = Session();
        File.WriteAllText(Path.Combine(modDir, "users_own_mod.scs"), "mine");
        string staged;
        using (var session = new VmSteamPhysicalFallbackTransaction("ETS2", modDir, journals))
        {
            staged = session.Stage(package, source);
            // The slot name is zz_vm3_ followed by the lower-cased artifact id.
            Assert.Equal(Path.Combine(modDir, "zz_vm3_" + package.ArtifactId.ToLowerInvariant() + ".scs"), staged);
            // Staging the same package again into the now-occupied slot throws IOException.
            Assert.Throws<IOException>(() => session.Stage(package, source));
            // Handing off keeps the staged file after disposal, leaving the state a session would
            // leave if it stopped midway.
            session.HandOffToWatchdog();
        }
        Assert.True(File.Exists(staged));

        using (var recovery = new VmSteamPhysicalFallbackTransaction("ETS2", modDir, journals))
            Assert.Equal(1, recovery.RecoverPending());
        Assert.False(File.Exists(staged));
        Assert.True(File.Exists(Path.Combine(modDir, "users_own_mod.scs")));

        // A normal session removes what it staged when it ends.
        using (var session = new VmSteamPhysicalFallbackTransaction("ETS2", modDir, journals))
            staged = session.Stage(package, source);
        Assert.False(File.Exists(staged));
    }

    [Fact]
    public void ForeignOrChangedFilesInTheSlotAreKept()
    {
        var (modDir, journals, package, source) = Session();
        var slot = Path.Combine(modDir, "zz_vm3_" + package.ArtifactId.ToLowerInvariant() + ".scs");
        File.WriteAllText(slot, "user file");
        using (var session = new VmSteamPhysicalFallbackTransaction("ETS2", modDir, journals))
            Assert.Throws<IOException>(() => session.Stage(package, source));
        Assert.Equal("user file", File.ReadAllText(slot));
        File.Delete(slot);

        using (var session = new VmSteamPhysicalFallbackTransaction("ETS2", modDir, journals))
        {
            session.Stage(package, source);
            session.HandOffToWatchdog();
        }
        File.WriteAllText(slot, "edited by the user");
        using (var recovery = new VmSteamPhysicalFallbackTransaction("ETS2", modDir, journals))
            Assert.Equal("VMG_PHYSICAL_MOD_CHANGED_PRESERVED", Assert.Throws<IOException>(() => recovery.RecoverPending()).Message);
        Assert.Equal("edited by the user", File.ReadAllText(slot));

        // Copies the package but gives it a new artifact id and a source hash that does not match
        // the file's bytes, so staging raises a cryptographic error.
        var wrongHash = new Vm3OwnedPackage { ProductId = package.ProductId, ArtifactId = package.ArtifactId + "b", ReleaseId = package.ReleaseId, Game = "ETS2", FileName = package.ArtifactId + "b.vmod3", DownloadUrl = package.DownloadUrl + "b", PackageHash = package.PackageHash, PackageSize = 3, SourceHash = new string('0', 64), SourceSize = 4096 };
        // A fresh mod folder and journal keep this attempt apart from the slot used above.
        using var other = new VmSteamPhysicalFallbackTransaction("ETS2", Directory.CreateDirectory(Path.Combine(TestHome.NewDir(), "Euro Truck Simulator 2", "mod")).FullName, TestHome.NewDir());
        Assert.Throws<System.Security.Cryptography.CryptographicException>(() => other.Stage(wrongHash, source));
    }

    [Fact]
    public void UninstallCleanupRemovesOnlyTheLaunchersFiles()
    {
        var (modDir, journals, package, source) = Session();
        using (var session = new VmSteamPhysicalFallbackTransaction("ETS2", modDir, journals))
        {
            session.Stage(package, source);
            session.HandOffToWatchdog();
        }
        File.WriteAllText(Path.Combine(modDir, "users_own_mod.scs"), "mine");
        // Cleanup removes the handed-off staged file and counts it, while the user's own mod
        // stays.
        Assert.Equal(1, Vm3UninstallCleanup.CleanupOwnedInMod("ETS2", modDir, journals));
        Assert.Equal(new[] { Path.Combine(modDir, "users_own_mod.scs") }, Directory.GetFiles(modDir));

        // A customised copy under a legacy package name is preserved, and the run reports it.
        var legacy = Path.Combine(modDir, "zz_vm3_vm_sider_ets2_156_20261118.scs");
        File.WriteAllText(legacy, "customised");
        Assert.Throws<IOException>(() => Vm3UninstallCleanup.CleanupOwnedInMod("ETS2", modDir, journals));
        Assert.True(File.Exists(legacy));

        // A missing mod folder gives 0, and an unknown game is rejected as a data error.
        Assert.Equal(0, Vm3UninstallCleanup.CleanupOwnedInMod("ATS", Path.Combine(modDir, "missing"), journals));
        Assert.Throws<InvalidDataException>(() => Vm3UninstallCleanup.CleanupOwnedInMod("GTA", modDir, journals));
        // The cleanup watchdog for ATS is expected to return exit code 61 here.
        Assert.Equal(61, Vm3SelectedSessionWatchdog.RunCleanupWatchdog("ATS"));
    }
}
