/*
 * Checks how mod folders and saved install paths are chosen and validated. The mod-folder resolver
 * picks between a documents home and a OneDrive home, and the preferences store refuses paths that
 * fail validation both when they are chosen and when they are read back. The collection attribute
 * makes xUnit run these tests one after another with the other tests that share the same per-user
 * state, because saved choices persist between calls.
 */
using VMGuardLauncher;

namespace ZalmeFen.Tests;

[Collection("user state")]
public class PathTests
{
    private const string Ets = "Euro Truck Simulator 2";

    [Fact]
    public void ModFolderPrefersTheHomeThatGameLogConfirms()
    {
        var profile = TestHome.NewDir();
        var personal = Path.Combine(profile, "Docs");
        var oneDrive = Path.Combine(profile, "OneDrive", "Documents", Ets);
        Directory.CreateDirectory(Path.Combine(personal, Ets, "mod"));
        Directory.CreateDirectory(Path.Combine(oneDrive, "mod"));
        // Both homes hold a mod folder but neither has a game log, so the documents home wins.
        Assert.Equal(Path.Combine(personal, Ets, "mod"), VmModFolderResolver.Resolve(Ets, profile, personal));

        // The log line names the OneDrive home exactly, which counts as confirmation and switches
        // the result to that home.
        File.WriteAllText(Path.Combine(oneDrive, "game.log.txt"), "00:00 [ufs] Home directory: '" + oneDrive + "'\n");
        Assert.Equal(Path.Combine(oneDrive, "mod"), VmModFolderResolver.Resolve(Ets, profile, personal));

        // A log that names another home confirms nothing.
        File.WriteAllText(Path.Combine(oneDrive, "game.log.txt"), "00:00 [ufs] Home directory: '/elsewhere'\n");
        Assert.Equal(Path.Combine(personal, Ets, "mod"), VmModFolderResolver.Resolve(Ets, profile, personal));
        // When neither candidate exists, the resolver still answers with the documents-based path
        // rather than failing.
        Assert.Equal(Path.Combine(profile, "none", Ets, "mod"), VmModFolderResolver.Resolve(Ets, TestHome.NewDir(), Path.Combine(profile, "none")));
        // Only the full game title is accepted as the game argument, so the short name ETS2 raises
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => VmModFolderResolver.Resolve("ETS2", profile, personal));
    }

    [Fact]
    public void SavedPathChoicesAreValidatedBeforeAndAfterSaving()
    {
        var root = TestHome.SteamGame("ATS");
        // A root laid out for ATS does not pass as an ETS2 Steam root.
        Assert.False(VmInstallPathPreferences.IsValidSteamRoot("ETS2", root));
        VmInstallPathPreferences.ChooseGameRoot("ATS", root);
        Assert.Equal(root, VmInstallPathPreferences.SelectedGameRoot("ATS"));
        // An empty directory is refused at the moment it is chosen, with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => VmInstallPathPreferences.ChooseGameRoot("ATS", TestHome.NewDir()));

        var mod = Path.Combine(TestHome.NewDir(), "American Truck Simulator", "mod");
        Directory.CreateDirectory(mod);
        VmInstallPathPreferences.ChooseModFolder("ATS", mod);
        Assert.Equal(mod, VmInstallPathPreferences.SelectedModFolder("ATS"));
        var unnamed = Path.Combine(TestHome.NewDir(), "mod");
        Directory.CreateDirectory(unnamed);
        // A mod folder is accepted only under a folder named after the game's title, so a bare mod
        // folder is refused.
        Assert.Throws<InvalidDataException>(() => VmInstallPathPreferences.ChooseModFolder("ATS", unnamed));

        // A saved choice that no longer validates is reported, not silently dropped.
        Directory.Delete(mod);
        Assert.Throws<DirectoryNotFoundException>(() => VmInstallPathPreferences.SelectedModFolder("ATS"));

        // Selecting the win_x64 folder resolves upward to the game root and to a plugins folder
        // beneath it, even though SteamGame never created that folder.
        Assert.True(VmInstallPathPreferences.TryResolvePluginsSelection("ATS", Path.Combine(root, "bin", "win_x64"), out var gameRoot, out var plugins));
        Assert.Equal((root, Path.Combine(root, "bin", "win_x64", "plugins")), (gameRoot, plugins));
        File.WriteAllText(plugins, "not a folder");
        // Once a regular file occupies the plugins path, the same selection is rejected.
        Assert.False(VmInstallPathPreferences.TryResolvePluginsSelection("ATS", Path.Combine(root, "bin", "win_x64"), out _, out _));
    }
}
