/*
 * Tests editing of Steam's per-user local config so that a game's launch options run this
 * launcher, along with reading of library folders, SteamID conversion and checks on game
 * executables. Plan returns new config text and reports through an out flag whether anything
 * changed, leaving every other byte intact. It refuses to overwrite launch options it does not
 * recognise and throws on malformed or ambiguous config.
 */
using BriteRen;
using VMGuardLauncher;

namespace ZalmeFen.Tests;

public class SteamTests
{
    /// <summary>
    /// Builds a minimal local config tree with one app block for 227300, the id that HasApp matches
    /// as EtsAppId; appBody is placed inside that block.
    /// </summary>
    private static string Config(string appBody) =>
        "\"UserLocalConfigStore\"\n{\n\t\"Software\"\n\t{\n\t\t\"Valve\"\n\t\t{\n\t\t\t\"Steam\"\n\t\t\t{\n\t\t\t\t\"apps\"\n\t\t\t\t{\n" +
        "\t\t\t\t\t\"227300\"\n\t\t\t\t\t{\n" + appBody + "\t\t\t\t\t}\n\t\t\t\t}\n\t\t\t}\n\t\t}\n\t}\n}\n";

    private static string Launcher()
    {
        // Plan is given a launcher that exists on disk, unlike the missing Other.exe path refused
        // further down.
        var path = Path.Combine(TestHome.NewDir(), "ZalmeFen.exe");
        File.WriteAllText(path, "");
        return path;
    }

    [Fact]
    public void IntegrationInsertsTheWrapperAndKeepsTheRest()
    {
        var launcher = Launcher();
        var original = Config("\t\t\t\t\t\t\"LastPlayed\"\t\t\"1700000000\"\n");
        Assert.True(VmSteamLaunchIntegration.HasApp(original, VmSteamLaunchIntegration.EtsAppId));
        Assert.False(VmSteamLaunchIntegration.HasApp(original, VmSteamLaunchIntegration.AtsAppId));

        var planned = VmSteamLaunchIntegration.Plan(original, VmSteamLaunchIntegration.EtsAppId, launcher, out var changed);
        Assert.True(changed);
        // The expected line quotes the launcher path with escaped quotes, adds the
        // --vmguard-steam-native flag, and passes Steam's command through after --.
        var line = "\t\t\t\t\t\"LaunchOptions\"\t\t\"\\\"" + launcher + "\\\" --vmguard-steam-native -- %command%\"\n";
        Assert.Contains(line, planned);
        // Removing that single line restores the original exactly, which shows nothing else was
        // touched.
        Assert.Equal(original, planned.Replace(line, ""));

        // Planning again is a no-op, and an app block that is absent is left alone.
        Assert.Equal(planned, VmSteamLaunchIntegration.Plan(planned, VmSteamLaunchIntegration.EtsAppId, launcher, out changed));
        Assert.False(changed);
        Assert.Equal(original, VmSteamLaunchIntegration.Plan(original, VmSteamLaunchIntegration.AtsAppId, launcher, out changed));
        Assert.False(changed);
    }

