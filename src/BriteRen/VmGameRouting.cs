/*
 * Finds truck-simulator installs by collecting Steam roots from the Program Files folders and
 * fixed drives, adding library paths read from each root's libraryfolders.vdf, and accepting a
 * game root only when its bin\win_x64 executable is a regular file inside the expected folder
 * layout. Helpers map the game codes ATS and ETS2 to folder and executable names, derive a code
 * from an artifact name, and report whether the game process is running. Separate ATS-only
 * routines probe fixed locations for the executable and the mod folder, and throw when none
 * exists. No state is kept between calls, so each call rescans the disk.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace BriteRen;

/// <summary>
/// Parses Steam libraries under Steam roots and validates game folders and executables.
/// </summary>
internal static class VmGameRouting
{
    /// <summary>
    /// Returns distinct, fully qualified library paths taken from `"path"` entries. Blank input
    /// gives an empty list.
    /// </summary>
    internal static IReadOnlyList<string> ReadSteamLibraryFolders(string vdfText)
    {
        var paths = new List<string>();
        if (string.IsNullOrWhiteSpace(vdfText)) return paths;
        // Steam's modern format uses `"path" "library path"` entries. This
        // deliberately matches that form instead of trying to parse
        // the full VDF grammar, which keeps discovery bounded and side-effect
        // free for local install data.
        foreach (Match match in Regex.Matches(vdfText, "\"path\"\\s+\"(?<path>[^\"]+)\"",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
        {
            // VDF text stores each backslash doubled, so each pair is collapsed to one before the
            // path is checked.
            var path = match.Groups["path"].Value.Replace("\\\\", @"\");
            // The checks run on the unescaped path. They drop relative paths, paths of 1024 or
            // more characters, and any path with a ".." segment.
            if (!Path.IsPathFullyQualified(path) || path.Length >= 1024
                || path.Split(Path.DirectorySeparatorChar).Any(x => x == ".."))
                continue;
            paths.Add(path);
        }
        // Duplicates are removed ignoring case, matching Windows path semantics, and the first
        // spelling seen is kept.
        return paths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    internal static string? DiscoverGameRoot(string name, string executable)
    {
        // Only the two exact name and executable pairs get past this point. A mixed pair, such as
        // the ATS folder with eurotrucks2.exe, returns null before any disk access.
        if ((name != "American Truck Simulator" || executable != "amtrucks.exe")
            && (name != "Euro Truck Simulator 2" || executable != "eurotrucks2.exe"))
            return null;

        var candidates = new List<string>();
        var steamRoots = new List<string>();
        foreach (var root in new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Steam")
        })
        {
            if (!string.IsNullOrWhiteSpace(root)) steamRoots.Add(root);
        }

        foreach (var info in DriveInfo.GetDrives())
        {
            // A drive that throws while reporting readiness or its root directory is skipped, and
            // the scan goes on with the other drives.
            try
            {
                if (!info.IsReady || info.DriveType != DriveType.Fixed) continue;
                steamRoots.Add(Path.Combine(info.RootDirectory.FullName, "Steam"));
                // A common name for additional Steam libraries.
                steamRoots.Add(Path.Combine(info.RootDirectory.FullName, "SteamLibrary"));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // libraryfolders.vdf may name other roots, notably on a second
        // internal drive. Its paths stay inert strings until this code joins
        // them to the exact family folder and executable name below.
        foreach (var steamRoot in steamRoots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Each Steam root counts as a library in its own right, and it is listed before the
            // libraries its vdf names.
            candidates.Add(steamRoot);
            var config = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
            try
            {
                // A config file of 1 MiB or more is skipped without being read, which bounds the
                // text the regex has to scan.
                if (File.Exists(config) && new FileInfo(config).Length < 1_048_576)
                    candidates.AddRange(ReadSteamLibraryFolders(File.ReadAllText(config)));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // GetFullPath normalizes the joined path. If a candidate is malformed, the
                // ArgumentException caught below skips just that candidate.
                var gameRoot = Path.GetFullPath(
                    Path.Combine(candidate, "steamapps", "common", name));
                var binary = Path.Combine(gameRoot, "bin", "win_x64", executable);
                // An executable that is a reparse point, such as a symlink, is rejected. The first
                // candidate that passes wins, in the order roots were gathered, with each root
                // followed by its vdf libraries.
                if (File.Exists(binary) && (File.GetAttributes(binary) & FileAttributes.ReparsePoint) == 0
                    && IsExactGameExecutable(binary, name == "American Truck Simulator" ? "ATS" : "ETS2"))
                    return gameRoot;
            }
            catch (IOException) { }
            catch (ArgumentException) { }
            catch (UnauthorizedAccessException) { }
        }
        return null;
    }
    internal static string NormalizeGame(string? raw, string artifact)
    {
        // A blank raw value falls back to the artifact name. For example, raw null with artifact
        // "pack_ats_v1" gives ATS, raw " ets2" gives ETS2, and raw "ATS2" gives an empty string.
        var game = (raw ?? "").Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(game))
            game = (artifact ?? "").IndexOf("_ats_", StringComparison.OrdinalIgnoreCase) >= 0
                ? "ATS" : "ETS2";
        return game == "ETS2" || game == "ATS" ? game : "";
    }

    /// <summary>
    /// An unknown code maps to an empty string, so any name comparison against it fails.
    /// </summary>
    internal static string GameRootName(string game) => game == "ATS"
        ? "American Truck Simulator" : game == "ETS2" ? "Euro Truck Simulator 2" : "";
    internal static string BinaryName(string game) => game == "ATS"
        ? "amtrucks.exe" : game == "ETS2" ? "eurotrucks2.exe" : "";

    internal static bool IsGameRunning(string game)
    {
        if (game != "ETS2" && game != "ATS") return false;
        // Process names are given without ".exe". The finally block disposes every returned
        // Process even though only the count is used.
        var processes = Process.GetProcessesByName(game == "ATS" ? "amtrucks" : "eurotrucks2");
        try { return processes.Length != 0; }
        finally { foreach (var process in processes) process.Dispose(); }
    }

    /// <summary>
    /// Only names are compared: the file, then win_x64, then bin, then the game folder. For
    /// example, ...\American Truck Simulator\bin\win_x64\amtrucks.exe passes for ATS. A path too
    /// close to the drive root yields null parents, and those comparisons fail.
    /// </summary>
    internal static bool IsExactGameExecutable(string path, string expectedGame)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(expectedGame)
            || !File.Exists(path)) return false;
        var full = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(full);
        var binDirectory = Path.GetDirectoryName(directory);
        var gameDirectory = Path.GetDirectoryName(binDirectory);
        return string.Equals(Path.GetFileName(full), BinaryName(expectedGame), StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetFileName(directory), "win_x64", StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetFileName(binDirectory), "bin", StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetFileName(gameDirectory), GameRootName(expectedGame),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the first existing executable, checking the Program Files (x86) Steam folder, then
    /// the Program Files Steam folder, then SteamLibrary before Steam on each fixed drive. It does
    /// not read libraryfolders.vdf, check reparse points or check the folder layout.
    /// </summary>
    internal static string DiscoverAtsExecutable()
    {
        const string dir = "American Truck Simulator";
        const string exe = "amtrucks.exe";
        var candidates = new List<string>();

        foreach (var root in new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Steam")
        })
        {
            if (!string.IsNullOrWhiteSpace(root))
                candidates.Add(Path.Combine(root, "steamapps", "common", dir, "bin", "win_x64", exe));
        }

        foreach (var drive in DriveInfo.GetDrives())
        {
            // A bare catch skips any drive whose properties throw.
            try
            {
                if (drive.IsReady && drive.DriveType == DriveType.Fixed)
                {
                    candidates.Add(Path.Combine(drive.RootDirectory.FullName, "SteamLibrary", "steamapps", "common", dir, "bin", "win_x64", exe));
                    candidates.Add(Path.Combine(drive.RootDirectory.FullName, "Steam", "steamapps", "common", dir, "bin", "win_x64", exe));
                }
            }
            catch { }
        }

        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (File.Exists(candidate))
                return Path.GetFullPath(candidate);
        }

        // Unlike DiscoverGameRoot, failure here surfaces as an exception rather than null.
        throw new FileNotFoundException("American Truck Simulator x64 não localizado. Configure a biblioteca Steam ATS.");
    }

    /// <summary>
    /// Candidates are tried in order: the MyDocuments folder, then the OneDrive variable's
    /// Documents, then the profile's OneDrive\Documents, then the profile's Documents. The first
    /// existing one is returned as a full path.
    /// </summary>
    internal static string DiscoverAtsModDirectory()
    {
        // On systems where Documents is redirected by OneDrive, the MyDocuments folder lookup exposes that
        // real directory. Keep direct OneDrive/Documents candidates as a fallback.
        var user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(myDocuments))
            candidates.Add(Path.Combine(myDocuments, "American Truck Simulator", "mod"));
        var oneDrive = Environment.GetEnvironmentVariable("OneDrive") ?? "";
        if (!string.IsNullOrWhiteSpace(oneDrive))
            candidates.Add(Path.Combine(oneDrive, "Documents", "American Truck Simulator", "mod"));
        if (!string.IsNullOrWhiteSpace(user))
        {
            candidates.Add(Path.Combine(user, "OneDrive", "Documents", "American Truck Simulator", "mod"));
            candidates.Add(Path.Combine(user, "Documents", "American Truck Simulator", "mod"));
        }

        // Removing duplicates avoids probing twice when MyDocuments already resolves to one of the
        // later paths.
        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (Directory.Exists(candidate))
                return Path.GetFullPath(candidate);
        }

        throw new DirectoryNotFoundException("Pasta de mods ATS não localizada. Abra o ATS uma vez e confirme o perfil.");
    }

}
