/*
 * Builds the launcher's account, games, mods, shop and update widgets in code and inserts them
 * into the page bodies declared in MainWindow.xaml, keeping references in fields that the other
 * parts of the window update. BuildModernUi wires each button to its async action, registers the
 * pages for ModernSelect and starts the timer whose ticks call RefreshModernStatus.
 * RefreshModernStatus enables or disables the play, update and package buttons from the shared
 * busy flags, the launch gate, the session and the tokens. RefreshModernLibrary and
 * UpdateModernAccountView rebuild the mods list and the account panel from _vm3Owned. All three
 * return early or skip null widgets, so they can run before the widgets are built.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BriteRen;

namespace VMGuardLauncher;

/// <summary>
/// The widgets that the window's code drives, built into the pages of MainWindow.xaml.
/// </summary>
public partial class MainWindow
{
    private void BuildModernUi()
    {
        StartVmEnglishUi();
        foreach (var nav in new[] { NavConta, NavJogos, NavProdutos, NavLoja, NavSeguranca, NavAtualizacoes }) WatchEnglishButton(nav);
        // Only these four keys are registered, so ModernSelect ignores any other page key.
        foreach (var (key, page, nav) in new[] { ("account", (FrameworkElement)PageConta, NavConta), ("games", PageJogos, NavJogos), ("mods", PageProdutos, NavProdutos), ("shop", PageLoja, NavLoja) })
        {
            _modernPages[key] = page;
            _modernNav[key] = nav;
        }
        // The store is only loaded when its nav button is clicked.
        NavLoja.Click += async (_, _) => await EnsureStoreAsync();

        // Account: the sign-in form, or the connected account with its products and device row.
        var email = new TextBox { Height = 34, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 4, 0, 8) };
        var password = new PasswordBox { Height = 34, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 4, 0, 8) };
        _nativeRememberChoice = new CheckBox { Content = VmEnglishCopy.Translate("Manter conectado neste Windows"), IsChecked = true, Foreground = ModernLight, Margin = new Thickness(0, 4, 0, 8) };
        _nativeLoginButton = ModernButton("ENTRAR E CARREGAR MODS", "#F330AD", "#FFFFFF", 42);
        // The password is copied and the box cleared before the awaited login, so the box does not
        // keep the secret while the request runs.
        _nativeLoginButton.Click += async (_, _) =>
        {
            string secret = password.Password;
            password.Clear();
            await NativeLoginAsync(email.Text, secret);
        };
        _modernLoginForm = new StackPanel();
        foreach (var child in new UIElement[] { ModernText("E-MAIL OU USUÁRIO", 11, true), email, ModernText("Senha da conta Ixlalin Mods", 11, true), password, _nativeRememberChoice, _nativeLoginButton })
            _modernLoginForm.Children.Add(child);

        _modernAccountIdentity = ModernText("", 16, true);
        _modernAccountCount = ModernText("", 12, false, "#D8B0D5");
        _modernAccountProducts = new StackPanel();
        _nativeLogoutButton = ModernButton("SAIR DA CONTA", "#270C36", "#FFFFFF", 38);
        _nativeLogoutButton.HorizontalAlignment = HorizontalAlignment.Left;
        _nativeLogoutButton.Click += async (_, _) => await NativeLogoutAsync();
        // One password box serves both the enrol and the transfer buttons.
        var stepUp = new PasswordBox { Height = 34, Width = 280, HorizontalAlignment = HorizontalAlignment.Left, ToolTip = VmEnglishCopy.Translate("Senha para confirmar cadastro seguro do dispositivo V2") };
        var enroll = ModernButton("CADASTRAR DISPOSITIVO V2", "#397CAC", "#FFFFFF", 38);
        enroll.Click += async (_, _) => await NativeEnrollDeviceV2Async(stepUp);
        var transfer = ModernButton("TRANSFERIR LICENCA PARA ESTE PC", "#270C36", "#FFFFFF", 38);
        transfer.Click += async (_, _) =>
        {
            string question = VmEnglishCopy.Translate("Transferir sua licenca para este PC desativa o dispositivo anterior. ") +
                VmEnglishCopy.Translate("Confirme somente se esta mudando de Windows ou computador. ") +
                VmEnglishCopy.Translate("Voce precisara informar novamente a senha da sua conta.");
            // A transfer runs only after an explicit Yes; No clears the typed password.
            if (MessageBox.Show(this, question, VmEnglishCopy.Translate("Ixlalin Mods - Transferencia de dispositivo"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                await NativeEnrollDeviceV2Async(stepUp, true);
            else stepUp.Clear();
        };
        var device = new StackPanel();
        foreach (var child in new UIElement[] { ModernText("PROTECAO DESTE COMPUTADOR (V2)", 12, true), ModernText("Confirme sua senha para vincular uma chave segura do Windows. A senha nao sera salva.", 11, false, "#D8B0D5"), stepUp, Row(enroll, transfer) })
            device.Children.Add(child);
        _modernConnectedPanel = new StackPanel();
        foreach (var child in new UIElement[] { ModernAccentText("✔  CONTA CONECTADA", 12), _modernAccountIdentity, _modernAccountCount, _modernAccountProducts, _nativeLogoutButton, ModernPanel(device, "#190B28", "#3B255C", 12, new Thickness(14)) })
            _modernConnectedPanel.Children.Add(child);
        _nativeLoginStatus = ModernText("Entre com a conta usada na loja Ixlalin Mods.", 12, false, "#D8B0D5");
        _modernAccountStatus = ModernText("Entre na sua conta para ver seus mods.", 12, false, "#D8B0D5");
        var account = new StackPanel();
        foreach (var child in new UIElement[] { PageTitle("account"), _modernLoginForm, _modernConnectedPanel, _nativeLoginStatus, _modernAccountStatus })
            account.Children.Add(child);
        // Inserting at index 0 puts the account panel above whatever the XAML already holds in
        // that body.
        ContaBody.Children.Insert(0, ModernPanel(account, "#190B28", "#3B255C", 14, new Thickness(20)));

        // Games: where each game and its folders are, and its JOGAR button.
        _modernGamesStatus = ModernText("Escolha um mod abaixo para instalar ou jogar.", 12, false, "#D8B0D5");
        JogosBody.Children.Insert(0, PageTitle("games"));
        JogosBody.Children.Add(_modernGamesStatus);
        // A foreach variable is fresh in each pass, so each button's handler keeps its own game:
        // the first row's buttons act on ETS2 and the second row's on ATS.
        foreach (var game in new[] { "ETS2", "ATS" })
        {
            var play = ModernButton("JOGAR", "#F330AD", "#FFFFFF", 42);
            play.Click += async (_, _) => await PlayAsync(game);
            // Registered by game so RefreshModernStatus can relabel and enable each play button.
            _modernGameLaunchButtons[game] = play;
            var exe = ModernButton("GAME EXECUTABLE", "#270C36", "#FFFFFF", 34);
            exe.Click += (_, _) => ChooseSteamGameForCustomer(game);
            var plugins = ModernButton("PLUGINS FOLDER", "#270C36", "#FFFFFF", 34);
            plugins.Click += (_, _) => ChoosePluginsFolderForCustomer(game);
            var mod = ModernButton("MOD FOLDER", "#270C36", "#FFFFFF", 34);
            mod.Click += (_, _) => ChooseModFolderForCustomer(game);
            _manualPathLabels[game] = ModernText("", 11, false, "#D8B0D5", false);
            var panel = new StackPanel();
            foreach (var child in new UIElement[] { ModernText(VmInstallPathPreferences.GameTitle(game), 15, true), _manualPathLabels[game], Row(play, exe, plugins, mod) })
                panel.Children.Add(child);
            JogosBody.Children.Add(ModernPanel(panel, "#190B28", "#3B255C", 12, new Thickness(14)));
            // Fills the path label at once instead of waiting for a later refresh.
            RefreshManualPathLabel(game);
        }

        // My mods: library, bulk update, read-only verification, download panel, multiplayer pack.
        _modernOwnedStatus = ModernText("Entre na sua conta para ver seus mods.", 12, false, "#D8B0D5");
        _modernUpdateButton = ModernButton("ATUALIZAR MEUS MODS", "#F330AD", "#FFFFFF", 40);
        _modernUpdateButton.Click += async (_, _) => await UpdateInstalledProtectedModsAsync();
        _modernVerifyButton = ModernButton("VERIFY MY MODS", "#270C36", "#FFFFFF", 40);
        _modernVerifyButton.Click += async (_, _) => await VerifyProtectedModsAsync();
        _modernVerifyReport = ModernText("", 11, false, "#D8B0D5");
        _modernDownloadTitle = ModernText("", 14, true);
        _modernDownloadProgressBar = new ProgressBar { Height = 8, Maximum = 100, Margin = new Thickness(0, 6, 0, 6) };
        _modernDownloadPercentage = ModernText("", 12, true);
        _modernDownloadSpeed = ModernText("", 11, false, "#D8B0D5");
        _modernDownloadDetail = ModernText("", 11, false, "#D8B0D5");
        var download = new StackPanel();
        foreach (var child in new UIElement[] { _modernDownloadTitle, _modernDownloadProgressBar, Row(_modernDownloadPercentage, _modernDownloadSpeed), _modernDownloadDetail })
            download.Children.Add(child);
        _modernDownloadPanel = ModernPanel(download, "#190B28", "#F330AD", 12, new Thickness(14));
        // Hidden until an install shows it.
        _modernDownloadPanel.Visibility = Visibility.Collapsed;
        _modernOwnedCards = new StackPanel();
        ProdutosBody.Children.Insert(0, PageTitle("mods"));
        foreach (var child in new UIElement[] { _modernOwnedStatus, Row(_modernUpdateButton, _modernVerifyButton), _modernDownloadPanel, _modernOwnedCards, _modernVerifyReport, CreateModernMultiplayerPackPanel() })
            ProdutosBody.Children.Add(child);

        // Shop: the promotion countdown, the filters and the price refresh.
        _blackFridayCountdown = ModernText("Checking official store...", 16, true, "#FFE36D", false);
        _viceCityEndLabel = ModernText("", 11, false, "#D8B0D5", false);
        var filters = new List<UIElement>();
        foreach (var (label, filter) in new[] { ("TODOS", "all"), ("MODS", "mod"), ("COMBOS", "combo") })
        {
            var button = ModernButton(label, "#270C36", "#FFFFFF", 34);
            button.Click += (_, _) => ApplyShopFilter(filter);
            // Kept by filter key so the shop filter code can reach each button.
            _modernFilterButtons[filter] = button;
            filters.Add(button);
        }
        var prices = ModernButton("ATUALIZAR PREÇOS", "#270C36", "#FFFFFF", 34);
        prices.Click += async (_, _) => await RefreshShopPricesAsync();
        filters.Add(prices);
        // Inserting the reversed list at index 0 one by one restores the written order: the filter
        // row, the end label, the countdown and then the title, all above the existing shop
        // content.
        foreach (var child in new UIElement[] { Row(filters.ToArray()), _viceCityEndLabel, _blackFridayCountdown, PageTitle("shop") }.Reverse())
            LojaBody.Children.Insert(0, child);

        // Launcher updates.
        _modernLauncherUpdateButton = ModernButton("VERIFICAR UPDATE", "#270C36", "#FFFFFF", 40);
        _modernLauncherUpdateButton.HorizontalAlignment = HorizontalAlignment.Left;
        _modernLauncherUpdateButton.Click += async (_, _) => await ModernLauncherUpdateClickAsync();
        _modernLauncherUpdateStatus = ModernText("", 12, false, "#D8B0D5");
        // ToString(3) shows three parts of the version, for example 1.4.2.
        AtualizacoesBody.Children.Insert(0, ModernSplitTitle("VM Guard ", "v" + CurrentLauncherVersion.ToString(3), 22));
        AtualizacoesBody.Children.Add(_modernLauncherUpdateButton);
        AtualizacoesBody.Children.Add(_modernLauncherUpdateStatus);

        foreach (var text in new[] { TopStatus, SideLicenseStatus, ActivationStatus, ShopStatus, ShopOwned, Vm3Status, FooterStatus, EtsPath, AtsPath, EtsInstallState, AtsInstallState })
            WatchEnglishText(text);
        // Each tick refreshes the button states before running auto-discovery, so the buttons
        // update even while discovery is awaited.
        _modernTimer.Tick += async (_, _) =>
        {
            RefreshModernStatus();
            await AutoDiscoveryTickAsync();
        };
        _modernTimer.Start();
        // The library, account view and status are filled once now, so the pages are correct
        // before the first tick.
        RefreshModernLibrary();
        UpdateModernAccountView();
        RefreshModernStatus();
    }

    /// <summary>
    /// The title starts empty and ModernColorizePageTitle fills it for the given page key.
    /// </summary>
    private static TextBlock PageTitle(string page)
    {
        var title = ModernText("", 24, true, "#F8F4FF", false);
        ModernColorizePageTitle(title, page);
        return title;
    }

    private static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children) row.Children.Add(child);
        return row;
    }

    /// <summary>
    /// Every button is built here with the same padding, margins and hand cursor; only its text,
    /// colours and height vary.
    /// </summary>
    private static Button ModernButton(string text, string background, string foreground, double height) => new()
    {
        Content = ModernText(text, 12, true, foreground),
        Background = ModernBrush(background),
        Foreground = ModernBrush(foreground),
        BorderThickness = new Thickness(0),
        Height = height,
        Padding = new Thickness(16, 0, 16, 0),
        Margin = new Thickness(0, 4, 8, 4),
        Cursor = Cursors.Hand
    };

    private static Border ModernPanel(UIElement child, string background, string border, double radius, Thickness padding) => new()
    {
        Child = child,
        Background = ModernBrush(background),
        BorderBrush = ModernBrush(border),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(radius),
        Padding = padding,
        Margin = new Thickness(0, 0, 0, 14)
    };

    /// <summary>
    /// Shows the page of a key (account, games, mods, shop); refresh also brings its state up to
    /// date.
    /// </summary>
    private void ModernSelect(string page, bool refresh)
    {
        // An unknown page key changes nothing.
        if (!_modernPages.TryGetValue(page, out var view)) return;
        _modernPage = page;
        ShowTab(view, _modernNav[page]);
        if (refresh)
        {
            UpdateModernAccountView();
            RefreshModernStatus();
        }
    }

    /// <summary>
    /// Runs every 3 seconds: the play buttons, the bulk update button, the per-package actions and
    /// the sign-in buttons follow the busy, session and running-game state.
    /// </summary>
    private void RefreshModernStatus()
    {
        // Idle means no busy flag, no session and no launch in progress; the gate is read with
        // Volatile.Read because PlayAsync changes it with Interlocked calls.
        bool idle = !_vm3Busy && !working && !_modernUpdateBusy && !_vm3AuditBusy && _vm3Session == null && Volatile.Read(ref _vm3LaunchGate) == 0;
        foreach (var (game, button) in _modernGameLaunchButtons)
        {
            bool running = VmGameRouting.IsGameRunning(game);
            string label = running ? "EM EXECUÇÃO" : "JOGAR";
            // The label is cached in Tag, so the content is rebuilt only when the running state
            // flips, such as from JOGAR to EM EXECUÇÃO.
            if (!Equals(button.Tag, label))
            {
                button.Tag = label;
                button.Content = ModernText(label, 12, true, "#FFFFFF");
            }
            // A play button needs the window idle, its game not running and a usable session
            // token.
            button.IsEnabled = idle && !running && SafeNativeToken(_vm3SessionBearer);
        }
        if (_modernUpdateButton != null) _modernUpdateButton.IsEnabled = idle && SafeNativeToken(_vm3SessionBearer);
        RefreshModernPackageActions();
        // Reapplies the current login status text so the sign-in controls follow the same state.
        if (_nativeLoginStatus != null) SetNativeLoginState(_nativeLoginStatus.Text);
    }

    /// <summary>
    /// One row per owned package: its title and game, its health line and its install button.
    /// </summary>
    private void RefreshModernLibrary()
    {
        if (_modernOwnedCards is null) return;
        // A full rebuild: the button and health maps are cleared too, so packages no longer owned
        // leave no stale entries.
        _modernOwnedCards.Children.Clear();
        _modernPrepareButtons.Clear();
        _modernPackageHealth.Clear();
        // Sorted by game and then product, so ATS rows come before ETS2 rows.
        foreach (var package in _vm3Owned.OrderBy(p => p.Game).ThenBy(p => p.ProductId))
        {
            bool supported = ModernVariantSupported(package.ProductId, package.Game);
            // An unsupported product shows em homologação; a supported one shows INSTALADO only
            // when an install receipt is recorded for its game and product.
            var health = ModernText(!supported ? "em homologação"
                : Vm3ActualInstallReceipt.HasRecordedInstallation(package.Game, package.ProductId) ? "INSTALADO" : "Não instalado", 11, false, "#D8B0D5");
            _modernPackageHealth[package] = health;
            var panel = new StackPanel();
            panel.Children.Add(ModernText(ModernGroupTitle(package.ProductId, package.Name) + "  •  " + package.Game + "  •  v" + package.Version, 14, true, ModernProductAccent(package.ProductId)));
            panel.Children.Add(health);
            // Only supported products get an install button, so only they enter
            // _modernPrepareButtons.
            if (supported)
            {
                var prepare = ModernButton("INSTALAR", "#F330AD", "#FFFFFF", 36);
                prepare.HorizontalAlignment = HorizontalAlignment.Left;
                prepare.Click += async (_, _) => await InstallProtectedPackageAsync(package);
                _modernPrepareButtons[package] = prepare;
                panel.Children.Add(prepare);
            }
            _modernOwnedCards.Children.Add(ModernPanel(panel, "#190B28", "#3B255C", 12, new Thickness(14)));
        }
        // Signed out takes precedence over the count, so a stale owned list is not reported while
        // signed out.
        if (_modernOwnedStatus != null)
            _modernOwnedStatus.Text = !SafeNativeToken(_vm3SessionBearer) ? "Entre na sua conta para ver seus mods."
                : _vm3Owned.Count == 0 ? "Nenhum mod disponível" : _vm3Owned.Count + " mod(s) disponível(is)";
        RefreshModernPackageActions();
    }

    /// <summary>
    /// The sign-in form while signed out; the account, its products and the device row once in.
    /// </summary>
    private void UpdateModernAccountView()
    {
        if (_modernLoginForm is null || _modernConnectedPanel is null) return;
        // Sign-in is decided by the native token, while the store confirmation below depends on
        // the separate session token.
        bool signedIn = SafeNativeToken(_vm3NativeBearer);
        _modernLoginForm.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        _modernConnectedPanel.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        _modernAccountIdentity.Text = _nativeLoginAccount ?? "";
        _modernAccountStatus.Text = !signedIn ? "Entre na sua conta para ver seus mods."
            : SafeNativeToken(_vm3SessionBearer) ? "Conectado à loja oficial. Seus mods foram validados pela VPS."
            : "A loja ainda não confirmou a sessão VMOD3. Tente sincronizar novamente.";
        _modernAccountCount.Text = _vm3Owned.Count + " mod(s) disponível(is) nesta conta";
        // The key joins the artifact ids in list order, so the product rows are rebuilt only when
        // the owned list or its order changes; two ids a and b give the key a|b.
        string key = string.Join("|", _vm3Owned.Select(p => p.ArtifactId));
        if (key != _modernAccountProductsKey)
        {
            _modernAccountProductsKey = key;
            _modernAccountProducts.Children.Clear();
            foreach (var package in _vm3Owned)
                _modernAccountProducts.Children.Add(ModernText(ModernGroupTitle(package.ProductId, package.Name) + "  •  " + package.Game, 12, false, ModernProductAccent(package.ProductId)));
        }
        // Reapplies the current login status text, or an empty one when that widget does not
        // exist.
        SetNativeLoginState(_nativeLoginStatus?.Text ?? "");
    }
}