    [Fact]
    public void IntegrationRefusesForeignOptionsAndBadInput()
    {
        var launcher = Launcher();
        var foreign = Config("\t\t\t\t\t\t\"LaunchOptions\"\t\t\"-nointro -64bit\"\n");
        // Options set by someone else are kept: Plan throws this message instead of replacing
        // them.
        var ex = Assert.Throws<InvalidOperationException>(() => VmSteamLaunchIntegration.Plan(foreign, VmSteamLaunchIntegration.EtsAppId, launcher, out _));
        Assert.Equal("VMG_STEAM_OTHER_LAUNCH_OPTIONS_PRESERVED", ex.Message);

        // An empty value is ours to fill; a stale wrapper path of ours is replaced.
        var empty = Config("\t\t\t\t\t\t\"LaunchOptions\"\t\t\"\"\n");
        Assert.Contains("--vmguard-steam-native", VmSteamLaunchIntegration.Plan(empty, VmSteamLaunchIntegration.EtsAppId, launcher, out var changed));
        Assert.True(changed);
        var stale = Config("\t\t\t\t\t\t\"LaunchOptions\"\t\t\"\\\"/old/ZalmeFen.exe\\\" --vmguard-steam-native -- %command%\"\n");
        Assert.Contains(launcher, VmSteamLaunchIntegration.Plan(stale, VmSteamLaunchIntegration.EtsAppId, launcher, out _));

        // Each of these raises InvalidDataException: an unknown app id, an extra closing brace,
        // two LaunchOptions keys that differ only in case, a tree without the expected root, and a
        // missing launcher file.
        Assert.Throws<InvalidDataException>(() => VmSteamLaunchIntegration.Plan(Config(""), "440", launcher, out _));
        Assert.Throws<InvalidDataException>(() => VmSteamLaunchIntegration.Plan(Config("") + "}", VmSteamLaunchIntegration.EtsAppId, launcher, out _));
        Assert.Throws<InvalidDataException>(() => VmSteamLaunchIntegration.Plan(Config("\t\"LaunchOptions\" \"\"\n\t\"launchoptions\" \"\"\n"), VmSteamLaunchIntegration.EtsAppId, launcher, out _));
        Assert.Throws<InvalidDataException>(() => VmSteamLaunchIntegration.Plan("\"x\" { }", VmSteamLaunchIntegration.EtsAppId, launcher, out _));
        Assert.Throws<InvalidDataException>(() => VmSteamLaunchIntegration.Plan(Config(""), VmSteamLaunchIntegration.EtsAppId, "/nowhere/Other.exe", out _));
        // Conversion subtracts the SteamID64 individual-account base, so one above the base gives
        // 1, and the base itself, which would give 0, is refused.
        Assert.Equal("1", VmSteamLaunchIntegration.SteamUserDataId("76561197960265729"));
        Assert.Throws<InvalidDataException>(() => VmSteamLaunchIntegration.SteamUserDataId("76561197960265728"));
    }

    [Fact]
    public void LibraryFoldersKeepOnlyAbsoluteDistinctPaths()
    {
        // Keys match case-insensitively, so duplicates that differ only in case, relative paths
        // and paths containing .. are all dropped, and the remaining paths keep their order.
        var vdf = "\"libraryfolders\" { \"0\" { \"path\" \"/mnt/games/Steam\" } \"1\" { \"PATH\" \"/MNT/GAMES/STEAM\" }" +
                  " \"2\" { \"path\" \"relative/lib\" } \"3\" { \"path\" \"/a/../b\" } \"4\" { \"path\" \"/data/SteamLibrary\" } }";
        Assert.Equal(new[] { "/mnt/games/Steam", "/data/SteamLibrary" }, VmGameRouting.ReadSteamLibraryFolders(vdf));
        // Blank input yields an empty list rather than an error.
        Assert.Empty(VmGameRouting.ReadSteamLibraryFolders("  "));
    }

    [Fact]
    public void GameExecutableMustSitInItsOwnGameFolder()
    {
        var ets = Path.Combine(TestHome.SteamGame("ETS2"), "bin", "win_x64", "eurotrucks2.exe");
        // The executable must carry the game's own name, exist, and sit in a Steam game folder, so
        // a copy in a look-alike bin/win_x64 folder elsewhere is refused.
        Assert.True(VmGameRouting.IsExactGameExecutable(ets, "ETS2"));
        Assert.False(VmGameRouting.IsExactGameExecutable(ets, "ATS"));
        Assert.False(VmGameRouting.IsExactGameExecutable(ets + ".missing", "ETS2"));
        var elsewhere = Path.Combine(TestHome.NewDir(), "bin", "win_x64");
        Directory.CreateDirectory(elsewhere);
        File.WriteAllText(Path.Combine(elsewhere, "eurotrucks2.exe"), "exe");
        Assert.False(VmGameRouting.IsExactGameExecutable(Path.Combine(elsewhere, "eurotrucks2.exe"), "ETS2"));
        // A blank game name is inferred from the ats part of the id, and an unknown game name
        // normalises to an empty string.
        Assert.Equal("ATS", VmGameRouting.NormalizeGame(" ", "vm_collision_ats_1"));
        Assert.Equal("", VmGameRouting.NormalizeGame("GTA", "x"));
    }
}
