/*
 * Picks the mod folder of a truck game's home among the user's document locations. Candidate homes
 * come from a fixed list of folders and are kept only if they already hold a mod subfolder. They
 * are then ranked by whether their game.log.txt records the same home, and by how recently that
 * log was written. With no candidate at all, the method still returns a path, which may not exist.
 */
using System.IO;

namespace VMGuardLauncher;

internal static class VmModFolderResolver
{
    internal static string Resolve(string game) =>
        Resolve(game,
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));

    /// <summary>
    /// game is the full title, such as "Euro Truck Simulator 2", not the short code used elsewhere.
    /// The overload above passes the real user profile and Documents folders.
    /// </summary>
    internal static string Resolve(string game, string profile, string personal)
    {
        if (game is not ("Euro Truck Simulator 2" or "American Truck Simulator"))
            throw new ArgumentException("VMOD3_UNKNOWN_GAME_HOME");
        // Blank entries are dropped and each remaining entry is joined with the game title and
        // normalized. Case-insensitive duplicates keep their first position.
        var candidates = new[]
        {
            personal,
            Path.Combine(profile, "OneDrive", "Documentos"),
            Path.Combine(profile, "OneDrive", "Documents"),
            Path.Combine(profile, "Documents")
        }.Where(x => !string.IsNullOrWhiteSpace(x))
         .Select(x => Path.GetFullPath(Path.Combine(x, game)))
         .Distinct(StringComparer.OrdinalIgnoreCase)
         .Where(x => Directory.Exists(Path.Combine(x, "mod")))
         .ToArray();
        // A casa cujo game.log.txt confirma o caminho e foi escrito mais
        // recentemente tem prioridade; sem registo vale a ordem da lista.
        var prepared = candidates.Select(x => new
        {
            Home = x,
            CreatedUtc = VerifiedLogTimestamp(x)
        }).Where(x => x.CreatedUtc != DateTime.MinValue)
          .OrderByDescending(x => x.CreatedUtc).ToArray();
        // OrderByDescending is stable, so candidates with equal timestamps keep their list order.
        if (prepared.Length > 0) return Path.Combine(prepared[0].Home, "mod");
        if (candidates.Length > 0) return Path.Combine(candidates[0], "mod");
        // Fallback example: with personal blank and profile P, the result is P\Documents\Euro
        // Truck Simulator 2\mod.
        var fallback = string.IsNullOrWhiteSpace(personal)
            ? Path.Combine(profile, "Documents") : personal;
        return Path.Combine(
            Path.GetFullPath(Path.Combine(fallback, game)), "mod");
    }

    /// <summary>
    /// Returns the log's last write time in UTC only if game.log.txt is non-empty, at most 16 MiB,
    /// written within the last 30 days and not a reparse point. Its first Home directory line
    /// within 400 lines must also name this home. Otherwise it returns DateTime.MinValue, which the
    /// caller treats as unverified.
    /// </summary>
    private static DateTime VerifiedLogTimestamp(string home)
    {
        var log = Path.Combine(home, "game.log.txt");
        try
        {
            var info = new FileInfo(log);
            if (!info.Exists || info.Length <= 0 || info.Length > 16 * 1024 * 1024
                || info.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-30)
                || (info.Attributes & FileAttributes.ReparsePoint) != 0)
                return DateTime.MinValue;
            var lines = 0;
            foreach (var raw in File.ReadLines(log))
            {
                if (++lines > 400) break;
                const string marker = "[ufs] Home directory: '";
                var start = raw.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                if (start < 0) continue;
                start += marker.Length;
                var end = raw.IndexOf('\'', start);
                // A missing closing quote or an empty value ends the scan, and the home stays
                // unverified.
                if (end <= start) break;
                var recorded = Path.GetFullPath(raw[start..end]
                    .Replace('/', Path.DirectorySeparatorChar))
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var expected = Path.GetFullPath(home)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return string.Equals(recorded, expected, StringComparison.OrdinalIgnoreCase)
                    ? info.LastWriteTimeUtc : DateTime.MinValue;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
        }
        return DateTime.MinValue;
    }
}
