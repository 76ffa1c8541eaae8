using BriteRen;

namespace VMGuardLauncher;

/// <summary>
/// Journal of the presentation links that a protected session places in a game's mod folder: one
/// "&lt;game&gt;_&lt;id&gt;.link" file per link, holding the link's full path, so a link left by a
/// crashed session can be removed on the next start.
/// </summary>
internal sealed class Vm3PresentationJournal
{
    internal Vm3PresentationJournal(string? root) => Root = Path.GetFullPath(root ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenmeRex", "VMGuardLauncher", "presentation-journal"));

    internal string Root { get; }

    internal string[] Entries(string game) =>
        Directory.Exists(Root) ? Directory.GetFiles(Root, game + "_*.link") : [];
}

internal static class Vm3StartupRecovery
{
    /// <summary>
    /// Removes the journalled links of one game's mod folder and returns how many were removed.
    /// Only links are removed: a regular file under a journalled name is the user's and stays.
    /// Nothing is touched while the game runs or when the folder is missing; an entry for another
    /// folder is left for that folder.
    /// </summary>
    internal static int RecoverForGame(string game, string modFolder, Vm3PresentationJournal journal)
    {
        if (game is not ("ETS2" or "ATS")) throw new ArgumentException("VMOD3_RECOVERY_GAME_UNKNOWN", nameof(game));
        if (VmGameRouting.IsGameRunning(game) || string.IsNullOrWhiteSpace(modFolder) || !Directory.Exists(modFolder)) return 0;
        string mod = Path.GetFullPath(modFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        int removed = 0;
        foreach (string entry in journal.Entries(game))
        {
            if (new FileInfo(entry).Length > 4096) throw new InvalidDataException("VMOD3_PRESENTATION_JOURNAL_INVALID");
            string link = Path.GetFullPath(File.ReadAllText(entry).Trim());
            if (!string.Equals(Path.GetDirectoryName(link), mod, StringComparison.OrdinalIgnoreCase)) continue;
            var info = new FileInfo(link);
            if (info.LinkTarget is not null)
            {
                info.Delete();
                removed++;
            }
            File.Delete(entry);
        }
        return removed;
    }
}
