/*
 * Launches ATS or ETS2 with paid mod packages copied into the game's mod folder for one play
 * session, driven by command-line arguments. RunAsync parses the arguments into a Request,
 * recovers leftovers from earlier sessions, loads the stored bearer token, and fetches the owned
 * package list. RunDirectPhysicalSessionAsync then chooses packages through SelectPackages,
 * installs plugin-based products, fetches and stages each package source, starts the game, and
 * waits for it to exit. Failures become short uppercase codes that go to a local log and, in
 * interactive sessions, to a message box.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VMGuardLauncher;

internal static partial class VmSteamNativeHeadless
{
    /// <summary>
    /// The first argument must be one of these switches or the literal admin-mount switch checked
    /// in Parse, and the second must be Marker.
    /// </summary>
    internal const string LaunchSwitch = "--vmguard-steam-native";
    internal const string VerifySwitch = "--vmguard-steam-verify";
    internal const string PrefetchSwitch = "--vmguard-steam-prefetch";
    internal const string Marker = "--";
    const string LogFile = "steam-native-headless-qa.log";

    /// <summary>
    /// Returns null for any argument shape it does not accept, so callers never need to catch here.
    /// </summary>
    internal static Request? Parse(string[] args)
    {
        // Accepts between 3 and 24 arguments; anything else is rejected before any path work.
        if (args == null || args.Length < 3 || args.Length > 24
            || (args[0] != LaunchSwitch && args[0] != VerifySwitch && args[0] != PrefetchSwitch && args[0] != "--vmguard-steam-admin-mount")
            || args[1] != Marker) return null;
        // A path containing spaces may arrive split across several arguments, so up to 16 leading
        // tokens after the marker are tried in turn, joined with single spaces. For example,
        // "C:\Program" and "Files\eurotrucks2.exe" fail as a one-token candidate but pass once
        // joined. The first candidate that passes wins.
        for (int i = 1; i <= Math.Min(16, args.Length - 2); i++)
        {
            // Each candidate is trimmed of surrounding whitespace and double quotes before it is
            // checked.
            var path = string.Join(" ", args.Skip(2).Take(i)).Trim().Trim('"');
            int n = path.Length; if (n < 10 || n > 1024) continue;
            try
            {
                if (!Path.IsPathFullyQualified(path)) continue;
                var name = Path.GetFileName(path);
                string game = name.Equals("amtrucks.exe", StringComparison.OrdinalIgnoreCase) ? "ATS"
                    : name.Equals("eurotrucks2.exe", StringComparison.OrdinalIgnoreCase) ? "ETS2" : "";
                // The file name only picks the game code; the file must also exist and pass the
                // routing check for that game.
                if (game.Length == 0 || !File.Exists(path) || !BriteRen.VmGameRouting.IsExactGameExecutable(path, game)) continue;
                // The three flags are set from the switch: verify, prefetch, or admin mount; a
                // plain launch leaves all three false.
                return new(game, Path.GetFullPath(path), args[0] == VerifySwitch, args[0] == PrefetchSwitch, args[0] == "--vmguard-steam-admin-mount");
            }
            catch (ArgumentException) { }
            catch (NotSupportedException) { }
            catch (PathTooLongException) { }
        }
        return null;
    }

    /// <summary>
    /// Only a request with all three flags false is run as a game session by RunAsync.
    /// </summary>
    internal sealed record Request(string Game, string Executable, bool VerificationOnly, bool PreparationOnly, bool ElevatedRetry);

    /// <summary>
    /// Returns true only when the user picks Yes; non-interactive sessions and a missing user32
    /// entry point give false.
    /// </summary>
    static bool ConfirmUnprotectedSteamLaunch(string game, string code)
    {
        if (!Environment.UserInteractive) return false;
        bool pt = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pt";
        string title = pt ? "VM Guard - mods nao montados" : "VM Guard - protected mods not mounted";
        string text = pt
            ? "O VM Guard nao conseguiu montar os seus mods protegidos.\\nMotivo: " + code + "\\n\\nAbra o VM Guard, confira o login e a instalacao, e tente novamente.\\n\\nDeseja abrir o " + game + " SEM os mods protegidos?"
            : "VM Guard could not mount your protected mods.\\nReason: " + code + "\\n\\nOpen VM Guard, check your sign-in and installation, then try again.\\n\\nOpen " + game + " WITHOUT protected mods?";
        // The flags are Win32 yes/no, warning icon, second button as default, and topmost; 6 is
        // the Win32 IDYES result. The text carries escaped "\n" sequences that are turned into
        // real newlines here.
        try { return MessageBoxNative(IntPtr.Zero, text.Replace("\\n", Environment.NewLine), title, 0x00040134) == 6; }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>
    /// Shows a blocking error box in interactive sessions only; the code is limited to 3–96
    /// uppercase letters, digits or underscores, and a generic code is shown otherwise.
    /// </summary>
    static void ShowProtectedMountError(string game, string code, string stage, string substage, int attempts)
    {
        if (!Environment.UserInteractive) return;
        bool pt = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pt";
        string safe = Regex.IsMatch(code, @"\A[A-Z0-9_]{3,96}\z") ? code : "VMG_MOUNT_START_FAILED";
        string safeStage = VmSteamMountRecoveryPolicy.SafeStage(stage);
        string safeSubstage = VmSteamMountRecoveryPolicy.SafeStage(substage);
        string text = pt
            ? "O VM Guard nao conseguiu montar os mods protegidos do " + game + ". O jogo NAO sera aberto sem esses mods.\n\nCodigo: " + safe
              + "\nEtapa: " + safeStage + "\nSubetapa: " + safeSubstage + "\nTentativas: " + attempts.ToString()
              + "\n\nConfira o login no VM Guard e a permissao de administrador quando o Windows solicitar. Envie somente este codigo ao suporte."
            : "VM Guard could not mount the protected " + game + " mods. The game will NOT open without them.\n\nCode: " + safe
              + "\nStage: " + safeStage + "\nSubstage: " + safeSubstage + "\nAttempts: " + attempts.ToString()
              + "\n\nCheck your VM Guard sign-in and approve Windows elevation when requested. Share only this error code with support.";
        // For the PHYSICAL_FALLBACK stage a separate text replaces the general one, telling the
        // user not to reinstall.
        if (safeStage == "PHYSICAL_FALLBACK")
            text = pt
                ? "O VM Guard tentou montar os mods automaticamente e acionou a instalacao temporaria de seguranca, mas nao conseguiu concluir. O jogo nao sera iniciado sem os mods.\n\nVoce NAO precisa abrir o Menu Iniciar nem reinstalar o VM Guard.\nCodigo: " + safe + "\nEtapa: " + safeStage + "\nSubetapa: " + safeSubstage + "\nTentativas: " + attempts.ToString()
                  + "\n\nEnvie somente este codigo ao suporte da ZenmeRex."
                : "VM Guard tried automatic protected mounting and the temporary physical fallback, but could not finish. Your game will not open without the paid mods.\n\nDo NOT reinstall the launcher or change Steam settings.\nCode: " + safe + "\nStage: " + safeStage + "\nSubstage: " + safeSubstage + "\nAttempts: " + attempts.ToString()
                  + "\n\nSend only this code to ZenmeRex support.";
        // The flags are Win32 error icon and topmost.
        try { MessageBoxNative(IntPtr.Zero, text, pt ? "VM Guard - montagem nao concluida" : "VM Guard - mount failed", 0x00040010); }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }


    /// <summary>
    /// Appends one line of UTC ISO-8601 time, game and code to a per-user log; IO and permission
    /// failures are swallowed so logging never stops a launch.
    /// </summary>
    static void Log(string game, string code)
    {
        // Codes outside the allowed pattern and games other than ATS or ETS2 are replaced, so free
        // text never reaches the log.
        if (!Regex.IsMatch(code, @"\A[A-Z0-9_]{3,96}\z")) code = "UNCLASSIFIED_ERROR";
        if (game != "ATS" && game != "ETS2") game = "UNKNOWN";
        try
        {
            var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriteRen-BR", "logs");
            Directory.CreateDirectory(d);
            File.AppendAllText(Path.Combine(d, LogFile), DateTime.UtcNow.ToString("O") + " " + game + " " + code + Environment.NewLine);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] static extern int MessageBoxNative(IntPtr hwnd, string message, string title, uint flags);

    /// <summary>
    /// Reads the per-user saved session and returns its bearer token, or throws
    /// UnauthorizedAccessException with a code when the session is absent or rejected.
    /// </summary>
    static string LoadRememberedToken()
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenmeRex", "VMGuardLauncher", "session.v1.dpapi");
        // A missing file or a file that is a reparse point is treated as no saved login.
        if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new UnauthorizedAccessException("VM3_STEAM_REMEMBERED_LOGIN_REQUIRED");
        byte[] protectedBytes = File.ReadAllBytes(path), plaintext = Array.Empty<byte>();
        try
        {
            plaintext = Dpapi.Unprotect(protectedBytes);
            using var document = JsonDocument.Parse(plaintext);
            var root = document.RootElement;
            // The session must be format version 1 and bound to this machine's device id.
            if (root.GetProperty("Version").GetInt32() != 1 || root.GetProperty("DeviceId").GetString() != Vm3ProtectedDelivery.DeviceId) throw new UnauthorizedAccessException("VM3_STEAM_SESSION_DEVICE_INVALID");
            string token = root.GetProperty("Token").GetString() ?? "";
            // The token must be 21 to 8192 characters with no control characters or spaces.
            if (token.Length < 21 || token.Length > 8192 || token.Any(char.IsControl) || token.Contains(' ')) throw new UnauthorizedAccessException("VM3_STEAM_SESSION_BEARER_INVALID");
            return token;
        }
        finally { CryptographicOperations.ZeroMemory(protectedBytes); CryptographicOperations.ZeroMemory(plaintext); }
    }

    /// <summary>
    /// Maps the game code to a folder name, prefers the user-selected mod folder, and otherwise
    /// resolves it; throws when the folder does not exist.
    /// </summary>
    internal static string ExactModDir(string game)
    {
        string name = game switch { "ATS" => "American Truck Simulator", "ETS2" => "Euro Truck Simulator 2", _ => throw new ArgumentException("VM3_STEAM_GAME_UNKNOWN", nameof(game)) };
        string path = VmInstallPathPreferences.SelectedModFolder(game) ?? VmModFolderResolver.Resolve(name);
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException("VM3_STEAM_MOD_FOLDER_NOT_FOUND");
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Returns the file's SHA-256 as uppercase hex, read as a stream.
    /// </summary>
    static string Digest(string file) { using var s = File.OpenRead(file); return Convert.ToHexString(SHA256.HashData(s)); }

    /// <summary>
    /// True only when an ETS2 loading product already sits in the mod folder as the exact approved
    /// source file, so it need not be staged again. It applies only to the two loading products,
    /// each mapped to a fixed file name.
    /// </summary>
    static bool KnownPlaintextAlreadyPresent(Vm3OwnedPackage pkg, string game, string modDir)
    {
        if (game != "ETS2" || pkg.ProductId == "vm_collision") return false;
        string plaintextFile = pkg.ProductId switch { "vm_loading" => "BauDinamico1.2.scs", "vm_loading_cegonha" => "CegonhaDinamica1.0.scs", _ => "" };
        if (plaintextFile.Length == 0) return false;
        string file = Path.Combine(modDir, plaintextFile);
        if (!File.Exists(file)) return false;
        var info = new FileInfo(file);
        // A linked or reparse-point file throws instead of being hashed, so a redirected file is
        // never accepted as the approved original.
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.LinkTarget != null) throw new IOException("VM3_STEAM_PLAINTEXT_MOD_IS_REDIRECTED");
        string digest = Digest(file);
        // Both the byte size and the digest must match the package's recorded source.
        if (info.Length == pkg.SourceSize && digest.Equals(pkg.SourceHash, StringComparison.OrdinalIgnoreCase)) return true;
        // For cegonha at version 1.0.1 or later, this one file size and digest returns false
        // without logging a conflict.
        if (pkg.ProductId == "vm_loading_cegonha" && Version.TryParse(pkg.Version, out var cegonhaVersion)
            && cegonhaVersion >= new Version(1, 0, 1)
            && info.Length == 197791063L
            && digest.Equals("F48D16B21F879B588F6F8DFD79BBF0A90DF067EA07B9BB8CCA754BDE5A1679F4", StringComparison.OrdinalIgnoreCase)) return false;
        // Any other file with that name is logged as a conflict and the package is staged anyway.
        Log(game, "VMG_LOCAL_PLAINTEXT_CONFLICT_WILL_STAGE_SAFELY");
        return false;
    }

    /// <summary>
    /// Picks the packages to stage for one game: a complete collision bundle when owned, plus at
    /// most one of each loading product. Each kept package must match the game, pass the release
    /// review, and be compatible with the executable.
    /// </summary>
    static List<Vm3OwnedPackage> SelectPackages(IReadOnlyList<Vm3OwnedPackage> all, string game, string modDir, string exe)
    {
        var selected = new List<Vm3OwnedPackage>();
        var review = all.Where(x => x.Game == game && Vm3ProtectionReview.ValidRelease(x)).ToArray();
        // Owning any collision part without the complete bundle stops the launch instead of
        // staging a partial set.
        if (review.Any(x => x.ProductId == "vm_collision") && !Vm3CollisionBundlePolicy.TryGetCompleteForGame(review, game, out _))
            throw new InvalidDataException("VM3_STEAM_COLLISION_TRIO_INCOMPLETE");
        if (Vm3CollisionBundlePolicy.TryGetCompleteForGame(review, game, out var bundle)) selected.AddRange(bundle);
        bool keepPlaintext = false;
        foreach (var product in new[] { "vm_loading", "vm_loading_cegonha" })
        {
            var matches = review.Where(x => x.ProductId == product).ToArray(); if (matches.Length == 0) continue;
            if (matches.Length != 1) throw new InvalidDataException("VM3_STEAM_DUPLICATE_OWNED_PRODUCT");
            var pkg = matches[0];
            // A loading package that Requires162Replacement is skipped for this executable rather
            // than failing the launch.
            if (Vm3PaidReleaseCompatibilityGate.Requires162Replacement(pkg, exe)) continue;
            Vm3PaidReleaseCompatibilityGate.RequireCompatiblePaidRelease(pkg, exe);
            // An approved original already present is kept in place, and the package is not added,
            // so it is not staged twice.
            if (KnownPlaintextAlreadyPresent(pkg, game, modDir)) { keepPlaintext = true; Log(game, "APPROVED_PLAINTEXT_RETAINED_NO_DUPLICATE"); }
            else selected.Add(pkg);
        }
        // Fails only when nothing is staged, no original is kept, and no plugin-eligible product
        // is owned.
        if (selected.Count == 0 && !keepPlaintext && !review.Any(Vm3SelectedScsInstall.Eligible)) throw new UnauthorizedAccessException("VM3_STEAM_NO_AUTHORIZED_VMOD3_PRODUCTS");
        // At most five packages, with no artifact id repeated, ignoring case.
        if (selected.Count > 5 || selected.Select(x => x.ArtifactId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != selected.Count)
            throw new InvalidDataException("VM3_STEAM_PACKAGES_NOT_UNIQUE");
        foreach (var pkg in selected)
        {
            if (pkg.Game != game || !Vm3ProtectionReview.ValidRelease(pkg)) throw new UnauthorizedAccessException("VM3_STEAM_PACKAGE_RELEASE_INVALID");
            Vm3PaidReleaseCompatibilityGate.RequireCompatiblePaidRelease(pkg, exe);
        }
        return selected;
    }

    /// <summary>
    /// Orders packages for mounting: vm_loading first, else vm_loading_cegonha, else the collision
    /// primary, then the rest in their given order. A collision primary needs exactly three parts,
    /// all collision.
    /// </summary>
    static List<Vm3OwnedPackage> MountOrder(List<Vm3OwnedPackage> parts)
    {
        var primary = parts.FirstOrDefault(x => x.ProductId == "vm_loading") ?? parts.FirstOrDefault(x => x.ProductId == "vm_loading_cegonha") ?? parts.FirstOrDefault(Vm3CollisionBundlePolicy.IsPrimary)
            ?? throw new InvalidDataException("VM3_STEAM_PRIMARY_NOT_AUTHORIZED");
        var ordered = new List<Vm3OwnedPackage> { primary };
        ordered.AddRange(parts.Where(x => x.ArtifactId != primary.ArtifactId));
        if (primary.ProductId == "vm_collision" && (ordered.Count != 3 || ordered.Skip(1).Any(x => x.ProductId != "vm_collision")))
            throw new InvalidDataException("VM3_STEAM_COLLISION_BUNDLE_REQUIRES_TRIO");
        return ordered;
    }

    /// <summary>
    /// Waits until the game is seen running and then stops; the launched process itself is not
    /// polled, only the game-running check.
    /// </summary>
    internal static async Task WaitForPhysicalGameExitAsync(Process launched, string game, int startupTimeoutMs = 90_000,
        Func<string, bool>? gameRunningOverride = null)
    {
        // The timeout must be 100 ms to 180 s and the game ATS or ETS2; either violation throws
        // ArgumentOutOfRangeException.
        if (startupTimeoutMs is < 100 or > 180_000 || game is not ("ETS2" or "ATS")) throw new ArgumentOutOfRangeException(nameof(startupTimeoutMs));
        Func<string, bool> isRunning = gameRunningOverride ?? BriteRen.VmGameRouting.IsGameRunning;
        var deadline = Stopwatch.StartNew();
        bool observedGame = false;
        while (true)
        {
            // While the game runs it is polled every 750 ms; once seen, the startup timeout no
            // longer applies.
            if (isRunning(game)) { observedGame = true; await Task.Delay(750); continue; }
            // After the game disappears it is checked again 2.25 s later, so a quick restart
            // continues the wait. For example, with the default 90 s timeout, a game seen at 5 s
            // and gone at 600 s returns about 602 s.
            if (observedGame) { await Task.Delay(2_250); if (isRunning(game)) continue; return; }
            // The launcher helper can exit after starting Steam/Windows. Preserve the runtime files
            // until the actual game process appears and then closes, or the startup guard expires.
            if (deadline.ElapsedMilliseconds >= startupTimeoutMs) throw new IOException("VMG_PHYSICAL_GAME_START_TIMEOUT");
            await Task.Delay(250);
        }
    }

    /// <summary>
    /// Runs one session: chooses packages, makes plugin products installed, fetches and stages each
    /// package source through the fallback transaction, starts the game with -nointro, and returns
    /// 0 once it exits.
    /// </summary>
    static async Task<int> RunDirectPhysicalSessionAsync(string game, string exe, string modDir,
        IReadOnlyList<Vm3OwnedPackage> owned, Vm3ProtectedDelivery delivery, string token, string device,
        VmSteamPhysicalFallbackTransaction session)
    {
        var selected = SelectPackages(owned, game, modDir, exe);
        // Offered products are the plugin-installed ones, separate from the staged packages chosen
        // by SelectPackages.
        Vm3OwnedPackage[] offered = owned.Where(x => x.Game == game && Vm3SelectedScsInstall.Eligible(x) && Vm3ProtectionReview.ValidRelease(x)).ToArray();
        // Runtimes are repaired for every product id in either list before any install checks.
        RepairMissingAuthorizedRuntimes(game, exe, selected.Select(p => p.ProductId).Concat(offered.Select(p => p.ProductId)));
        foreach (var item in offered)
        {
            // Only offered products without a local install receipt are downloaded and recorded.
            if (Vm3ActualInstallReceipt.IsInstalledLocal(item, exe)) continue;
            BriteRen.VmProductPluginInstaller.AssertInstalledRuntime(item.ProductId, game, exe);
            string cipher = await delivery.DownloadAuthorizedAsync(item, token, device);
            // The updated source must already be precached or must prefetch successfully before
            // the receipt is written.
            if (!Vm3SecurePhysicalPrecache.IsPresent(item, device) && !await Vm3SecurePhysicalPrecache.PrefetchAsync(item, delivery, token, device)) throw new IOException("VMG_DIRECT_PAID_UPDATED_SOURCE_UNAVAILABLE");
            // Only vm_sider and vm_cacamba have a plugin file; any other offered product stops the
            // session.
            string plugin = item.ProductId switch { "vm_sider" => "ixlalin_sider_cargas.dll", "vm_cacamba" => "BRX_Dynamic.dll", _ => throw new InvalidDataException("VMG_DIRECT_UNSUPPORTED_PLUGIN") };
            Vm3ActualInstallReceipt.SaveVerified(item, cipher, exe, Path.Combine(Path.GetDirectoryName(exe)!, "plugins", plugin));
        }
        // Every offered product must now have a receipt, or the session fails.
        Vm3OwnedPackage[] installedOffered = offered.Where(x => Vm3ActualInstallReceipt.IsInstalledLocal(x, exe)).ToArray();
        if (installedOffered.Length != offered.Length) throw new IOException("VMG_DIRECT_PAID_SELECTION_INCOMPLETE");
        // Staged and installed packages are merged with duplicate artifact ids removed; the staged
        // copy comes first and wins.
        var entries = selected.Concat(installedOffered).GroupBy(x => x.ArtifactId, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToArray();
        // At most seven entries, one of each loading product, and no installed product id
        // repeated.
        if (entries.Length > 7 || entries.Count(p => p.ProductId == "vm_loading") > 1 || entries.Count(p => p.ProductId == "vm_loading_cegonha") > 1 || installedOffered.GroupBy(x => x.ProductId, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() != 1))
            throw new UnauthorizedAccessException("VMG_DIRECT_PHYSICAL_INVALID_PAID_SELECTION");
        // With nothing to stage, the game is started only when an approved original is verified in
        // the mod folder.
        if (entries.Length == 0 && selected.Count == 0 && installedOffered.Length == 0)
        {
            if (!owned.Any(x => x.Game == game && x.ProductId is "vm_loading" or "vm_loading_cegonha" && Vm3ProtectionReview.ValidRelease(x) && KnownPlaintextAlreadyPresent(x, game, modDir)))
                throw new UnauthorizedAccessException("VMG_PHYSICAL_NO_VERIFIED_APPROVED_ORIGINAL");
            Log(game, "VMG_PHYSICAL_VERIFIED_EXISTING_SCS");
            if (BriteRen.VmGameRouting.IsGameRunning(game)) throw new InvalidOperationException("VMG_DIRECT_PHYSICAL_GAME_STARTED_PREMATURELY");
            var plainStart = new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe)!, UseShellExecute = false, Arguments = "-nointro" };
            using var plainGame = Process.Start(plainStart) ?? throw new IOException("VMG_DIRECT_PHYSICAL_GAME_NOT_STARTED");
            await WaitForPhysicalGameExitAsync(plainGame, game);
            return 0;
        }
        // Every entry is rechecked for compatibility and runtime before any file is fetched.
        foreach (var pkg in entries) { Vm3PaidReleaseCompatibilityGate.RequireCompatiblePaidRelease(pkg, exe); BriteRen.VmProductPluginInstaller.AssertInstalledRuntime(pkg.ProductId, game, exe); }
        var originals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // All sources are fetched before any is staged, so a fetch failure leaves the mod
            // folder untouched; the game must not be running during this.
            foreach (var item in entries)
            {
                if (BriteRen.VmGameRouting.IsGameRunning(game)) throw new InvalidOperationException("VMG_DIRECT_PHYSICAL_GAME_ALREADY_RUNNING");
                // A restored precached source is used first, and a fallback download only when
                // none is present.
                string? source = Vm3SecurePhysicalPrecache.RestoreAuthorizedSource(item, device)
                    ?? await delivery.DownloadAuthorizedPhysicalFallbackAsync(item, token, device);
                originals.Add(item.ArtifactId, source);
            }
            foreach (var item in entries)
            {
                string original = originals[item.ArtifactId];
                // Stage must return a path that exists, or the session fails.
                if (!File.Exists(session.Stage(item, original))) throw new IOException("VMG_DIRECT_PHYSICAL_SCS_NOT_PRESENT");
                Log(game, "VMG_DIRECT_PHYSICAL_AUTHORIZED_SCS_IN_MOD");
            }
        }
        // Every fetched source is deleted before a failure to delete one is reported.
        finally { if (entries.Count(item => originals.TryGetValue(item.ArtifactId, out var source) && !Vm3ProtectedDelivery.DeleteAuthorizedPhysicalTemp(item, source)) > 0) throw new IOException("VMG_DIRECT_PHYSICAL_TEMP_CLEANUP_FAILED"); }
        // The game is started only after temporary sources are removed and only if it is not
        // already running.
        if (BriteRen.VmGameRouting.IsGameRunning(game)) throw new InvalidOperationException("VMG_DIRECT_PHYSICAL_GAME_STARTED_PREMATURELY");
        using var process = Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe)!, UseShellExecute = false, Arguments = "-nointro" })
            ?? throw new IOException("VMG_DIRECT_PHYSICAL_GAME_NOT_STARTED");
        Log(game, "VMG_DIRECT_PHYSICAL_GAME_STARTED");
        await WaitForPhysicalGameExitAsync(process, game);
        Log(game, "VMG_DIRECT_PHYSICAL_GAME_EXIT_CLEANUP");
        return 0;
    }

    /// <summary>
    /// Process exit codes: 37 for bad arguments or executable, 58 for verify, prefetch or
    /// admin-mount requests, 38 when the game already runs, 49 for a handled failure, otherwise the
    /// session result.
    /// </summary>
    internal static async Task<int> RunAsync(string[] args)
    {
        var request = Parse(args);
        if (request == null) return 37;
        if (request.VerificationOnly || request.PreparationOnly || request.ElevatedRetry) return 58;
        string game = request.Game, exe = request.Executable;
        if (!BriteRen.VmGameRouting.IsExactGameExecutable(exe, game)) return 37;
        // A running game is left alone and nothing in the mod folder is touched.
        if (BriteRen.VmGameRouting.IsGameRunning(game)) { Log(game, "VMG_SCS_GAME_ALREADY_RUNNING_PRESERVED"); return 38; }
        try
        {
            string modDir = ExactModDir(game);
            // Interrupted conflict moves are restored first, then files staged by a previous
            // session are cleaned, then stale downloads, all before the token is read.
            using var localConflicts = new VmSteamLocalConflictTransaction(game, modDir);
            if (localConflicts.RecoverPending() > 0) Log(game, "VMG_SCS_LOCAL_CONFLICTS_RESTORED");
            using var files = new VmSteamPhysicalFallbackTransaction(game, modDir);
            if (files.RecoverPending() > 0) Log(game, "VMG_SCS_PREVIOUS_SESSION_CLEANED");
            Vm3ProtectedDelivery.RecoverStalePhysicalDownloads(game);
            var token = LoadRememberedToken();
            var delivery = new Vm3ProtectedDelivery(); string device = Vm3ProtectedDelivery.DeviceId;
            var owned = await delivery.OwnedAsync(token, device);
            Log(game, "VMG_SCS_REAL_FILES_ONLY");
            return await RunDirectPhysicalSessionAsync(game, exe, modDir, owned, delivery, token, device, files);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or CryptographicException or InvalidOperationException or JsonException or ArgumentException or System.ComponentModel.Win32Exception or HttpRequestException or OperationCanceledException or SecurityException)
        {
            // Only the listed exception types become codes; any other type propagates to the
            // caller.
            string code = VmSteamMountRecoveryPolicy.SafeCode(ex);
            // Generic start or IO codes are reported as a copy failure.
            if (code is "VMG_MOUNT_START_FAILED" or "VMG_MOUNT_IO_FAILURE") code = "VMG_SCS_COPY_FAILED";
            Log(game, code);
            if (Environment.UserInteractive)
            {
                string text = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pt"
                    ? "O VM Guard nao conseguiu colocar os mods na pasta mod.\n\nCodigo: " + code + "\n\nO jogo nao foi aberto sem seus mods.\nConfira sua conta e envie o codigo ao suporte."
                    : "VM Guard could not copy the mods to the mod folder.\n\nCode: " + code + "\n\nThe game was not launched without its mods.\nCheck your account and send the code to support.";
                MessageBoxNative(IntPtr.Zero, text, "VM Guard", 0x00000010);
            }
            // The error box has the Win32 error icon and is not topmost.
            return 49;
        }
    }
}
