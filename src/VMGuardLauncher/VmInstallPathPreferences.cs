/*
 * Keeps, per game code ("ETS2" or "ATS"), a user-chosen Steam game root and game mod folder in a
 * small JSON file under the local application data folder, and decides whether a folder may be
 * accepted as either. The Choose methods validate a path, read the whole record, change one field
 * and write the record back, so the other fields are preserved. The Selected methods read the
 * record and revalidate the stored value on every call, throwing when it no longer passes.
 * Validation works on normalized full paths, rejects reparse points along the checked chain, and
 * turns expected file-system and path errors into false instead of throwing.
 */
using System.IO;
using System.Text.Json;
using BriteRen;

namespace VMGuardLauncher;

internal static class VmInstallPathPreferences
{
    /// <summary>
    /// Per-user settings path; Write creates the two parent folders when they are missing.
    /// </summary>
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenmeRex", "VMGuardLauncher", "install-paths.json");

    /// <summary>
    /// Every unreadable state gives an empty record, so callers see all paths as unset instead of
    /// failing: a missing file, a file over 8192 bytes, a reparse point, or an I/O, access or JSON
    /// error.
    /// </summary>
    private static Paths Read()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new Paths();
            var info = new FileInfo(FilePath);
            // Size and attribute checks run before the read, so an oversized or reparse-point file
            // is never parsed.
            if (info.Length > 8192 || (info.Attributes & FileAttributes.ReparsePoint) != 0)
                return new Paths();
            // A JSON literal null deserializes to null, which the ?? also turns into an empty
            // record.
            return JsonSerializer.Deserialize<Paths>(File.ReadAllText(FilePath)) ?? new Paths();
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or
            JsonException or ArgumentException or NotSupportedException)
        {
            return new Paths();
        }
    }

    /// <summary>
    /// Writes the full JSON to a uniquely named temporary file beside the target, then moves it
    /// over the target with overwrite, so the target is only ever replaced by a completely written
    /// file. The finally block removes the temporary file whenever the write or the move leaves it
    /// behind.
    /// </summary>
    private static void Write(Paths value)
    {
        var final = FilePath;
        var directory = Path.GetDirectoryName(final)!;
        Directory.CreateDirectory(directory);
        // The directory is checked after it is created; a reparse point here aborts with an
        // IOException before anything is written.
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("VMG_PATH_SETTINGS_REDIRECTED");
        var temp = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(value));
            File.Move(temp, final, true);
        }
        finally
        {
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    /// <summary>
    /// Maps the internal game code to the game's folder name. Any other code throws
    /// ArgumentException, which the validators below catch and turn into false.
    /// </summary>
    internal static string GameTitle(string game) =>
        game == "ETS2" ? "Euro Truck Simulator 2"
        : game == "ATS" ? "American Truck Simulator"
        : throw new ArgumentException("VMG_PATH_GAME_UNKNOWN", nameof(game));

    /// <summary>
    /// Accepts only a layout such as ...\steamapps\common\Euro Truck Simulator 2 for "ETS2". The
    /// folder must be named after GameTitle, its parent must be "common", and the grandparent must
    /// be "steamapps" and hold the game's appmanifest file. The final answer comes from
    /// VmGameRouting.IsExactGameExecutable, and only after the layout and reparse checks pass.
    /// </summary>
    internal static bool IsValidSteamRoot(string game, string gameRoot)
    {
        try
        {
            if (!Path.IsPathFullyQualified(gameRoot)) return false;
            // Trimming trailing separators keeps Path.GetFileName from returning an empty name for
            // input that ends in a backslash.
            var root = Path.GetFullPath(gameRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!Directory.Exists(root) ||
                !Path.GetFileName(root).Equals(GameTitle(game), StringComparison.OrdinalIgnoreCase))
                return false;
            var common = Path.GetDirectoryName(root);
            if (common is null || !Path.GetFileName(common).Equals("common", StringComparison.OrdinalIgnoreCase))
                return false;
            var steamapps = Path.GetDirectoryName(common);
            if (steamapps is null ||
                !Path.GetFileName(steamapps).Equals("steamapps", StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(Path.Combine(steamapps, game == "ETS2" ? "appmanifest_227300.acf" : "appmanifest_270880.acf")))
                return false;

            var binFolder = Path.Combine(root, "bin", "win_x64");
            var exe = Path.Combine(binFolder, VmGameRouting.BinaryName(game));
            // File.GetAttributes throws FileNotFoundException or DirectoryNotFoundException for a
            // missing bin folder or executable. Both are IOException, so a missing binary ends as
            // false through the catch below.
            foreach (var path in new[] { root, common, steamapps, binFolder, exe })
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return false;
            return VmGameRouting.IsExactGameExecutable(exe, game);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or
            ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// A mod folder must be an existing folder named "mod" with an existing parent, and neither may
    /// be a reparse point. The parent counts as the game home if it is named after the game title.
    /// Otherwise MatchesRecordedGameHome must find that same home recorded in the parent's
    /// game.log.txt.
    /// </summary>
    internal static bool IsValidModFolder(string game, string directory)
    {
        try
        {
            if (!Path.IsPathFullyQualified(directory)) return false;
            var mod = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!Directory.Exists(mod) || !Path.GetFileName(mod).Equals("mod", StringComparison.OrdinalIgnoreCase))
                return false;
            var home = Path.GetDirectoryName(mod);
            if (home is null || !Directory.Exists(home) ||
                (File.GetAttributes(mod) & FileAttributes.ReparsePoint) != 0 ||
                (File.GetAttributes(home) & FileAttributes.ReparsePoint) != 0)
                return false;
            return Path.GetFileName(home).Equals(GameTitle(game), StringComparison.OrdinalIgnoreCase) ||
                MatchesRecordedGameHome(game, mod);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or
            ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lets the user pick either bin\win_x64 or its plugins subfolder. On success, gameRoot is the
    /// validated Steam root and pluginsFolder is win_x64\plugins, which may not exist yet. Both
    /// outputs stay empty whenever the method returns false.
    /// </summary>
    internal static bool TryResolvePluginsSelection(
        string game, string selectedFolder, out string gameRoot, out string pluginsFolder)
    {
        gameRoot = string.Empty;
        pluginsFolder = string.Empty;
        try
        {
            if (!Path.IsPathFullyQualified(selectedFolder)) return false;
            var selection = Path.GetFullPath(selectedFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!Directory.Exists(selection) ||
                (File.GetAttributes(selection) & FileAttributes.ReparsePoint) != 0)
                return false;
            // Example: selecting ...\Euro Truck Simulator 2\bin\win_x64\plugins steps up to
            // win_x64, while selecting win_x64 itself uses it unchanged.
            var binFolder = Path.GetFileName(selection)
                .Equals("plugins", StringComparison.OrdinalIgnoreCase)
                ? Path.GetDirectoryName(selection)!
                : selection;
            if (!Path.GetFileName(binFolder).Equals("win_x64", StringComparison.OrdinalIgnoreCase))
                return false;
            var bin = Path.GetDirectoryName(binFolder);
            // Two levels up from win_x64 (bin, then the game root).
            var root = bin is null ? null : Path.GetDirectoryName(bin);
            if (root is null || !IsValidSteamRoot(game, root))
                return false;
            // The root was found only by walking up two levels, so this comparison is what forces
            // the middle folder to be named "bin".
            var sibling = Path.Combine(root, "bin", "win_x64");
            if (!binFolder.Equals(sibling, StringComparison.OrdinalIgnoreCase))
                return false;
            var plugins = Path.Combine(binFolder, "plugins");
            // Um ficheiro com este nome jamais deve receber DLL nem ser substituído.
            if (File.Exists(plugins)) return false;
            // A plugins directory that already exists is accepted unless it is a reparse point.
            if (Directory.Exists(plugins) &&
                (File.GetAttributes(plugins) & FileAttributes.ReparsePoint) != 0)
                return false;
            gameRoot = Path.GetFullPath(root);
            pluginsFolder = plugins;
            return true;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or
            ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null for an unset or blank value and for any game code other than "ETS2" or "ATS". A
    /// stored value that now fails IsValidSteamRoot throws instead of being treated as unset.
    /// </summary>
    internal static string? SelectedGameRoot(string game)
    {
        var paths = Read();
        var value = game == "ETS2" ? paths.EtsRoot : game == "ATS" ? paths.AtsRoot : null;
        if (string.IsNullOrWhiteSpace(value))
            return null;
        if (!IsValidSteamRoot(game, value))
            throw new DirectoryNotFoundException("VMG_SELECTED_STEAM_GAME_ROOT_INVALID");
        return Path.GetFullPath(value);
    }

    /// <summary>
    /// Same contract as SelectedGameRoot, with IsValidModFolder as the check.
    /// </summary>
    internal static string? SelectedModFolder(string game)
    {
        var paths = Read();
        var value = game == "ETS2" ? paths.EtsMod : game == "ATS" ? paths.AtsMod : null;
        if (string.IsNullOrWhiteSpace(value))
            return null;
        if (!IsValidModFolder(game, value))
            throw new DirectoryNotFoundException("VMG_SELECTED_MOD_FOLDER_INVALID");
        return Path.GetFullPath(value);
    }

    /// <summary>
    /// Validates before reading, so a rejected path leaves the settings file untouched. The stored
    /// value is the normalized full path.
    /// </summary>
    internal static void ChooseGameRoot(string game, string path)
    {
        if (!IsValidSteamRoot(game, path))
            throw new InvalidDataException("VMG_SELECT_ORIGINAL_STEAM_GAME_EXECUTABLE");
        var paths = Read();
        if (game == "ETS2") paths.EtsRoot = Path.GetFullPath(path);
        else if (game == "ATS") paths.AtsRoot = Path.GetFullPath(path);
        else throw new ArgumentException("VMG_PATH_GAME_UNKNOWN");
        Write(paths);
    }

    /// <summary>
    /// Follows the same validate, read, set and write order as ChooseGameRoot, for the mod folder
    /// fields.
    /// </summary>
    internal static void ChooseModFolder(string game, string path)
    {
        if (!IsValidModFolder(game, path))
            throw new InvalidDataException("VMG_SELECT_REAL_GAME_MOD_DIRECTORY");
        var paths = Read();
        if (game == "ETS2") paths.EtsMod = Path.GetFullPath(path);
        else if (game == "ATS") paths.AtsMod = Path.GetFullPath(path);
        else throw new ArgumentException("VMG_PATH_GAME_UNKNOWN");
        Write(paths);
    }

    // Uma pasta mod sozinha não prova uma casa do jogo; exigimos que o
    // game.log.txt dessa pasta registe o mesmo caminho como Home directory.
    internal static bool MatchesRecordedGameHome(string game, string directory)
    {
        // Repeats the name, existence and reparse checks of IsValidModFolder, so the method also
        // holds when it is called on its own.
        if (!Path.IsPathFullyQualified(directory)) return false;
        var mod = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!Directory.Exists(mod) || !Path.GetFileName(mod).Equals("mod", StringComparison.OrdinalIgnoreCase))
            return false;
        var home = Path.GetDirectoryName(mod);
        if (home is null || !Directory.Exists(home)) return false;
        try
        {
            if ((File.GetAttributes(mod) & FileAttributes.ReparsePoint) != 0 ||
                (File.GetAttributes(home) & FileAttributes.ReparsePoint) != 0)
                return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        // The log is read only if it exists in the home folder, is at most 16 MiB and is not a
        // reparse point.
        var log = Path.Combine(home, "game.log.txt");
        try
        {
            var info = new FileInfo(log);
            if (!info.Exists || info.Length > 16 * 1024 * 1024 ||
                (info.Attributes & FileAttributes.ReparsePoint) != 0)
                return false;
            var lines = 0;
            foreach (var raw in File.ReadLines(log))
            {
                // Only the first 400 lines are scanned, and only the first line that carries the
                // marker decides the result.
                if (++lines > 400) break;
                var marker = raw.IndexOf("[ufs] Home directory: '", StringComparison.OrdinalIgnoreCase);
                if (marker < 0) continue;
                marker += "[ufs] Home directory: '".Length;
                // A missing closing quote gives end -1, and an empty value gives end equal to
                // marker. Both stop the scan with false.
                var end = raw.IndexOf('\'', marker);
                if (end <= marker) break;
                // Example: a line containing [ufs] Home directory: 'D:/Profiles/ETS2' becomes
                // D:\Profiles\ETS2 and matches the mod folder D:\Profiles\ETS2\mod. The comparison
                // ignores case and trailing separators.
                var recorded = Path.GetFullPath(raw[marker..end].Replace('/', Path.DirectorySeparatorChar))
                    .TrimEnd(Path.DirectorySeparatorChar);
                return recorded.Equals(Path.GetFullPath(home).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }
        return false;
    }

    /// <summary>
    /// Shape of the JSON settings file. Each property holds a normalized full path, or null while
    /// never chosen.
    /// </summary>
    private sealed class Paths
    {
        public string? EtsRoot { get; set; }
        public string? AtsRoot { get; set; }
        public string? EtsMod { get; set; }
        public string? AtsMod { get; set; }
    }
}
