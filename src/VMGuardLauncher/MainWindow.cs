/*
 * Drives the launcher's main window. It fills the store with a fixed promotional catalog, decides
 * combo ownership from a set of rights, and renders the promotion countdown. It keeps a license
 * key in a protected local file and revalidates it when the window loads and every ten minutes.
 * The constructor creates the storage folder, wires the timers and init routines, then runs a
 * startup recovery over each game's mod folder. The shared flags `authorized` and `working` gate
 * both the periodic revalidation and the buttons that RefreshGames enables every five seconds, and
 * `_licenseGate` keeps two revalidations from running at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BriteRen.Vmod3;

namespace VMGuardLauncher
{
    public partial class MainWindow : Window
    {
        private const bool BlackFridayInternational = true;
        private const string BlackFridayCatalogUrl = "https://www.ixlalinmods.example/api/store/bf2026/catalog";
        private readonly DispatcherTimer _blackFridayCatalogTimer = new() { Interval = TimeSpan.FromSeconds(60) };
        private readonly DispatcherTimer _viceCityCountdownTimer = new() { Interval = TimeSpan.FromSeconds(1) };
        private TextBlock _viceCityEndLabel;
        private TextBlock _blackFridayCountdown;
        /// <summary>
        /// Null means the end instant is unknown, so UpdateBlackFridayCountdown falls back to phase
        /// text even while the phase is "active".
        /// </summary>
        private DateTimeOffset? _blackFridayPromotionEnd;
        /// <summary>
        /// UpdateBlackFridayCountdown recognises "active", "before" and "ended". Any other value,
        /// including this initial "unknown", shows a "checking" message.
        /// </summary>
        private string _blackFridayPhase = "unknown";

        /// <summary>
        /// Holds a single permit, so a startup revalidation and a periodic one can never overlap.
        /// The permit is released in a finally block.
        /// </summary>
        private readonly SemaphoreSlim _licenseGate = new(1, 1);
        /// <summary>
        /// Drives the periodic revalidation. Its handler only acts while the license is authorized
        /// and no operation is working.
        /// </summary>
        private readonly DispatcherTimer _licenseTimer = new() { Interval = TimeSpan.FromMinutes(10) };
        /// <summary>
        /// Makes InitLicenseContinuity run once; a second run would attach duplicate Loaded and
        /// Tick handlers and revalidate twice per event.
        /// </summary>
        private bool _licenseInitialized;

        /// <summary>
        /// Used both as the shop SKU of the vehicle-carrier product and as a required right inside
        /// both combos in BlackFridayIsOwned.
        /// </summary>
        private const string Sku = "vm_loading_cegonha";
        private const string Endpoint = "https://ixlalinmods.example/api/vm-cegonha/v1/activate";
        private const string ModHash = "F48D16B21F879B588F6F8DFD79BBF0A90DF067EA07B9BB8CCA754BDE5A1679F4";
        private const string DllHash = "0FE757B05347C0B8087BACEB4B132A74FB51DA47DC91D42768CAC428D227C904";
        /// <summary>
        /// Polls every five seconds, which is how RefreshGames picks up game folders and running
        /// processes.
        /// </summary>
        private readonly DispatcherTimer gameTimer = new() { Interval = TimeSpan.FromSeconds(5) };
        /// <summary>
        /// Only revalidation sets `authorized` here. A true `working` disables the open buttons and
        /// makes the timer skip periodic rechecks.
        /// </summary>
        private bool authorized, working;
        /// <summary>
        /// `maskedLicense` stays empty until a successful revalidation stores Mask's output.
        /// </summary>
        private string etsRoot, atsRoot, maskedLicense = "";

        /// <summary>
        /// ObservableCollection raises change notifications, so refilling it in
        /// InitBlackFridayOffers updates anything bound to it.
        /// </summary>
        private readonly ObservableCollection<ShopItem> _shopItems = new();
        private string _shopFilter = "all";
        private bool _refreshingCatalog;
        private bool _nativeShopInitialized;
        private readonly DispatcherTimer _shopTimer = new() { Interval = TimeSpan.FromSeconds(6) };
        private bool _shopReady;
        private bool _shopLoading;
        private bool _syncingShop;
        private bool _checkoutRunning;
        private string _checkoutLink;
        private readonly SemaphoreSlim _storeRequests = new(1, 1);
        private const string StoreHome = "https://www.ixlalinmods.example/cliente";

        private const string VmLoadingProduct = "vm_loading_ets2";
        private const string VmLoadingRelease = "vm-loading-v14-15-56slots-qa";
        private const string VmLoadingChannel = "commercial_v14_15";
        private const string VmLoadingClientVersion = "VMGuard-LoadingV14.15-1.0";
        private const string VmLoadingEndpoint = "https://ixlalinmods.example/api/vmguard/v4/activate";

        private readonly Vm3ProtectedDelivery _vm3Delivery = new();
        /// <summary>
        /// Produtos_Click triggers an ownership sync only while this list is empty.
        /// </summary>
        private readonly List<Vm3OwnedPackage> _vm3Owned = [];
        private WorkerProtectedSessionController _vm3Session;
        private string _vm3SessionBearer;
        private string _vm3ObservedLoginToken;
        private bool _vm3LoginPollBusy;
        private bool _vm3Busy;
        private int _vm3LaunchGate;

        private Border _modernDownloadPanel;
        private ProgressBar _modernDownloadProgressBar;
        private TextBlock _modernDownloadTitle;
        private TextBlock _modernDownloadDetail;
        private TextBlock _modernDownloadSpeed;
        private TextBlock _modernDownloadPercentage;
        private string _modernDownloadingArtifact;
        private bool _modernDownloadActive;
        private readonly Dictionary<string, TextBlock> _manualPathLabels = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both deadlines are relative to when the window object is created: 12 and 5 minutes
        /// later.
        /// </summary>
        private DateTime _nextLauncherCheckUtc = DateTime.UtcNow.AddMinutes(12);
        private DateTime _nextPurchaseDiscoveryUtc = DateTime.UtcNow.AddMinutes(5);
        private bool _autoDiscoveryBusy;
        private Button _modernLauncherUpdateButton;
        private TextBlock _modernLauncherUpdateStatus;
        private VmGuardLauncherUpdater.UpdateInfo _modernAvailableLauncherUpdate;
        private bool _modernLauncherUpdateBusy;
        private readonly Dictionary<string, Button> _modernNav = new();
        private readonly Dictionary<string, FrameworkElement> _modernPages = new();
        private readonly Dictionary<ShopItem, FrameworkElement> _modernShopCards = new();
        private TextBlock _modernHeading;
        private TextBlock _modernSubheading;
        private TextBlock _modernFooter;
        private TextBlock _modernAccountStatus;
        private TextBlock _modernOwnedStatus;
        private TextBlock _modernGamesStatus;
        private Button _modernInstallEtsButton;
        private Button _modernInstallAtsButton;
        private ComboBox _modernProductChoice;
        private StackPanel _modernOwnedCards;
        private TextBlock _modernProtectedStatus;
        private StackPanel _modernLoginForm;
        private StackPanel _modernConnectedPanel;
        private StackPanel _modernAccountProducts;
        private TextBlock _modernAccountIdentity;
        private TextBlock _modernAccountCount;
        private string _modernAccountProductsKey = "";
        private readonly Dictionary<Vm3OwnedPackage, Button> _modernPackageButtons = new();
        private readonly Dictionary<string, Button> _modernGameLaunchButtons = new(StringComparer.OrdinalIgnoreCase);
        private string _modernPage = "shop";
        private string _modernFilter = "all";
        private ScrollViewer _modernShopScroll;
        private readonly Dictionary<string, Button> _modernFilterButtons = new();
        private readonly DispatcherTimer _modernTimer = new() { Interval = TimeSpan.FromSeconds(3) };
        private string _modernRuntimeMountStatus;
        private bool _modernMpDownloadActive;
        private TextBlock _modernMpDownloadStatus;
        private const bool ModernMpEnglish = true;
        private const long ModernMpSize = 731_369_792L;
        private const string ModernMpDigest = "C0325CCE247407ED0BF66F06A474C31AC20585CDB56FF9E78796E587A84E069D";
        private bool _modernUpdateBusy;
        private Button _modernUpdateButton;
        private string _modernUpdateSummary;
        /// <summary>
        /// Cookies are off and redirects are not followed, so a 3xx response reaches the caller
        /// unchanged; each request times out after 18 seconds.
        /// </summary>
        private readonly HttpClient _nativeAuthClient = new(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(18) };
        private string _vm3NativeBearer;
        private string _nativeLoginAccount;
        private bool _vm3NativeLoginMode;
        private bool _vm3NativeAuthenticating;
        private TextBlock _nativeLoginStatus;
        private Button _nativeLoginButton;
        private Button _nativeLogoutButton;
        private CheckBox _nativeRememberChoice;
        private bool _nativeRememberRestoreBusy;
        private readonly DispatcherTimer _nativeVerificationTimer = new() { Interval = TimeSpan.FromMinutes(10) };
        private readonly CancellationTokenSource _physicalPrecacheLifetime = new();
        private CancellationTokenSource _physicalPrecacheCancellation;
        private bool _vm3SignedV2CatalogMode;
        private readonly Dictionary<Vm3OwnedPackage, Button> _modernPrepareButtons = new();
        private readonly Dictionary<Vm3OwnedPackage, TextBlock> _modernPackageHealth = new();
        private Button _modernVerifyButton;
        private TextBlock _modernVerifyReport;
        private bool _vm3AuditBusy;
        private bool _vm3DeviceEnrollmentInProgress;

        /// <summary>
        /// Clears first, so repeated calls replace the list instead of appending duplicates. The
        /// eight items are added in the order they should be listed.
        /// </summary>
        private void InitBlackFridayOffers()
        {
            _shopItems.Clear();
            foreach (var product in new[] {
                new ShopItem { Sku = "vm_sider_dinamico", Name = "Sider Dinâmico 1.5.6", Category = "mod", Description = "Reboque sider com cargas e animação dinâmica.", Badge = "BLACK FRIDAY", Compatibility = "ETS2", ImageUri = Pack("vm_sider_156_banner.jpg") },
                new ShopItem { Sku = "vm_rodocacamba_dinamica", Name = "Rodocaçamba Dinâmica", Category = "mod", Description = "Rodocaçamba com sistema dinâmico protegido.", Badge = "BLACK FRIDAY", Compatibility = "ETS2", ImageUri = Pack("vm_rodocacamba_banner.jpg") },
                new ShopItem { Sku = "vm_loading", Name = "VM Baú Dinâmico", Category = "mod", Description = "Carregamento e descarregamento dinâmico de cargas.", Badge = "BLACK FRIDAY", Compatibility = "ETS2 / ATS", ImageUri = Pack("vm_bau_premium.jpg") },
                new ShopItem { Sku = Sku, Name = "Cegonha Dinâmica", Category = "mod", Description = "Transporte de veículos com animação dinâmica.", Badge = "BLACK FRIDAY", Compatibility = "ETS2 / ATS", ImageUri = Pack("card_cegonha_banner.jpg") },
                new ShopItem { Sku = "vm_collision", Name = "VM Collision", Category = "mod", Description = "Sistema de colisões e deformações progressivas.", Badge = "BLACK FRIDAY", Compatibility = "ETS2 / ATS", ImageUri = Pack("card_collision.jpg") },
                new ShopItem { Sku = "vm_constellation_dinamico", Name = "Constellation Dinâmico", Category = "mod", Description = "Novo projeto Ixlalin Mods, sujeito à disponibilidade.", Badge = "PRÓXIMO LANÇAMENTO", Compatibility = "ETS2", ImageUri = Pack("card_collision.jpg") },
                new ShopItem { Sku = "vm_bf_loading_4", Name = "Combo Loading — 4 Mods", Category = "combo", Description = "Baú + Cegonha + Sider + Rodocaçamba.", Badge = "COMBO BLACK FRIDAY", Compatibility = "ETS2 / ATS", ImageUri = Pack("vm_bau_premium.jpg") },
                new ShopItem { Sku = "vm_bf_total_6", Name = "Combo Total — 6 Mods", Category = "combo", Description = "Todos os seis produtos do combo promocional, conforme liberação.", Badge = "COMBO BLACK FRIDAY", Compatibility = "ETS2 / ATS", ImageUri = Pack("vm_collision_premium.jpg") }
            }) _shopItems.Add(product);
        }

        /// <summary>
        /// Maps a SKU to the rights it needs. Sider and rodocaçamba map to differently named
        /// rights, combos need every component, and any other SKU needs only itself. Example:
        /// "vm_bf_loading_4" with rights {vm_loading, Sku, vm_sider} lacks vm_cacamba, so the
        /// result is false.
        /// </summary>
        private static bool BlackFridayIsOwned(string sku, System.Collections.Generic.ISet<string> rights)
        {
            var required = sku switch
            {
                "vm_sider_dinamico" => new[] { "vm_sider" },
                "vm_rodocacamba_dinamica" => new[] { "vm_cacamba" },
                "vm_bf_loading_4" => new[] { "vm_loading", Sku, "vm_sider", "vm_cacamba" },
                "vm_bf_total_6" => new[] { "vm_collision", "vm_loading", Sku, "vm_sider", "vm_cacamba", "vm_constellation_dinamico" },
                _ => new[] { sku }
            };
            // Each right is checked with the set's own Contains, so case sensitivity follows that
            // set's comparer.
            return required.All(rights.Contains);
        }

        /// <summary>
        /// Uses decimal division so cents are kept exactly, and the en-US culture fixes the
        /// separators. Example: 123456 becomes 1234.56m and prints as "US$ 1,234.56".
        /// </summary>
        private static string BlackFridayMoney(int cents) => "US$ " + (cents / 100m).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("en-US"));

        /// <summary>
        /// Shows a live countdown only when the phase is "active", an end is known and time
        /// remains. In every other case it writes phase-based text to both labels.
        /// </summary>
        private void UpdateBlackFridayCountdown()
        {
            // Nothing is written until the countdown label has been created.
            if (_blackFridayCountdown is null) return;
            if (_blackFridayPhase == "active" && _blackFridayPromotionEnd is { } end)
            {
                // Subtracting DateTimeOffsets compares instants, so the offset stored in `end`
                // does not affect the remaining time.
                var remaining = end - DateTimeOffset.UtcNow;
                if (remaining > TimeSpan.Zero)
                {
                    // Days are not capped at two digits. Example: 1 day 2 h 3 min 4 s prints "ENDS
                    // IN 01d  02h  03m  04s".
                    _blackFridayCountdown.Text = $"ENDS IN {remaining.Days:00}d  {remaining.Hours:00}h  {remaining.Minutes:00}m  {remaining.Seconds:00}s";
                    // Displays the end minus one minute in the offset carried by `end`, so an end
                    // at 00:00 shows 23:59 of the previous day.
                    _viceCityEndLabel.Text = $"Offer valid until {end.AddMinutes(-1):dd/MM/yyyy HH:mm} (Brazil time)";
                    return;
                }
            }
            // Also reached when the phase is still "active" but time has run out. In that case
            // this label reads "Checking official promotion end..." and the countdown falls to the
            // default "Checking official store...".
            if (_viceCityEndLabel is not null) _viceCityEndLabel.Text = _blackFridayPhase == "ended" ? "Promotion finished" : "Checking official promotion end...";
            _blackFridayCountdown.Text = _blackFridayPhase switch { "before" => "PROMOTION STARTS SOON", "ended" => "PROMOTION ENDED • LIVE STORE PRICES", _ => "Checking official store..." };
        }

        /// <summary>
        /// The vault sits in the Storage folder, which the constructor and RememberCommercialKey
        /// both create.
        /// </summary>
        private static string LicenseVault => Path.Combine(Storage, "license.vmk");

        /// <summary>
        /// The attach path turns on only when the variable is exactly "1"; values such as "true" or
        /// " 1" leave it off.
        /// </summary>
        private static bool VmLoadingAttachEnabled => string.Equals(
            Environment.GetEnvironmentVariable("VMG_V12_ENABLE_LAUNCHER_ATTACH"),
            "1",
            StringComparison.Ordinal);

        /// <summary>
        /// Registers two triggers for RevalidateRememberedLicenseAsync: one on window load and one
        /// on each tick of the ten-minute timer.
        /// </summary>
        private void InitLicenseContinuity()
        {
            if (_licenseInitialized) return;
            _licenseInitialized = true;
            // Checks for the vault first, so a first run with no stored key leaves the status
            // untouched rather than showing "Chave não configurada".
            Loaded += async (_, _) =>
            {
                if (File.Exists(LicenseVault))
                    await RevalidateRememberedLicenseAsync("startup");
            };
            // After a denial, `authorized` is false, so later ticks do nothing until something
            // sets it true again.
            _licenseTimer.Tick += async (_, _) =>
            {
                if (authorized && !working)
                    await RevalidateRememberedLicenseAsync("periodic");
            };
            // Starts counting at once; the first periodic check comes ten minutes after
            // initialisation.
            _licenseTimer.Start();
        }

        /// <summary>
        /// Writes the protected bytes to a uniquely named temporary file, then moves it over the
        /// vault with overwrite. A failure in protecting or writing therefore leaves any existing
        /// vault in place, and the finally block removes the leftover temporary file.
        /// </summary>
        private static void RememberCommercialKey(string key)
        {
            // Accepts "VM" plus four groups of a dash and four uppercase letters or digits, for
            // example "VM-AAAA-BBBB-CCCC-1234" (22 characters). Lowercase letters fail the check.
            if (!Regex.IsMatch(key, @"^VM(?:-[A-Z0-9]{4}){4}$"))
                throw new InvalidDataException("Formato da chave inválido");
            Directory.CreateDirectory(Storage);
            var plain = Encoding.UTF8.GetBytes(key);
            byte[] protectedBytes = null;
            // The "N" format gives 32 hex digits without dashes, so parallel writes never share a
            // temporary name.
            var temporary = LicenseVault + ".pending_" + Guid.NewGuid().ToString("N");
            try
            {
                protectedBytes = Dpapi.Protect(plain);
                File.WriteAllBytes(temporary, protectedBytes);
                File.Move(temporary, LicenseVault, true);
            }
            finally
            {
                // Zeroes the byte buffers whether or not the write succeeded. The temporary file
                // still exists only if the move never happened.
                CryptographicOperations.ZeroMemory(plain);
                if (protectedBytes is not null) CryptographicOperations.ZeroMemory(protectedBytes);
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Returns null when the vault is missing, the unprotected length is out of range, or the
        /// text fails the key pattern. Exceptions from reading or Unprotect propagate to the
        /// caller, where RevalidateRememberedLicenseAsync reports "Chave local indisponível".
        /// </summary>
        private static string RestoreCommercialKey()
        {
            if (!File.Exists(LicenseVault)) return null;
            var encrypted = File.ReadAllBytes(LicenseVault);
            byte[] plain = null;
            try
            {
                plain = Dpapi.Unprotect(encrypted);
                // A valid key is 22 UTF-8 bytes, so the 20–128 byte range rejects clearly wrong
                // data before it is decoded.
                if (plain.Length > 128 || plain.Length < 20) return null;
                var key = Encoding.UTF8.GetString(plain);
                return Regex.IsMatch(key, @"^VM(?:-[A-Z0-9]{4}){4}$") ? key : null;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(encrypted);
                if (plain is not null) CryptographicOperations.ZeroMemory(plain);
            }
        }

        /// <summary>
        /// Under `_licenseGate`, restores the stored key and checks it with the server by one of
        /// two paths. It sets `authorized` and the status texts accordingly and returns whether
        /// access was granted. `source` is passed as "startup" or "periodic" by its callers.
        /// </summary>
        private async Task<bool> RevalidateRememberedLicenseAsync(string source)
        {
            await _licenseGate.WaitAsync();
            try
            {
                // Runs inside the outer try, so vault read or unprotect errors land in the outer
                // catch rather than the server-denial catch.
                var key = RestoreCommercialKey();
                if (string.IsNullOrWhiteSpace(key))
                {
                    authorized = false;
                    TopStatus.Text = "Chave não configurada";
                    ApplyAuth();
                    return false;
                }
                try
                {
                    // The environment switch picks the attach flow; otherwise the legacy request
                    // flow is used.
                    if (VmLoadingAttachEnabled)
                    {
                        // Success is signalled only by the absence of an exception; any throw here
                        // is handled as a denial.
                        await ValidateVmLoadingAndAttachAsync(key, "revalidation");
                        authorized = true;
                        maskedLicense = Mask(key);
                        SideLicenseStatus.Text = "VM Loading ativado • " + maskedLicense;
                        TopStatus.Text = "VM Guard online aprovado";
                        ActivationStatus.Text = "Sessão VM Loading revalidada e anexada à VM Guard.";
                    }
                    else
                    {
                        // The result is saved before `authorized` is set, so an exception from
                        // Save is also treated as a denial.
                        var legacy = await RequestLicense(key);
                        ActivationStorage.Save(legacy);
                        authorized = true;
                        maskedLicense = Mask(key);
                        SideLicenseStatus.Text = "Ativado • " + maskedLicense;
                        TopStatus.Text = "Licença online aprovada";
                        ActivationStatus.Text = "Licença comercial revalidada na VPS neste computador.";
                    }
                    // ApplyAuth runs after the flags and texts change in every branch, so the UI
                    // always reflects the final value of `authorized`.
                    ApplyAuth();
                    return true;
                }
                catch (Exception error)
                {
                    // A denial changes only flags and texts; the vault file is kept, so the next
                    // startup tries the same key again.
                    authorized = false;
                    TopStatus.Text = "Acesso bloqueado pela VPS";
                    SideLicenseStatus.Text = "Licença não autorizada";
                    ActivationStatus.Text = "Revalidação falhou: " + ClassifyError(error) + ". Nenhuma instalação será liberada.";
                    WriteEvent("license_recheck_denied", ClassifyError(error));
                    ApplyAuth();
                    return false;
                }
            }
            catch (Exception error)
            {
                // Reached for local key problems, such as a read failure or a failed unprotect,
                // not for server answers.
                authorized = false;
                TopStatus.Text = "Chave local indisponível";
                WriteEvent("license_vault_failed", ClassifyError(error));
                ApplyAuth();
                return false;
            }
            finally
            {
                // Released in finally, so a throwing path cannot leave later revalidations waiting
                // forever.
                _licenseGate.Release();
            }
        }

        /// <summary>
        /// InitializeComponent must run first because ShowTab and RefreshGames touch named
        /// controls. InitLicenseContinuity only registers handlers, so the first revalidation waits
        /// for the Loaded event.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            Directory.CreateDirectory(Storage);
            gameTimer.Tick += (_, _) => RefreshGames();
            gameTimer.Start();
            ShowTab(PageConta, NavConta);
            // Called directly because the game timer's first tick comes only five seconds later.
            RefreshGames();
            RefreshLog();
            InitStore();
            InitNativeShop();
            InitLicenseContinuity();
            InitVm3ProtectedDelivery();
            BuildModernUi();
            // The loop is inside one try, so the first caught failure skips recovery for any
            // remaining game. Only the four listed exception types are caught; any other escapes
            // the constructor.
            try
            {
                var journal = new Vm3PresentationJournal(null);
                foreach (var (display, game) in new[] { ("ETS2", "Euro Truck Simulator 2"), ("ATS", "American Truck Simulator") })
                {
                    // A positive count is logged with its game, for example "ETS2:3".
                    int recovered = Vm3StartupRecovery.RecoverForGame(display, FindModFolder(game), journal);
                    if (recovered > 0) WriteEvent("vmod3_orphan_links_recovered", display + ":" + recovered);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
            {
                WriteEvent("vmod3_recovery_blocked", error.GetType().Name);
            }
            WriteEvent("launcher_started", "local_only");
        }

        /// <summary>
        /// Keeps the last four characters, so "VM-AAAA-BBBB-CCCC-1234" becomes
        /// "VM-****-****-****-1234". It is called only after a key has passed the pattern check.
        /// </summary>
        private static string Mask(string key) => "VM-****-****-****-" + key.Substring(key.Length - 4);

        /// <summary>
        /// Any name other than the two known games gives an empty display key. The user-selected
        /// root wins over automatic discovery, and a DirectoryNotFoundException returns null while
        /// other exceptions propagate.
        /// </summary>
        private static string FindGame(string name, string exeName)
        {
            string display = name == "Euro Truck Simulator 2" ? "ETS2" : name == "American Truck Simulator" ? "ATS" : "";
            try { return VmInstallPathPreferences.SelectedGameRoot(display) ?? BriteRen.VmGameRouting.DiscoverGameRoot(name, exeName); }
            catch (DirectoryNotFoundException) { return null; }
        }
        /// <summary>
        /// Any name other than the ETS2 title maps to "ATS". If the saved preference throws
        /// DirectoryNotFoundException, it falls back to the resolver alone.
        /// </summary>
        private static string FindModFolder(string game)
        {
            string display = game == "Euro Truck Simulator 2" ? "ETS2" : "ATS";
            try { return VmInstallPathPreferences.SelectedModFolder(display) ?? VmModFolderResolver.Resolve(game); }
            catch (DirectoryNotFoundException) { return VmModFolderResolver.Resolve(game); }
        }
        /// <summary>
        /// Re-detects both game roots and their running processes, then rewrites the path labels,
        /// button states and footer.
        /// </summary>
        private void RefreshGames()
        {
            etsRoot = FindGame("Euro Truck Simulator 2", "eurotrucks2.exe");
            atsRoot = FindGame("American Truck Simulator", "amtrucks.exe");
            // GetProcessesByName takes the process name without the ".exe" suffix.
            bool ets2Open = Process.GetProcessesByName("eurotrucks2").Length > 0;
            bool atsOpen = Process.GetProcessesByName("amtrucks").Length > 0;
            EtsPath.Text = etsRoot == null ? "ETS2 não encontrado nas bibliotecas Steam padrão." : etsRoot + (ets2Open ? "   •   Jogo aberto" : "   •   Jogo fechado");
            AtsPath.Text = atsRoot == null ? "ATS não encontrado nas bibliotecas Steam padrão." : atsRoot + (atsOpen ? "   •   Jogo aberto" : "   •   Jogo fechado");
            // Opening a game requires authorization, a detected root and no running operation.
            // Install buttons depend only on CanInstallVm3.
            OpenEts.IsEnabled = authorized && etsRoot != null && !working;
            OpenAts.IsEnabled = authorized && atsRoot != null && !working;
            InstallEts.IsEnabled = CanInstallVm3("ETS2");
            InstallAts.IsEnabled = CanInstallVm3("ATS");
            // Example output: "ETS2 aberto   | ATS fechado  |  Aguardando licença".
            FooterStatus.Text = (ets2Open ? "ETS2 aberto" : "ETS2 fechado") + "  " + " | " + (atsOpen ? "ATS aberto" : "ATS fechado") + "  |  " + (authorized ? "Licença validada nesta sessão" : "Aguardando licença");
        }
        /// <summary>
        /// Collapses all six pages except the target and highlights only the matching nav button. A
        /// new brush is built for inactive button text on every call.
        /// </summary>
        private void ShowTab(FrameworkElement page, Button nav)
        {
            foreach (FrameworkElement p in new FrameworkElement[] { PageConta, PageJogos, PageProdutos, PageLoja, PageSeguranca, PageAtualizacoes })
                p.Visibility = p == page ? Visibility.Visible : Visibility.Collapsed;
            foreach (var b in new[] { NavConta, NavJogos, NavProdutos, NavLoja, NavSeguranca, NavAtualizacoes })
            { b.Background = b == nav ? CurrentNav : Brushes.Transparent; b.Foreground = b == nav ? Brushes.White : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B9ABCF")); }
        }
        private void Conta_Click(object s, RoutedEventArgs e) => ShowTab(PageConta, NavConta);
        private void Jogos_Click(object s, RoutedEventArgs e) => ShowTab(PageJogos, NavJogos);
        /// <summary>
        /// Syncs owned packages only when none are loaded, the shop is ready and no
        /// protected-delivery operation is busy.
        /// </summary>
        private async void Produtos_Click(object s, RoutedEventArgs e) { ShowTab(PageProdutos, NavProdutos); if (_vm3Owned.Count == 0 && _shopReady && !_vm3Busy) await SyncOwnedVm3Async(); }
        /// <summary>
        /// Reloads the log on every visit to this tab, so recent events appear.
        /// </summary>
        private void Seguranca_Click(object s, RoutedEventArgs e) { ShowTab(PageSeguranca, NavSeguranca); RefreshLog(); }
        private void Atualizacoes_Click(object s, RoutedEventArgs e) => ShowTab(PageAtualizacoes, NavAtualizacoes);
        private void Minimize_Click(object s, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void Close_Click(object s, RoutedEventArgs e) => Close();
    }
}
