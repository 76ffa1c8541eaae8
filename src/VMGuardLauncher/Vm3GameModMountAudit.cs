/*
 * Reads a game log to decide whether the named .scs archives were mounted. ReadCurrentGameLog
 * accepts only a recent, bounded, non-reparse log file and passes its lines to Inspect. Inspect
 * returns Failed as soon as any name appears in a load or mount failure line. It returns Activated
 * only when every name has a mount line, ArchiveScanned when at least one name has a hashfs
 * Created line, and otherwise Pending.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace VMGuardLauncher;

internal static class Vm3GameModMountAudit
{
    internal enum Result { Pending, ArchiveScanned, Activated, Failed }

    internal static Result Inspect(IEnumerable<string> lines, IEnumerable<string> exactScsNames)
    {
        // Names are reduced to lower-case file names without extension and de-duplicated, so
        // "C:\mods\Foo.scs" becomes "foo".
        var names = exactScsNames.Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => Path.GetFileNameWithoutExtension(s).ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (names.Length == 0) return Result.Pending;
        var created = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var mounted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines)
        {
            // Null lines and lines over 8192 characters are skipped, which bounds the regex work.
            if (line is null || line.Length > 8192) continue;
            foreach (var name in names)
            {
                // The regex requires whitespace or line end after the name, so "foo" does not
                // match a failure for "foobar", and the mount message must contain the quoted form
                // package 'foo'.
                if ((line.Contains("[package_manager] Failed to load package ", StringComparison.OrdinalIgnoreCase)
                        && Regex.IsMatch(line, $@"\bFailed to load package\s+{Regex.Escape(name)}(?:\s|$)", RegexOptions.IgnoreCase))
                    || (line.Contains("[package] Unable to mount package ", StringComparison.OrdinalIgnoreCase)
                        && line.Contains($"package '{name}'", StringComparison.OrdinalIgnoreCase)))
                    return Result.Failed;
                // The name must be followed by optional spaces and then a comma or a closing
                // parenthesis, which prevents matches on longer names.
                if (line.Contains("[mod_package_manager]", StringComparison.OrdinalIgnoreCase)
                    && line.Contains("has been mounted", StringComparison.OrdinalIgnoreCase)
                    && Regex.IsMatch(line, $@"\bpackage_name:\s*{Regex.Escape(name)}\s*(?:,|\))", RegexOptions.IgnoreCase))
                    mounted.Add(name);
                // The name must be preceded by line start, whitespace or a slash, so "foo.scs"
                // inside "myfoo.scs" does not count.
                if (line.Contains("[hashfs]", StringComparison.OrdinalIgnoreCase)
                    && Regex.IsMatch(line, $@"(?:^|[\s/\\]){Regex.Escape(name)}\.scs: Created", RegexOptions.IgnoreCase))
                    created.Add(name);
            }
        }
        // Full activation takes precedence over a scan, and a Created line for any single name is
        // enough for ArchiveScanned.
        if (names.All(mounted.Contains)) return Result.Activated;
        return created.Count > 0 ? Result.ArchiveScanned : Result.Pending;
    }

    internal static Result ReadCurrentGameLog(string path, DateTime gameStartedUtc, IReadOnlyCollection<string> expectedScsNames)
    {
        try
        {
            var info = new FileInfo(path);
            // An empty log, one over 8 MiB, or one last written more than 5 seconds before the
            // game started is treated as not yet written for this run.
            if (!info.Exists || info.Length <= 0 || info.Length > 8 * 1024 * 1024
                || info.LastWriteTimeUtc < gameStartedUtc.AddSeconds(-5)
                || (info.Attributes & FileAttributes.ReparsePoint) != 0)
                return Result.Pending;
            // The running game keeps its log open for writing, so the read shares write access.
            using var reader = new StreamReader(new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            // The split accepts CRLF, CR and LF line endings.
            return Inspect(reader.ReadToEnd().Split(["\r\n", "\r", "\n"], StringSplitOptions.None), expectedScsNames);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Read failures are reported as Pending instead of Failed.
            return Result.Pending;
        }
    }
}
