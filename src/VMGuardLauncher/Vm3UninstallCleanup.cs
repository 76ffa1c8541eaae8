/*
 * Removes owned packages from the game mod directories during uninstall. Run first makes sure
 * neither game is running, then resolves each game's mod folder and passes it to
 * CleanupOwnedInMod. CleanupOwnedInMod rolls back the transaction journal and, for "ETS2", deletes
 * two legacy artifacts.
 */
namespace VMGuardLauncher;

using System.IO;

internal static class Vm3UninstallCleanup
{
    internal const string Switch = "--vmguard-uninstall-cleanup";

    /// <summary>
    /// Returns 0 when the directory is missing; otherwise it returns RecoverPending's count plus
    /// one for each legacy artifact actually removed.
    /// </summary>
    internal static int CleanupOwnedInMod(string game, string modDirectory, string? journalRoot = null)
    {
        if (game != "ETS2" && game != "ATS")
            throw new InvalidDataException("VMG_UNINSTALL_UNKNOWN_GAME");
        if (BriteRen.VmGameRouting.IsGameRunning(game))
            throw new InvalidOperationException("VMG_UNINSTALL_GAME_STILL_RUNNING");
        if (!Directory.Exists(modDirectory))
            return 0;
        int removed;
        using (var journal = new VmSteamPhysicalFallbackTransaction(game, modDirectory, journalRoot))
            removed = journal.RecoverPending();
        if (game == "ETS2")
            foreach (var legacy in new[] { "vm_sider_ets2_156_20261118", "vm_cacamba_ets2_20261118" })
                if (Vm3SelectedScsInstall.RemoveKnownLegacyOriginal(modDirectory, legacy))
                    removed++;
        return removed;
    }

    /// <summary>
    /// Returns 72 if either game is running, checked for both before touching any folder. It
    /// returns 73 for the listed exception types and 0 otherwise.
    /// </summary>
    internal static int Run()
    {
        try
        {
            foreach (var game in new[] { "ETS2", "ATS" })
                if (BriteRen.VmGameRouting.IsGameRunning(game)) return 72;
            foreach (var game in new[] { "ETS2", "ATS" })
            {
                var modDirectory = VmModFolderResolver.Resolve(
                    game == "ETS2" ? "Euro Truck Simulator 2" : "American Truck Simulator");
                if (Directory.Exists(modDirectory))
                    CleanupOwnedInMod(game, modDirectory);
            }
            return 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or
            System.Security.Cryptography.CryptographicException or InvalidOperationException or
            ArgumentException or System.Security.SecurityException)
        { return 73; }
    }
}
