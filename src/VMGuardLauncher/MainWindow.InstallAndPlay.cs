/*
 * Installs an owned VMOD3 package from the mods page and starts a game through Steam with its
 * owned mods. An install sets the shared _vm3Busy flag, prepares the package and reports progress
 * through UpdateModernDownload, which moves onto the UI thread and records the current stage so a
 * failure can be explained from it. A launch is guarded by the _vm3LaunchGate flag and refused
 * while a session, a running game or any busy flag exists. It then syncs ownership, checks each
 * release against the game executable, starts Steam and keeps a session in _vm3Session until
 * EndSessionWhenGameExitsAsync clears it when the game exits.
 */
using System.Diagnostics;
using System.Windows;
using BriteRen;

namespace VMGuardLauncher;

/// <summary>
/// Install a purchased mod with the download panel, and play a game with its mods.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// The last stage reached by the current install, read only in the install's catch to pick the
    /// explanation and the logged code.
    /// </summary>
    private string _modernDownloadStage = "";

    /// <summary>
    /// Read every 5 seconds and before the widgets exist: no side effects, null-safe.
    /// </summary>
    private bool CanInstallVm3(string game) =>
        Vm3ProductsCombo?.SelectedItem is Vm3OwnedPackage package && package.Game == game && CanPrepareModernPackage(package);

    private bool ModernVariantSupported(string product, string game) => Vm3ProtectedDelivery.SupportedProduct(product, game);

    /// <summary>
    /// The product's display title; runs off the UI thread, so it reads no window state.
    /// </summary>
    private static string ModernGroupTitle(string product, string name) => product switch
    {
        "vm_loading" => "VM Baú Dinâmico",
        Sku => "Cegonha Dinâmica",
        "vm_collision" => "VM Collision",
        "vm_sider" => "Sider Dinâmico",
        "vm_cacamba" => "Rodocaçamba Dinâmica",
        "vm_constellation_dinamico" => "Constellation Dinâmico",
        _ => string.IsNullOrWhiteSpace(name) ? product : name
    };

    /// <summary>
    /// The fields are set before the null check, so the artifact filter and stage tracking work
    /// even when the panel widgets do not exist yet.
    /// </summary>
    private void SetActiveProtectedPackage(Vm3OwnedPackage package)
    {
        _modernDownloadingArtifact = package.ArtifactId;
        _modernDownloadActive = true;
        _modernDownloadStage = "verify_entitlement_and_product";
        if (_modernDownloadPanel is null) return;
        _modernDownloadPanel.Visibility = Visibility.Visible;
        _modernDownloadTitle.Text = "Instalando " + ModernGroupTitle(package.ProductId, package.Name) + " • " + package.Game;
        _modernDownloadProgressBar.IsIndeterminate = true;
        _modernDownloadPercentage.Text = "0%";
        _modernDownloadSpeed.Text = "";
        _modernDownloadDetail.Text = "Conectando à loja...";
    }

    /// <summary>
    /// Moves the download panel from the install's progress; the last stage is kept so a failure
    /// can be explained.
    /// </summary>
    private void UpdateModernDownload(Vm3OwnedPackage package, Vm3DownloadProgress progress)
    {
        // Progress can be reported from a background thread, so the call is re-posted to the UI
        // thread and this run returns without touching any widget.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => UpdateModernDownload(package, progress));
            return;
        }
        // Progress from any package other than the one being shown is dropped, so a second
        // download cannot move this panel.
        if (package.ArtifactId != _modernDownloadingArtifact) return;
        // The stage is recorded before the panel check, so a later failure is explained even
        // without widgets.
        _modernDownloadStage = progress.Stage;
        if (_modernDownloadPanel is null) return;
        // A total of zero or less means the size is unknown: the bar spins, the speed stays blank
        // and a waiting message shows. With 50 MB received of 200 MB, the detail reads Baixando
        // followed by both sizes as SizeText formats them.
        _modernDownloadProgressBar.IsIndeterminate = progress.TotalBytes <= 0;
        _modernDownloadProgressBar.Value = progress.Percent;
        _modernDownloadPercentage.Text = progress.Percent + "%";
        _modernDownloadSpeed.Text = progress.TotalBytes > 0 ? Vm3DownloadProgress.SpeedText(progress.BytesPerSecond) : "";
        _modernDownloadDetail.Text = progress.TotalBytes > 0
            ? "Baixando " + Vm3DownloadProgress.SizeText(progress.BytesReceived) + " / " + Vm3DownloadProgress.SizeText(progress.TotalBytes)
            : "Preparando seus mods. Mantenha o aplicativo aberto.";
    }

    private async Task InstallProtectedPackageAsync(Vm3OwnedPackage package)
    {
        // When the package cannot be prepared, nothing changes: the busy flag is not set and no
        // event is logged.
        if (!CanPrepareModernPackage(package)) return;
        // The busy flag is raised before the refresh, so the package buttons disable at once; the
        // finally clears it on every path.
        _vm3Busy = true;
        RefreshModernPackageActions();
        try
        {
            // This return still runs the finally, which clears the busy flag and refreshes the
            // views, but the download panel is not finished and no event is logged.
            if (!EnsureManualInstallPaths(package.Game)) return;
            await PrepareProtectedPackageAsync(package);
            // The packages that Play stages are kept ready in the protected local cache.
            if (Vm3SelectedScsInstall.Eligible(package) && !await DownloadSelectedPhysicalOnInstallAsync([package], _vm3SessionBearer ?? ""))
                WriteEvent("vm3_install_precache_pending", package.ArtifactId);
            // A pending precache only logs an event, so the install still finishes as a success.
            FinishModernDownload(true);
            WriteEvent("vm3_install_completed", package.ArtifactId);
        }
        catch (Exception error)
        {
            // The stage last recorded by UpdateModernDownload picks both the message shown and the
            // short code logged.
            FinishModernDownload(false, VmGuardInstallHelp.Explain(error, _modernDownloadStage));
            WriteEvent("vm3_install_failed", VmGuardInstallHelp.Code(error, _modernDownloadStage));
        }
        finally
        {
            _vm3Busy = false;
            RefreshModernLibrary();
            RefreshModernStatus();
        }
    }

    private async Task InstallSelectedAsync(string game)
    {
        // Nothing happens unless the selected package belongs to the game of the clicked button.
        if (Vm3ProductsCombo.SelectedItem is Vm3OwnedPackage package && package.Game == game)
        {
            // The install's progress panel and result are on the mods page.
            ModernSelect("mods", false);
            await InstallProtectedPackageAsync(package);
        }
    }

    /// <summary>
    /// These handlers are async void because click events need that signature; all work goes
    /// through the shared install and play paths.
    /// </summary>
    private async void InstallEts_Click(object sender, RoutedEventArgs e) => await InstallSelectedAsync("ETS2");
    private async void InstallAts_Click(object sender, RoutedEventArgs e) => await InstallSelectedAsync("ATS");
    private async void OpenEts_Click(object sender, RoutedEventArgs e) => await PlayAsync("ETS2");
    private async void OpenAts_Click(object sender, RoutedEventArgs e) => await PlayAsync("ATS");

    /// <summary>
    /// Starts the game through Steam, after the session is confirmed with the server. The ETS2
    /// packages installed as plain archives are staged for this session and removed by the
    /// watchdog when the game exits; every other owned mod is staged by the Steam launch wrapper.
    /// </summary>
    private async Task PlayAsync(string game)
    {
        // Atomically switches the gate from 0 to 1; if it was already 1, another launch is under
        // way and this click returns with no message. The finally puts it back to 0.
        if (Interlocked.CompareExchange(ref _vm3LaunchGate, 1, 0) != 0) return;
        try
        {
            // Each early return leaves a status message and still reaches the finally, which
            // reopens the gate.
            if (_vm3Session != null || VmGameRouting.IsGameRunning(game)) { _modernGamesStatus.Text = "Jogo já está aberto. Não inicia outra instância."; return; }
            if (_vm3Busy || working || _vm3AuditBusy || _modernUpdateBusy) { _modernGamesStatus.Text = "Preparando seus mods. Mantenha o aplicativo aberto."; return; }
            if (!SafeNativeToken(_vm3SessionBearer)) { _modernGamesStatus.Text = "Entre na sua conta para acessar seus mods."; return; }
            if (!EnsureManualInstallPaths(game)) return;
            // Syncing can change the session token, so it is checked again and the launch stops
            // without a message if it is no longer usable.
            await SyncOwnedVm3Async();
            if (!SafeNativeToken(_vm3SessionBearer)) return;
            // The executable path is the game root plus bin\win_x64 and the game's binary name;
            // the root is only dereferenced after EnsureManualInstallPaths has returned true.
            string exe = Path.Combine((game == "ETS2" ? etsRoot : atsRoot)!, "bin", "win_x64", VmGameRouting.BinaryName(game));
            // Only this game's packages whose release passes ValidRelease take part in the launch.
            var owned = _vm3Owned.Where(p => p.Game == game && Vm3ProtectionReview.ValidRelease(p)).ToArray();
            // All packages are checked before Steam starts, so one incompatible release stops the
            // whole launch; its error code is matched in the catch below.
            foreach (var package in owned) Vm3PaidReleaseCompatibilityGate.RequireCompatiblePaidRelease(package, exe);
            _modernGamesStatus.Text = "Abrindo o jogo com seus mods...";
            string appId = game == "ETS2" ? VmSteamLaunchIntegration.EtsAppId : VmSteamLaunchIntegration.AtsAppId;
            // Kept as a local function so the watchdog can start Steam only after it has staged
            // the packages.
            void SteamStart() => Process.Start(new ProcessStartInfo("steam://rungameid/" + appId) { UseShellExecute = true });
            var staged = owned.Where(Vm3SelectedScsInstall.Eligible).ToArray();
            // Staging happens only for ETS2 with at least one eligible package; every other case
            // starts Steam directly.
            if (game == "ETS2" && staged.Length > 0) await Vm3SelectedSessionWatchdog.StageAndLaunchAsync(game, staged, SteamStart);
            else SteamStart();
            // Setting _vm3Session makes RefreshModernStatus treat the window as not idle and makes
            // a second launch stop at the first check.
            var session = new WorkerProtectedSessionController(game);
            _vm3Session = session;
            WriteEvent("vm3_game_started", game);
            // Not awaited, so the launch returns now while the session ends on its own when the
            // game exits.
            _ = EndSessionWhenGameExitsAsync(session);
        }
        catch (Exception error)
        {
            // The update-required code gets its own message; every other failure shows only the
            // VMG- code, never the exception's text.
            _modernGamesStatus.Text = error.Message == Vm3PaidReleaseCompatibilityGate.UpdateRequiredCode
                ? "Essa versão do mod precisa ser atualizada. Nenhum arquivo foi substituído."
                : "Não foi possível abrir o jogo (" + SafeVm3Error(error) + ").";
            WriteEvent("vm3_game_start_failed", SafeVm3Error(error));
        }
        finally
        {
            Interlocked.Exchange(ref _vm3LaunchGate, 0);
            RefreshModernStatus();
        }
    }

    private async Task EndSessionWhenGameExitsAsync(WorkerProtectedSessionController session)
    {
        // Only these two exception kinds are swallowed; with or without an exception, the finally
        // still disposes and clears the session.
        try { await session.WaitForGameExitAsync(); }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException) { }
        finally
        {
            session.Dispose();
            // The field is cleared only if it still holds this session, so a newer session started
            // meanwhile is kept.
            if (_vm3Session == session) _vm3Session = null;
            WriteEvent("vm3_game_session_ended", session.Game);
            RefreshModernStatus();
        }
    }
}
