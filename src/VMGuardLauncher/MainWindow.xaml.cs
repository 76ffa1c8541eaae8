/*
 * Runs part of the main window: the end of a mod download, English translation of visible text,
 * manual selection of the game, plugins and mod folders, a background tick that checks for
 * launcher updates and owned purchases, the launcher self-update, and the builders for styled
 * text. Busy flags such as _modernLauncherUpdateBusy and _autoDiscoveryBusy guard against
 * overlapping runs, because each awaited step hands control back to the UI.
 * CheckModernLauncherUpdateAsync stores the update it finds in _modernAvailableLauncherUpdate, and
 * ModernLauncherUpdateClickAsync reads it from there. Each folder chooser validates the pick and
 * asks for confirmation. It then saves the choice through VmInstallPathPreferences before
 * refreshing the games, the status and the path label, so those refreshes read the new value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BriteRen;
using BriteRen.Vmod3;

namespace VMGuardLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Clears the active-download flag and fills each progress control that exists, skipping any
    /// that is null. A non-empty reason replaces the detail text whether the download succeeded or
    /// failed.
    /// </summary>
    void FinishModernDownload(bool success, string? reason = null)
    {
        _modernDownloadActive = false;
        if (_modernDownloadProgressBar != null) { _modernDownloadProgressBar.IsIndeterminate = false; _modernDownloadProgressBar.Value = success ? 100 : 0; }
        if (_modernDownloadTitle != null) _modernDownloadTitle.Text = success ? "Mod pronto para jogar" : "Não foi possível instalar o mod";
        if (_modernDownloadPercentage != null) _modernDownloadPercentage.Text = success ? "100%" : "Falhou";
        string? runningTarget = null;
        // Looks for a running game only on a plain success, because a success that carries a
        // reason shows that reason instead of the close-the-game hint.
        if (success && string.IsNullOrWhiteSpace(reason))
        {
            // Takes the first owned entry whose ArtifactId matches the download in progress and
            // whose game is running. The break keeps only that first match.
            foreach (var candidate in _vm3Owned)
                if (candidate.ArtifactId == _modernDownloadingArtifact && VmGameRouting.IsGameRunning(candidate.Game)) { runningTarget = candidate.Game; break; }
        }
        // Traces: success with no reason and no running game gives the "click Play" text; success
        // with no reason and a running game names that game to close; any non-empty reason is
        // shown word for word; failure with no reason gives the generic retry text.
        if (_modernDownloadDetail != null) _modernDownloadDetail.Text = success ? (string.IsNullOrWhiteSpace(reason) ? (runningTarget == null ? "Download concluído. Clique em Jogar quando quiser." : "Download concluído. Feche " + runningTarget + " antes de clicar em Jogar.") : reason) : (string.IsNullOrWhiteSpace(reason) ? "Tente novamente. Nenhum arquivo desprotegido foi instalado." : reason);
        if (_modernDownloadSpeed != null) _modernDownloadSpeed.Text = success ? "Concluído" : "";
    }
    /// <summary>
    /// Subscribes to changes of the element's text and replaces any value that
    /// VmEnglishCopy.LooksPortuguese flags with its translation. Throws if the watcher descriptor
    /// is unavailable, and returns the same element so calls can be chained.
    /// </summary>
    static TextBlock WatchEnglishText(TextBlock view)
    {
        if (EnglishTextProperty == null) throw new InvalidOperationException("EN_TEXT_WATCHER_UNAVAILABLE");
        bool updating = false;
        void translate(object? sender, EventArgs e)
        {
            // The updating flag stops re-entry, since assigning view.Text inside the handler
            // raises the change event again. Text that no longer looks Portuguese is left alone,
            // which ends the cycle after one rewrite.
            if (updating || !VmEnglishCopy.LooksPortuguese(view.Text)) return;
            updating = true;
            try { view.Text = VmEnglishCopy.Translate(view.Text); } finally { updating = false; }
        }
        EnglishTextProperty.AddValueChanged(view, translate);
        // Runs once right away so text set before the subscription is translated too.
        translate(null, EventArgs.Empty);
        return view;
    }
    /// <summary>
    /// Same watcher for buttons, but only string Content is translated. A button whose Content is
    /// an element, such as a TextBlock from ModernText, is ignored here and relies on that
    /// element's own watcher.
    /// </summary>
    static System.Windows.Controls.Button WatchEnglishButton(System.Windows.Controls.Button view)
    {
        if (EnglishContentProperty == null) throw new InvalidOperationException("EN_BUTTON_WATCHER_UNAVAILABLE");
        bool updating = false;
        void translate(object? sender, EventArgs e)
        {
            if (updating || view.Content is not string text || !VmEnglishCopy.LooksPortuguese(text)) return;
            updating = true;
            try { view.Content = VmEnglishCopy.Translate(text); } finally { updating = false; }
        }
        EnglishContentProperty.AddValueChanged(view, translate);
        translate(null, EventArgs.Empty);
        return view;
    }
    void StartVmEnglishUi()
    {
        // Setting the WPF Language changes the culture used when the window's content formats
        // values.
        Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-US");
        Title = "VM Guard International 1.2.31";
    }
    /// <summary>
    /// Does nothing for games without a registered label. The root comes from the saved preference,
    /// then from a FindGame search, else empty. A DirectoryNotFoundException from either lookup
    /// leaves its value empty, which is shown as NOT DETECTED.
    /// </summary>
    void RefreshManualPathLabel(string game)
    {
        if (!_manualPathLabels.TryGetValue(game, out var label)) return;
        string gameRoot = "";
        string modFolder = "";
        try { gameRoot = VmInstallPathPreferences.SelectedGameRoot(game) ?? FindGame(VmInstallPathPreferences.GameTitle(game), VmGameRouting.BinaryName(game)) ?? ""; } catch (DirectoryNotFoundException) { }
        try { modFolder = VmInstallPathPreferences.SelectedModFolder(game) ?? VmSteamNativeHeadless.ExactModDir(game); } catch (DirectoryNotFoundException) { }
        // The DLL target shown is always gameRoot\bin\win_x64\plugins, the same layout the
        // choosers below confirm.
        var dll = string.IsNullOrEmpty(gameRoot) ? "NOT DETECTED" : Path.Combine(gameRoot, "bin", "win_x64", "plugins");
        label.Text = "DLLs: " + dll + "\nmod: " + (string.IsNullOrEmpty(modFolder) ? "NOT DETECTED" : modFolder);
    }
    /// <summary>
    /// Returns true only when both a game root and a mod folder resolve. The user is asked to
    /// choose each missing path, and false is returned on any refusal or when a choice still fails
    /// to resolve.
    /// </summary>
    bool EnsureManualInstallPaths(string game)
    {
        RefreshGames();
        // Any key other than "ETS2" reads atsRoot.
        string gameRoot = game == "ETS2" ? etsRoot : atsRoot;
        if (string.IsNullOrWhiteSpace(gameRoot))
        {
            if (MessageBox.Show(this, "VM Guard could not find the Steam installation for " + game + ".\n\nSelect the original game executable to configure DLLs?", "Game folder not found", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return false;
            ChooseSteamGameForCustomer(game);
            // Refreshes again so etsRoot and atsRoot pick up the root just saved by the chooser.
            RefreshGames();
            gameRoot = game == "ETS2" ? etsRoot : atsRoot;
            if (string.IsNullOrWhiteSpace(gameRoot)) return false;
        }
        // ExactModDir is used only as a probe. Its return value is discarded, and only whether it
        // throws matters.
        try { VmSteamNativeHeadless.ExactModDir(game); }
        catch (DirectoryNotFoundException)
        {
            if (MessageBox.Show(this, "VM Guard could not find the actual mod folder for " + game + ".\n\nChoose the mod folder that the game REALLY uses?", "Mod folder not found", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return false;
            ChooseModFolderForCustomer(game);
            // Probes again after the chooser. If the user cancelled or the choice did not resolve,
            // it still throws, and the method returns false.
            try { VmSteamNativeHeadless.ExactModDir(game); } catch (DirectoryNotFoundException) { return false; }
        }
        RefreshManualPathLabel(game);
        return true;
    }
    /// <summary>
    /// Refuses while the game is running. Exceptions of the listed kinds become a warning box, and
    /// any other exception propagates to the caller.
    /// </summary>
    void ChooseSteamGameForCustomer(string game)
    {
        try
        {
            if (VmGameRouting.IsGameRunning(game)) throw new InvalidOperationException("Close the game before changing installation paths.");
            var binaryName = VmGameRouting.BinaryName(game);
            var dialog = new OpenFileDialog
            {
                Title = "Select the ORIGINAL Steam game executable: " + binaryName,
                Filter = binaryName + "|" + binaryName,
                CheckFileExists = true,
                Multiselect = false
            };
            if (dialog.ShowDialog(this) != true) return;
            // Climbs three levels from the chosen executable: for
            // ...\common\Title\bin\win_x64\game.exe the result is ...\common\Title.
            // IsValidSteamRoot then decides whether that folder is acceptable.
            string steamRoot = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(dialog.FileName))))!;
            if (!VmInstallPathPreferences.IsValidSteamRoot(game, steamRoot))
                throw new InvalidDataException("Choose the executable under Steam/steamapps/common/" + VmInstallPathPreferences.GameTitle(game) + "/bin/win_x64. The game must be registered in your Steam library.");
            string pluginsPath = Path.Combine(steamRoot, "bin", "win_x64", "plugins");
            var answer = MessageBox.Show(this,
                "Original game:\n" + steamRoot + "\n\nDLLs will be installed in:\n" + pluginsPath + "\n\nUse this Steam installation?",
                "Confirm DLL folder", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;
            // Saves first so RefreshManualPathLabel, RefreshGames and RefreshModernStatus read the
            // new root.
            VmInstallPathPreferences.ChooseGameRoot(game, steamRoot);
            RefreshManualPathLabel(game);
            RefreshGames();
            RefreshModernStatus();
            if (_modernGamesStatus != null) _modernGamesStatus.Text = game + ": DLL destination: " + pluginsPath;
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is InvalidDataException || error is ArgumentException || error is InvalidOperationException || error is NotSupportedException)
        {
            MessageBox.Show(this, error.Message, "Select Steam installation", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// Accepts either the plugins folder or its win_x64 parent. TryResolvePluginsSelection maps the
    /// pick to the Steam root and the plugins path, or fails with a warning.
    /// </summary>
    void ChoosePluginsFolderForCustomer(string game)
    {
        try
        {
            if (VmGameRouting.IsGameRunning(game)) throw new InvalidOperationException("Close the game before changing the plugins directory.");
            string? detectedSteam = FindGame(VmInstallPathPreferences.GameTitle(game), VmGameRouting.BinaryName(game));
            string suggestedBin = detectedSteam == null ? string.Empty : Path.Combine(detectedSteam, "bin", "win_x64");
            string suggestedPlugins = Path.Combine(suggestedBin, "plugins");
            var dialog = new OpenFolderDialog
            {
                Title = "Select the actual plugins folder, or win_x64 if plugins does not exist",
                Multiselect = false
            };
            // Starts the dialog in the detected plugins folder, or in win_x64 when plugins does
            // not exist yet. If neither exists, the dialog keeps its default start.
            if (Directory.Exists(suggestedPlugins)) dialog.InitialDirectory = suggestedPlugins;
            else if (Directory.Exists(suggestedBin)) dialog.InitialDirectory = suggestedBin;
            if (dialog.ShowDialog(this) != true) return;
            if (!VmInstallPathPreferences.TryResolvePluginsSelection(game, dialog.FolderName, out string steamRoot, out string pluginsPath))
                throw new InvalidDataException("Please select the REAL Steam game's bin/win_x64/plugins folder (or its win_x64 parent). Other folders cannot load SCS plugins.");
            // Computed only to warn in the confirmation text. Nothing is created here.
            bool willCreate = !Directory.Exists(pluginsPath);
            var answer = MessageBox.Show(this,
                "Verified Steam installation:\n" + steamRoot + "\n\nDLL target:\n" + pluginsPath + (willCreate ? "\n\nThe plugins directory will be created during installation." : string.Empty) + "\n\nSave this destination for " + game + "?",
                "Confirm plugins directory", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;
            // Only the Steam root is saved. The plugins path is derived from it again wherever it
            // is needed.
            VmInstallPathPreferences.ChooseGameRoot(game, steamRoot);
            RefreshGames();
            RefreshModernStatus();
            RefreshManualPathLabel(game);
            if (_modernGamesStatus != null) _modernGamesStatus.Text = game + ": DLL folder: " + pluginsPath;
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is InvalidDataException || error is ArgumentException || error is InvalidOperationException || error is NotSupportedException)
        {
            MessageBox.Show(this, error.Message, "Choose plugins directory", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// Refuses while the game is running. The dialog opens at the folder VmModFolderResolver
    /// suggests for the game title, and only when that folder exists.
    /// </summary>
    void ChooseModFolderForCustomer(string game)
    {
        try
        {
            if (VmGameRouting.IsGameRunning(game)) throw new InvalidOperationException("Close the game before changing the mod folder.");
            string gameLabel = VmInstallPathPreferences.GameTitle(game);
            string suggested = VmModFolderResolver.Resolve(gameLabel);
            var dialog = new OpenFolderDialog
            {
                Title = "Select the REAL mod folder used by " + gameLabel,
                Multiselect = false
            };
            if (Directory.Exists(suggested)) dialog.InitialDirectory = suggested;
            if (dialog.ShowDialog(this) != true) return;
            // The path is normalised before validation, so the checks and the saved value use the
            // same full path.
            string selected = Path.GetFullPath(dialog.FolderName);
            if (!VmInstallPathPreferences.IsValidModFolder(game, selected))
                throw new InvalidDataException("Choose a folder named mod. Its parent must be " + gameLabel + " or a game home confirmed by game.log. No other directory will be changed.");
            // An unconfirmed folder can still be saved. The dialog text and icon only change to a
            // warning.
            bool proven = VmInstallPathPreferences.MatchesRecordedGameHome(game, selected);
            var answer = MessageBox.Show(this,
                (proven ? "game.log confirms this game home." : "WARNING: game.log does not confirm that the game is using this folder. Check the Steam -homedir option, if configured.") + "\n\nThe .scs files will be installed in:\n" + selected + "\n\nSave this destination for " + game + "?",
                "Confirm mod folder", MessageBoxButton.YesNo, proven ? MessageBoxImage.Question : MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes) return;
            VmInstallPathPreferences.ChooseModFolder(game, selected);
            RefreshManualPathLabel(game);
            RefreshGames();
            RefreshModernStatus();
            if (_modernGamesStatus != null) _modernGamesStatus.Text = game + ": mod folder selected: " + selected;
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is InvalidDataException || error is ArgumentException || error is InvalidOperationException || error is NotSupportedException)
        {
            MessageBox.Show(this, error.Message, "Select mod folder", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// Does one round of background discovery, skipping the whole round while anything else is
    /// busy, a session or launch is active, or either game is running. The launcher update check is
    /// due every 12 minutes and the purchase sync every 5 minutes, each on its own clock.
    /// </summary>
    async Task AutoDiscoveryTickAsync()
    {
        var now = DateTime.UtcNow;
        // The launch gate is read with Volatile.Read, so a value written to it from another thread
        // is seen.
        if (_autoDiscoveryBusy || _modernLauncherUpdateBusy || _modernUpdateBusy || _vm3Busy || working || _vm3Session != null || _vm3AuditBusy || System.Threading.Volatile.Read(ref _vm3LaunchGate) != 0 || VmGameRouting.IsGameRunning("ETS2") || VmGameRouting.IsGameRunning("ATS")) return;
        // Leaves when neither check is due yet, before taking the busy flag.
        if (now < _nextLauncherCheckUtc && now < _nextPurchaseDiscoveryUtc) return;
        // Held across both awaits, so a tick that fires while these checks are still running
        // returns at the guard above.
        _autoDiscoveryBusy = true;
        try
        {
            if (now >= _nextLauncherCheckUtc)
            {
                // The next time is set before the await, so a failed check is not retried until
                // the 12 minutes pass.
                _nextLauncherCheckUtc = now.AddMinutes(12);
                await CheckModernLauncherUpdateAsync(false);
            }
            // Runs only with a bearer that SafeNativeToken accepts. Without one, the next time is
            // not advanced, so the purchase check stays due on every tick until a token appears.
            if (now >= _nextPurchaseDiscoveryUtc && (SafeNativeToken(_vm3SessionBearer) || SafeNativeToken(_vm3NativeBearer)))
            {
                _nextPurchaseDiscoveryUtc = now.AddMinutes(5);
                await SyncOwnedVm3Async();
            }
        }
        finally
        {
            _autoDiscoveryBusy = false;
        }
    }
    static Version CurrentLauncherVersion
    {
        get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0); }
    }
    void LauncherUpdateStatus(string message)
    {
        if (_modernLauncherUpdateStatus != null) _modernLauncherUpdateStatus.Text = message;
    }
    /// <summary>
    /// Checks for a newer launcher. The result is stored in _modernAvailableLauncherUpdate, where
    /// null means nothing newer. showResult adds dialogs: the background tick passes false, and the
    /// click path passes true.
    /// </summary>
    async Task CheckModernLauncherUpdateAsync(bool showResult)
    {
        if (_modernLauncherUpdateBusy) return;
        _modernLauncherUpdateBusy = true;
        if (_modernLauncherUpdateButton != null) _modernLauncherUpdateButton.IsEnabled = false;
        LauncherUpdateStatus("Conferindo atualização assinada...");
        try
        {
            _modernAvailableLauncherUpdate = await VmGuardLauncherUpdater.CheckAsync(CurrentLauncherVersion);
            if (_modernAvailableLauncherUpdate == null)
            {
                LauncherUpdateStatus("Nenhuma atualização nova · v" + CurrentLauncherVersion.ToString(3));
                if (_modernLauncherUpdateButton != null) _modernLauncherUpdateButton.Content = ModernText("VERIFICAR UPDATE", 11, true, "#FFFFFF");
                if (showResult) MessageBox.Show(this, "Nenhuma atualização mais recente foi publicada no canal estável.", "VM Guard", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                LauncherUpdateStatus("Nova versão: " + _modernAvailableLauncherUpdate.Version.ToString(3));
                if (_modernLauncherUpdateButton != null) _modernLauncherUpdateButton.Content = ModernText("INSTALAR V" + _modernAvailableLauncherUpdate.Version.ToString(3), 11, true, "#FFFFFF");
            }
        }
        catch (Exception error) when (error is HttpRequestException || error is IOException || error is UnauthorizedAccessException || error is System.Security.Cryptography.CryptographicException || error is InvalidDataException || error is ArgumentException || error is JsonException || error is FormatException || error is TaskCanceledException)
        {
            _modernAvailableLauncherUpdate = null;
            LauncherUpdateStatus("Servidor de atualização indisponível.");
            if (_modernLauncherUpdateButton != null) _modernLauncherUpdateButton.Content = ModernText("VERIFICAR UPDATE", 11, true, "#FFFFFF");
            if (showResult) MessageBox.Show(this, "Não foi possível validar o canal de atualizações. Nenhum arquivo foi executado.", "VM Guard", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _modernLauncherUpdateBusy = false;
            if (_modernLauncherUpdateButton != null) _modernLauncherUpdateButton.IsEnabled = true;
        }
    }
    /// <summary>
    /// The first click with no known update only runs a check with dialogs. A later click, once an
    /// update is stored, downloads it and installs it.
    /// </summary>
    async Task ModernLauncherUpdateClickAsync()
    {
        if (_modernLauncherUpdateBusy) return;
        if (_modernAvailableLauncherUpdate == null)
        {
            await CheckModernLauncherUpdateAsync(true);
            return;
        }
        // The local copy keeps the same update for the rest of the method, even if a later
        // background check replaces the field.
        var update = _modernAvailableLauncherUpdate;
        if (_vm3Session != null || _vm3Busy || working || VmGameRouting.IsGameRunning("ETS2") || VmGameRouting.IsGameRunning("ATS"))
        {
            MessageBox.Show(this, "Feche ETS2/ATS e encerre a sessão protegida antes de atualizar o launcher.", "VM Guard", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var answer = MessageBox.Show(this, "Atualizar o VM Guard para " + update.Version.ToString(3) + "?\n\nA atualização rápida foi autenticada pelo servidor Ixlalin Mods. A instalação manterá sua conta e seus mods.\n\n" + update.Notes, "Atualização do VM Guard", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;
        _modernLauncherUpdateBusy = true;
        if (_modernLauncherUpdateButton != null) _modernLauncherUpdateButton.IsEnabled = false;
        LauncherUpdateStatus("Baixando atualização rápida verificada...");
        // updateStage records how far the update got. It picks the error code and decides which
        // fallback the user is offered.
        string updateStage = "DOWNLOAD";
        string? verifiedSetup = null;
        try
        {
            var progress = new Progress<int>(value => LauncherUpdateStatus("Recebendo atualização: " + value + "%"));
            verifiedSetup = await VmGuardLauncherUpdater.DownloadWithNetworkRetriesAsync(update, progress);
            updateStage = "START_SETUP";
            LauncherUpdateStatus("Atualização rápida verificada. Aplicando arquivos...");
            // A null process is turned into an IOException so it reaches the catch with the
            // START_SETUP stage. On success the app shuts down and the started installer takes
            // over.
            if (Process.Start(VmGuardLauncherUpdateActivation.BuildInstallerLaunch(verifiedSetup)) == null) throw new IOException("VM_GUARD_SETUP_PROCESS_NOT_STARTED");
            Application.Current.Shutdown();
        }
        catch (Exception error) when (error is IOException || error is HttpRequestException || error is UnauthorizedAccessException || error is System.Security.Cryptography.CryptographicException || error is InvalidDataException || error is System.ComponentModel.Win32Exception || error is TaskCanceledException)
        {
            string safeCode = VmGuardLauncherUpdateActivation.SafeCode(error, updateStage);
            VmGuardLauncherUpdateActivation.LogFailure(updateStage, safeCode, update.Version, error);
            LauncherUpdateStatus("Atualização interrompida: " + safeCode);
            // True only when the download finished and the installer file still exists. The user
            // is then offered Explorer with the file selected; otherwise the browser opens
            // update.Url.
            bool verifiedInstallerReady = updateStage == "START_SETUP" && verifiedSetup != null && File.Exists(verifiedSetup);
            var fallback = MessageBox.Show(this, VmGuardLauncherUpdateActivation.UserMessage(updateStage, safeCode, update.FileName) + (verifiedInstallerReady ? "\n\nDeseja abrir a pasta do instalador já verificado?" : "\n\nDeseja baixar pelo navegador no site oficial?"), "VM Guard — atualização", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (fallback == MessageBoxResult.Yes)
            {
                try
                {
                    if (verifiedInstallerReady)
                        Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "/select,\"" + verifiedSetup + "\"", UseShellExecute = true });
                    else
                        Process.Start(new ProcessStartInfo { FileName = update.Url, UseShellExecute = true });
                }
                catch (System.ComponentModel.Win32Exception) { }
            }
        }
        finally
        {
            // Reached after every outcome except the shutdown path; it allows another attempt.
            _modernLauncherUpdateBusy = false;
            if (_modernLauncherUpdateButton != null) _modernLauncherUpdateButton.IsEnabled = true;
        }
    }
    static Brush ModernBrush(string hex)
    {
        // Parses a hex string such as "#F8F4FF" into a new solid brush on each call.
        return new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
    }
    /// <summary>
    /// Builds the standard styled TextBlock. Sizes are remapped: 10 or less becomes 12, 11 and 12
    /// become 13, 13 becomes 14, 15 becomes 16, and 14 or 16 and above stay as given. For example,
    /// size 11 renders at 13.
    /// </summary>
    static TextBlock ModernText(string content, int size = 13, bool bold = false, string color = "#F8F4FF", bool watchEnglish = true)
    {
        double resolved = size <= 10 ? 12 : size <= 12 ? 13 : size == 13 ? 14 : size == 15 ? 16 : size;
        var text = new TextBlock
        {
            Text = VmEnglishCopy.Translate(content),
            FontSize = resolved,
            FontFamily = resolved >= 22 ? ModernDisplayFont : ModernTextFont,
            FontWeight = bold ? resolved >= 20 ? FontWeights.Bold : FontWeights.SemiBold : FontWeights.Medium,
            Foreground = ModernBrush(color),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true
        };
        System.Windows.Media.TextOptions.SetTextFormattingMode(text, System.Windows.Media.TextFormattingMode.Display);
        System.Windows.Media.TextOptions.SetTextRenderingMode(text, System.Windows.Media.TextRenderingMode.ClearType);
        System.Windows.Media.TextOptions.SetTextHintingMode(text, System.Windows.Media.TextHintingMode.Fixed);
        // Content is translated once here. The watcher then translates any Portuguese text
        // assigned later.
        return watchEnglish ? WatchEnglishText(text) : text;
    }
    static Brush ModernTextGradient(string first, string last)
    {
        // Angle 0 runs the gradient horizontally, from the first colour on the left to the last on
        // the right.
        return new System.Windows.Media.LinearGradientBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(first), (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(last), 0);
    }
    static TextBlock ModernAccentText(string content, int size, string first = "#E8B5FF", string last = "#8DEFE9")
    {
        // Built bold, then the solid foreground is replaced by the gradient.
        var text = ModernText(content, size, true);
        text.Foreground = ModernTextGradient(first, last);
        return text;
    }
    static TextBlock ModernSplitTitle(string before, string accent, int size, string first = "#FDB3F9", string last = "#8CF6EB")
    {
        // Built with the watcher turned off, because a watcher rewriting Text would replace the
        // two runs. Each part is translated separately instead.
        var title = ModernText("", size, true, "#F8F4FF", false);
        title.Inlines.Clear();
        title.Inlines.Add(new System.Windows.Documents.Run(VmEnglishCopy.Translate(before)) { Foreground = ModernBrush("#F9F4FF") });
        title.Inlines.Add(new System.Windows.Documents.Run(VmEnglishCopy.Translate(accent)) { Foreground = ModernTextGradient(first, last), FontWeight = FontWeights.Bold });
        return title;
    }
    static string ModernProductAccent(string sku)
    {
        // Maps a sku to its accent colour. Sku is a constant checked first, and any unknown sku
        // gets the default colour.
        return sku switch
        {
            Sku => "#FFC1E6",
            "vm_loading_carga_combo" => "#D8C3FF",
            "vm_loading" => "#8AF6E8",
            "vm_collision" => "#D8BAFF",
            "vm_sider" => "#5DD6FF",
            "vm_cacamba" => "#FFBD68",
            "vm_sider_dinamico" => "#7AD4FE",
            "vm_rodocacamba_dinamica" => "#FFB06D",
            "vm_imersao_total_combo" => "#F0B8FF",
            _ => "#DDBFFF"
        };
    }
    static void ModernColorizePageTitle(TextBlock title, string page)
    {
        // For the known page keys, a fixed muted prefix and accent word are used. Any other page
        // gets an empty prefix and keeps its current text as the accent, so it is only recoloured.
        string muted = page == "home" ? "Bem-vindo ao " : page == "shop" ? "VICE CITY • " : page == "account" ? "Minha " : page == "mods" ? "Meus " : page == "games" ? "Meus " : "";
        string accent = page == "home" ? "VM Guard" : page == "shop" ? "BLACK FRIDAY" : page == "account" ? "conta" : page == "mods" ? "mods" : page == "games" ? "jogos" : title.Text;
        // title.Text must be read into accent before this clear, which would otherwise empty it.
        title.Inlines.Clear();
        title.Inlines.Add(new System.Windows.Documents.Run(VmEnglishCopy.Translate(muted)) { Foreground = ModernBrush("#F9F3FF") });
        title.Inlines.Add(new System.Windows.Documents.Run(VmEnglishCopy.Translate(accent)) { Foreground = ModernTextGradient("#FF4CC7", "#FFE36D"), FontWeight = FontWeights.Bold });
    }
}
