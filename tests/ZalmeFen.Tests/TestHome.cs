using System.Runtime.CompilerServices;

namespace ZalmeFen.Tests;

/// <summary>
/// Points the per-user folders (LocalApplicationData, Documents) at a temporary home for the whole
/// test run, so no test reads or writes the real profile.
/// </summary>
internal static class TestHome
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "zalmefen-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        // The per-user folders must exist, or GetFolderPath answers with an empty path.
        Directory.CreateDirectory(Path.Combine(Root, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, ".local", "share"));
    }

    internal static string NewDir()
    {
        var dir = Path.Combine(Root, "t" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A Steam library with the game's executable and app manifest: returns the game root.</summary>
    internal static string SteamGame(string game)
    {
        var title = game == "ATS" ? "American Truck Simulator" : "Euro Truck Simulator 2";
        var steamapps = Path.Combine(NewDir(), "steamapps");
        var root = Path.Combine(steamapps, "common", title);
        Directory.CreateDirectory(Path.Combine(root, "bin", "win_x64"));
        File.WriteAllText(Path.Combine(root, "bin", "win_x64", game == "ATS" ? "amtrucks.exe" : "eurotrucks2.exe"), "exe");
        File.WriteAllText(Path.Combine(steamapps, game == "ATS" ? "appmanifest_270880.acf" : "appmanifest_227300.acf"), "acf");
        return root;
    }
}
