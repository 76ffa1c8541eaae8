/*
 * Stages one or two authorized owned packages into the game's mod folder and undoes that staging
 * once the game session ends. StageAndLaunchAsync records each package in a
 * VmSteamPhysicalFallbackTransaction journal for the game and mod directory. It then starts a
 * hidden second copy of the current executable with Switch and the game name, hands the journal
 * off, runs the launch action and polls for the game. RunCleanupWatchdog is the counterpart that
 * waits for the game to start and exit, then calls RecoverPending on a new journal for the same
 * game and directory. The two sides share no memory and meet only through that journal.
 */
namespace VMGuardLauncher;

using System.Diagnostics;
using System.IO;

internal static class Vm3SelectedSessionWatchdog
{
    /// <summary>
    /// First argument given to the child process; the game name follows it.
    /// </summary>
    internal const string Switch = "--vmguard-session-cleanup";

    internal static async Task StageAndLaunchAsync(
        string game,
        IReadOnlyList<Vm3OwnedPackage> authorized,
        Action steamLaunch)
    {
        // The game must be "ETS2", there must be one or two packages, and each must be eligible.
        // Artifact ids must be unique ignoring case, so two ids that differ only in letter case
        // give a Distinct count of 1 against 2 and are rejected. The game must not already be
        // running.
        if (game != "ETS2" || authorized.Count is < 1 or > 2 ||
            authorized.Any(x => !Vm3SelectedScsInstall.Eligible(x)) ||
            authorized.Select(x => x.ArtifactId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != authorized.Count ||
            BriteRen.VmGameRouting.IsGameRunning(game))
        {
            throw new UnauthorizedAccessException("VMG_SCOPED_BAD_AUTH_OR_GAME");
        }
        var program = Environment.ProcessPath ?? throw new IOException("VMG_SCOPED_APP_PATH_MISSING");
        // The watchdog is started by re-running this executable, so the process must be
        // ZalmeFen.exe or nothing is staged.
        if (!Path.GetFileName(program).Equals("ZalmeFen.exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("VMG_SCOPED_UNTRUSTED_PROGRAM");
        }
        // The journal and file work are synchronous, so they run on a pool thread.
        await Task.Run(() =>
        {
            var modDir = VmSteamNativeHeadless.ExactModDir(game);
            using var journal = new VmSteamPhysicalFallbackTransaction(game, modDir);
            // Anything left pending by an earlier session is rolled back before new files are
            // staged.
            journal.RecoverPending();
            foreach (var pkg in authorized)
            {
                if (!Vm3SecurePhysicalPrecache.IsPresent(pkg, Vm3ProtectedDelivery.DeviceId))
                {
                    throw new IOException("VMG_SCOPED_ENCRYPTED_CACHE_MISSING");
                }
                Vm3SelectedScsInstall.RemoveKnownLegacyOriginal(modDir, pkg.ArtifactId);
                // A null result from the restore is treated as a failed hash check of the cached
                // copy.
                var source = Vm3SecurePhysicalPrecache.RestoreAuthorizedSource(pkg, Vm3ProtectedDelivery.DeviceId) ??
                    throw new System.Security.Cryptography.CryptographicException("VMG_SCOPED_CACHE_SHA_INVALID");
                // The finally deletes the restored temp even when Stage throws; if that delete
                // fails, its exception replaces any exception from Stage.
                try { journal.Stage(pkg, source); }
                finally
                {
                    if (!Vm3ProtectedDelivery.DeleteAuthorizedPhysicalTemp(pkg, source))
                    {
                        throw new IOException("VMG_SCOPED_TEMP_CLEANUP_FAILED");
                    }
                }
            }
            using var child = Process.Start(new ProcessStartInfo(program)
            {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = AppContext.BaseDirectory,
                ArgumentList = { Switch, game }
            });
            // A child that is missing or already exited counts as a failed start, and the hand-off
            // is skipped.
            if (child is null || child.HasExited) throw new IOException("VMG_SCOPED_WATCHDOG_START_FAILED");
            journal.HandOffToWatchdog();
        });
        // The launch action runs only after staging and the hand-off have both succeeded.
        steamLaunch();
        var started = false;
        // Polls once per second, 75 times, so roughly 75 seconds pass before giving up.
        for (var i = 0; i < 75; i++)
        {
            if (BriteRen.VmGameRouting.IsGameRunning(game)) { started = true; break; }
            await Task.Delay(1000);
        }
        if (!started)
        {
            // If the game never appeared, this process rolls back the staged files itself before
            // reporting failure.
            await Task.Run(() =>
            {
                var modDir = VmSteamNativeHeadless.ExactModDir(game);
                using var journal = new VmSteamPhysicalFallbackTransaction(game, modDir);
                journal.RecoverPending();
            });
            throw new IOException("VMG_STEAM_GAME_DID_NOT_START_OWNED_SCS_REMOVED");
        }
    }

    /// <summary>
    /// Runs in the child process. It returns 0 after cleanup, 61 for any game other than "ETS2",
    /// and 62 when all 30 attempts failed. It returns 63 for the listed exception types thrown
    /// outside the retry loop.
    /// </summary>
    internal static int RunCleanupWatchdog(string game)
    {
        if (game != "ETS2") return 61;
        try
        {
            // Waits up to 180 s for the game to appear and then for it to exit; if it never
            // appears, cleanup starts once the deadline passes.
            var deadline = DateTime.UtcNow.AddSeconds(180);
            while (DateTime.UtcNow < deadline && !BriteRen.VmGameRouting.IsGameRunning(game))
                Thread.Sleep(300);
            while (BriteRen.VmGameRouting.IsGameRunning(game))
                Thread.Sleep(750);
            // The pause and second wait cover a game process that disappears briefly and comes
            // back.
            Thread.Sleep(1500);
            while (BriteRen.VmGameRouting.IsGameRunning(game)) Thread.Sleep(750);
            for (var attempt = 0; attempt < 30; attempt++)
            {
                // If the game is running again, this waits for it to exit; the continue still uses
                // up one of the 30 attempts.
                if (BriteRen.VmGameRouting.IsGameRunning(game))
                {
                    while (BriteRen.VmGameRouting.IsGameRunning(game)) Thread.Sleep(750);
                    continue;
                }
                try
                {
                    var modDir = VmSteamNativeHeadless.ExactModDir(game);
                    using (var journal = new VmSteamPhysicalFallbackTransaction(game, modDir))
                    {
                        journal.RecoverPending();
                    }
                    // Two fixed legacy artifact ids are removed as well on every successful pass.
                    foreach (var legacy in new[] { "vm_sider_ets2_156_20261118", "vm_cacamba_ets2_20261118" })
                        Vm3SelectedScsInstall.RemoveKnownLegacyOriginal(modDir, legacy);
                    return 0;
                }
                catch (IOException) { Thread.Sleep(750); }
                catch (UnauthorizedAccessException) { Thread.Sleep(750); }
                catch (InvalidOperationException) { Thread.Sleep(750); }
            }
            return 62;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            InvalidDataException or System.Security.Cryptography.CryptographicException or
            InvalidOperationException or System.ComponentModel.Win32Exception)
        { return 63; }
    }
}
