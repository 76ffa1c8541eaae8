/*
 * Chooses and validates the executable that starts American Truck Simulator. It is either the
 * canonical binary or a same-named copy in a folder beside the canonical binary's directory, as in
 * bin\win_x64\amtrucks.exe versus bin\VM_SUPER_GRAFICO_ATS_DLSS5_LITE\amtrucks.exe.
 * GetApprovedAlternate finds that copy and runs CheckFiles. CheckFiles requires identical
 * executables, identical dxgi.dll files, the copy's configuration files, and no reparse points on
 * the checked paths. SelectApprovedLaunchExecutable picks a path from that result, and
 * IsApprovedLaunchExecutable works back from a candidate to its canonical path and reruns the same
 * checks.
 */
namespace BriteRen;

internal static class VmAtsGraphicsLaunchPolicy
{
    private const string Folder = "VM_SUPER_GRAFICO_ATS_DLSS5_LITE";
    private const string Binary = "amtrucks.exe";

    /// <summary>
    /// Returns the SHA-256 as uppercase hex. FileShare.Read blocks writers during the read, and
    /// callers compare the results case-insensitively.
    /// </summary>
    private static string Digest(string path)
    {
        using var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>
    /// Inspects only this one path, file or directory, and none of its ancestors.
    /// </summary>
    private static void RejectReparse(string path)
    {
        if ((System.IO.File.GetAttributes(path) & System.IO.FileAttributes.ReparsePoint) != 0)
        {
            throw new UnauthorizedAccessException("VMOD3_GRAPHICS_REPARSE_DENIED");
        }
    }

    private static void CheckFiles(string canonical, string alternate)
    {
        RejectReparse(canonical);
        RejectReparse(System.IO.Path.GetDirectoryName(canonical)!);
        RejectReparse(alternate);
        RejectReparse(System.IO.Path.GetDirectoryName(alternate)!);
        // A single differing byte between the two executables changes the digest and throws.
        if (!string.Equals(Digest(canonical), Digest(alternate), StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException("VMOD3_GRAPHICS_EXE_HASH_MISMATCH");
        }
        var dxgiCanonical = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(canonical)!, "dxgi.dll");
        var dxgiAlternate = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(alternate)!, "dxgi.dll");
        // Both dxgi.dll files must exist before hashing, so a missing one raises
        // FileNotFoundException rather than a hash mismatch.
        if (!System.IO.File.Exists(dxgiCanonical) || !System.IO.File.Exists(dxgiAlternate))
        {
            throw new System.IO.FileNotFoundException("VMOD3_GRAPHICS_DXGI_ABSENT");
        }
        RejectReparse(dxgiCanonical);
        RejectReparse(dxgiAlternate);
        if (!string.Equals(Digest(dxgiCanonical), Digest(dxgiAlternate), StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException("VMOD3_GRAPHICS_DXGI_HASH_MISMATCH");
        }
        // These files are required only beside the alternate; each must exist and not be a reparse
        // point, but their contents are not hashed.
        foreach (var name in new[] { "dlss5-feed-helper.addon64", "ReShade.ini", "lucidgfx_settings.ini" })
        {
            var path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(alternate)!, name);
            if (!System.IO.File.Exists(path))
            {
                throw new System.IO.FileNotFoundException("VMOD3_GRAPHICS_CONFIG_MISSING_" + name);
            }
            RejectReparse(path);
        }
    }

    /// <summary>
    /// Null means launch the canonical binary: the game is not exactly "ATS" (case-sensitive), the
    /// identity check fails, or the alternate folder is absent. Once the folder exists, a missing
    /// copy or a failed check throws rather than falling back.
    /// </summary>
    internal static string? GetApprovedAlternate(string canonical, string? game)
    {
        if (game != "ATS" || !VmGameRouting.IsExactGameExecutable(canonical, game))
        {
            return null;
        }
        // Two directory steps up from the full canonical path, so ...\bin\win_x64\amtrucks.exe
        // gives ...\bin, where the alternate folder sits beside win_x64.
        var parent = System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(canonical)))!;
        var folder = System.IO.Path.Combine(parent, Folder);
        if (!System.IO.Directory.Exists(folder))
        {
            return null;
        }
        var alternate = System.IO.Path.Combine(folder, Binary);
        if (!System.IO.File.Exists(alternate))
        {
            throw new System.IO.FileNotFoundException("VMOD3_GRAPHICS_ATS_EXE_NOT_FOUND");
        }
        CheckFiles(canonical, alternate);
        return alternate;
    }

    internal static bool SteamNativeLaunch { get; set; }

    internal static string SelectApprovedLaunchExecutable(string canonical, string game)
    {
        if (!VmGameRouting.IsExactGameExecutable(canonical, game))
        {
            throw new UnauthorizedAccessException("VMOD3_CANONICAL_GAME_IDENTITY_INVALID");
        }
        // A Steam launch skips the alternate and all its checks, but only after the canonical
        // identity check above has passed.
        if (SteamNativeLaunch)
        {
            return System.IO.Path.GetFullPath(canonical);
        }

        // Only a null result falls back to the canonical path; exceptions from the alternate
        // checks reach the caller.
        return GetApprovedAlternate(canonical, game) ?? System.IO.Path.GetFullPath(canonical);
    }

    // Recomputes the closed pair on every interaction. No result is cached across
    // attempts, so same-path replacement and filesystem races fail authentication.
    internal static bool IsApprovedLaunchExecutable(string executable, string game)
    {
        if (VmGameRouting.IsExactGameExecutable(executable, game))
        {
            return true;
        }
        if (game != "ATS" || !System.IO.File.Exists(executable))
        {
            return false;
        }
        try
        {
            var full = System.IO.Path.GetFullPath(executable);
            var folder = System.IO.Path.GetDirectoryName(full);
            // The candidate must sit at ...\American Truck
            // Simulator\bin\VM_SUPER_GRAFICO_ATS_DLSS5_LITE\amtrucks.exe, compared
            // case-insensitively, before anything is hashed.
            if (!string.Equals(System.IO.Path.GetFileName(folder), Folder, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            var parent = System.IO.Path.GetDirectoryName(folder)!;
            var gameRoot = System.IO.Path.GetDirectoryName(parent);
            if (!string.Equals(System.IO.Path.GetFileName(parent), "bin", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(System.IO.Path.GetFileName(gameRoot), "American Truck Simulator", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(System.IO.Path.GetFileName(executable), Binary, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Rebuilds bin\win_x64\amtrucks.exe and reruns the full checks, so the candidate
            // passes only if GetApprovedAlternate would select that same file.
            var canonical = System.IO.Path.Combine(parent, "win_x64", Binary);
            var expected = GetApprovedAlternate(canonical, "ATS");
            return expected is not null && string.Equals(full, System.IO.Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is System.IO.IOException or ArgumentException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Failed checks, including FileNotFoundException (an IOException) and hash mismatches,
            // return false instead of throwing.
            return false;
        }
    }
}
