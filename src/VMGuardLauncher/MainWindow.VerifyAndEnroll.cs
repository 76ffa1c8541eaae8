/*
 * Holds part of the main window's logic: shared static settings, a read-only audit of owned
 * protected packages and game plugin DLLs, and device enrollment for the second protection
 * version. The audit refuses to start while other work or a launch is active. It then snapshots
 * owned packages and confirms them online only when the bearer matches the active store session.
 * Hashing and plugin checks run on a worker thread, and the results go to the package rows, the
 * report text and the event log. Enrollment passes the same busy checks, then runs a
 * begin/complete challenge exchange with a device proof, re-checking the session and running games
 * between the two calls.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using BriteRen;
using BriteRen.Vmod3;

namespace VMGuardLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Per-user storage root under LocalApplicationData; the event log and the remembered session
    /// (deleted on revocation below) live here.
    /// </summary>
    private static readonly string Storage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenmeRex", "VMGuardLauncher");
    private static readonly string EventFile = Path.Combine(Storage, "events.jsonl");
    private static readonly string Downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    private static readonly Brush CurrentNav = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B255C"));
    /// <summary>
    /// One shared client with a 12-second timeout, so a stalled catalog request fails instead of
    /// hanging the window.
    /// </summary>
    private static readonly HttpClient CatalogClient = new() { Timeout = TimeSpan.FromSeconds(12) };
    private static readonly CultureInfo BrCurrency = CultureInfo.GetCultureInfo("pt-BR");
    private static readonly string[] Offers = ["vm_loading_cegonha", "vm_loading_carga_combo", "vm_imersao_total_combo"];
    /// <summary>
    /// Cached once per type so callers can subscribe to value changes of TextBlock.Text without
    /// rebuilding the descriptor each time.
    /// </summary>
    private static readonly DependencyPropertyDescriptor EnglishTextProperty = DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
    /// <summary>
    /// Same as above, for ContentControl.Content.
    /// </summary>
    private static readonly DependencyPropertyDescriptor EnglishContentProperty = DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(ContentControl));
    private static readonly Brush ModernBackground = ModernBrush("#090517");
    private static readonly Brush ModernSurface = ModernBrush("#190B28");
    private static readonly Brush ModernSurface2 = ModernBrush("#270C36");
    private static readonly Brush ModernPurple = ModernBrush("#F330AD");
    private static readonly Brush ModernLight = ModernBrush("#F8F4FF");
    private static readonly Brush ModernMuted = ModernBrush("#D8B0D5");
    private static readonly FontFamily ModernTextFont = new("Segoe UI Variable Text");
    private static readonly FontFamily ModernDisplayFont = new("Segoe UI Variable Display");
    /// <summary>
    /// Login, launcher-sync and logout endpoints are fixed at startup as immutable Uri instances.
    /// </summary>
    private static readonly Uri NativeAuthUrl = new("https://zenmerex.example/api/auth/login");
    private static readonly Uri NativeSyncUrl = new("https://zenmerex.example/api/vmguard/launcher/sync");
    private static readonly Uri NativeLogoutUrl = new("https://zenmerex.example/api/auth/logout");
    /// <summary>
    /// Adapter with an EventHandler signature so RefreshGames can be attached to events; the sender
    /// and args are ignored.
    /// </summary>
    private void RefreshGamesOnEvent(object sender, System.EventArgs e) { RefreshGames(); }

    /// <summary>
    /// Marks the package as active before downloading, so the progress callback updates the
    /// matching entry. A missing bearer is passed as an empty string, and no cancellation token is
    /// supplied.
    /// </summary>
    private async Task PrepareProtectedPackageAsync(Vm3OwnedPackage selected)
    {
        SetActiveProtectedPackage(selected);
        await _vm3Delivery.DownloadAsync(selected, _vm3SessionBearer ?? "",
            progress => UpdateModernDownload(selected, progress), default);
    }

    /// <summary>
    /// Review-only verification. It never changes a game file and never starts a worker.
    /// ETS2 and ATS are audited independently because a user can legitimately own both titles.
    /// </summary>
    private async Task VerifyProtectedModsAsync()
    {
        // Silently ignores the request while any audit, delivery, other work or live protected
        // session is running.
        if (_vm3AuditBusy || _vm3Busy || working || _vm3Session is not null) return;
        // CompareExchange with equal value and comparand is an atomic read that leaves the gate
        // unchanged; nonzero means a launch holds it.
        if (Interlocked.CompareExchange(ref _vm3LaunchGate, 0, 0) != 0) return;
        _vm3AuditBusy = true;
        // Setting _vm3Busy as well makes other protected actions refuse to start during the audit;
        // the finally block clears both flags.
        _vm3Busy = true;
        RefreshModernPackageActions();
        if (_modernVerifyReport is not null)
            _modernVerifyReport.Text = "Conferindo componentes, pacotes e DLLs sem alterar arquivos...";
        try
        {
            // Copy taken before any await, so the background audit keeps its own list even if the
            // revocation path clears _vm3Owned.
            var snapshot = _vm3Owned.ToArray();
            string? token = _vm3SessionBearer;
            bool revoked = false;
            // Default line used whenever the online check is skipped.
            string online = "VPS: login necessário; nenhuma licença validada neste diagnóstico.";
            // Do not let a placeholder or a different browser session trigger a license call.
            // A stale bearer may remain visible briefly, but the authoritative store identity
            // must still be the active account before its entitlement can be consulted.
            if (SafeNativeToken(token) && IsSameActiveStoreSession(token, await GetOfficialVm3BearerAsync()))
            {
                try
                {
                    var refreshed = await _vm3Delivery.OwnedAsync(token!, Vm3ProtectedDelivery.DeviceId, default);
                    // Counts server releases that exactly match some local item. Example: 3
                    // snapshot items and 3 matching server entries give "3 release(s)"; only 2
                    // matches give the divergence message.
                    int matches = refreshed.Count(x => snapshot.Any(y => Vm3ProtectionReview.ExactRelease(x, y)));
                    online = matches == snapshot.Length
                        ? $"VPS: {matches} release(s) conferida(s) com a conta."
                        : "VPS: divergência de catálogo; sincronize novamente.";
                }
                catch (Vm3SessionRejectedException)
                {
                    revoked = true;
                    // A rejected bearer wipes every cached token and the login account together,
                    // so no later call can reuse any of them.
                    _vm3SessionBearer = _vm3NativeBearer = _nativeLoginAccount = _vm3ObservedLoginToken = null;
                    _vm3Owned.Clear();
                    Vm3ProductsCombo.ItemsSource = null;
                    ApplyShopEntitlements([]);
                    // Deletion failures from I/O or permissions are swallowed so the revocation
                    // still completes.
                    try { VmRememberedSession.Delete(Storage); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                    // The server affirmatively rejected the bearer, rather than merely being unavailable.
                    online = "VPS: sessão revogada. Faça login novamente.";
                    SetNativeLoginState("Sessão revogada. Entre novamente.");
                }
                catch (Exception exception)
                {
                    // Transport failure is not absence of purchase; it never invents a local result.
                    online = $"VPS: não foi possível confirmar agora ({SafeVm3Error(exception)}). Nenhuma liberação offline.";
                }
            }
            // Game roots are copied to locals so the worker-thread closure reads fixed values
            // instead of window fields.
            string? ets = etsRoot, ats = atsRoot;

            // All disk hashing and plugin inspection runs off the UI thread; only the returned
            // tuple is applied afterwards.
            var audit = await Task.Run(() =>
            {
                var lines = new List<string> { "VM Guard: SCS direto na pasta mod. Nenhum worker, overlay ou WinFsp necessario." };
                int ready = 0, absent = 0, failed = 0;
                foreach (var (name, root) in new[] { ("ETS2", ets), ("ATS", ats) })
                {
                    if (root is null) lines.Add($"DLLs {name}: jogo não localizado.");
                    else
                    {
                        var states = new List<string>();
                        // Each found game root is checked for three plugins; Sku supplies the
                        // middle id.
                        foreach (var (id, label) in new[] { ("vm_loading", "Baú"), (Sku, "Cegonha"), ("vm_collision", "Collision") })
                        {
                            string state; try { state = Vm3ProtectionReview.PluginState(id, name, root); } catch { state = "DLL_NAO_CONFIAVEL"; }
                            // Only these five states count as failures; "not installed", OK and
                            // unknown states do not raise the failure counter.
                            if (state is "DLL_VERSAO_DIVERGENTE" or "DLL_REDIRECIONADA" or "DLL_DUPLICADA" or "DLL_NAO_CONFIAVEL" or "JOGO_INVALIDO") failed++;
                            // Unknown state codes fall through to "não verificável" rather than
                            // throwing.
                            string text = state switch {
                                "DLL_SHA256_OK" => "SHA OK",
                                "DLL_AINDA_NAO_INSTALADA" => "não instalada",
                                "JOGO_INVALIDO" => "jogo não validado",
                                "DLL_VERSAO_DIVERGENTE" => "HASH DIVERGENTE (versão não confirmada)",
                                "DLL_REDIRECIONADA" => "REDIRECIONADA",
                                "DLL_DUPLICADA" => "DLL DUPLICADA • não iniciar jogo",
                                _ => "não verificável"
                            };
                            states.Add($"{label} {text}");
                        }
                        lines.Add($"DLLs {name} (somente leitura): {string.Join(" • ", states)}.");
                    }
                }
                var packageState = new Dictionary<Vm3OwnedPackage, string>();
                foreach (var item in snapshot)
                {
                    string state, code;
                    try
                    {
                        // An invalid release is routed through the catch, so it is reported as an
                        // untrusted path or package and counted as failed.
                        if (!Vm3ProtectionReview.ValidRelease(item))
                            throw new InvalidDataException("INVALID_RELEASE");
                        // VerifyCached returns the expected cache path even when the hash fails,
                        // which separates "file altered" from "file missing".
                        bool integral = Vm3ProtectedDelivery.VerifyCached(item, out string path);
                        state = integral ? "SHA-256 OK"
                            : File.Exists(path) ? "ALTERADO / HASH NÃO CONFERE"
                            : "NÃO BAIXADO";
                        // Each package lands in exactly one of ready, absent or failed here. A
                        // plugin error below can add a second failure for the same package.
                        if (integral) ready++; else if (state == "NÃO BAIXADO") absent++; else failed++;
                    }
                    catch { state = "CAMINHO / PACOTE NÃO CONFIÁVEL"; failed++; }
                    // The plugin state uses the root of the package's own game, which may be null
                    // when that game was not found.
                    try { code = Vm3ProtectionReview.PluginState(item.ProductId, item.Game, item.Game == "ETS2" ? ets : ats); }
                    catch { code = "DLL NÃO CONFIÁVEL"; failed++; }
                    string group = ModernGroupTitle(item.ProductId, item.Name);
                    lines.Add($"{group} {item.Game}: {state} • {code}.");
                    if (item.Game == "ETS2" && item.ProductId == "vm_collision")
                    {
                        lines.Add("Collision VM Guard: este pacote criptografado contém Highline. Baú Guerra 1.2.2 permanece no instalador comercial separado; não consta como pacote VMOD3 desta licença.");
                    }

                    string? gamePath = item.Game == "ETS2" ? ets : ats;
                    // Expected 64-bit game executable under the game root; null when the root is
                    // unknown.
                    string? gameExe = gamePath is null ? null : Path.Combine(gamePath, "bin", "win_x64", item.Game == "ETS2" ? "eurotrucks2.exe" : "amtrucks.exe");
                    bool needsGateMigration = Vm3PaidReleaseCompatibilityGate.Requires162Replacement(item, gameExe);
                    if (needsGateMigration)
                    {
                        lines.Add("Baú ETS2: release comprada é 1.61; atualização protegida 1.62 necessária. Licença e arquivos preservados.");
                    }

                    // A required version-gate migration takes priority over the hash result in the
                    // row text; otherwise the hash state picks the label.
                    packageState[item] = needsGateMigration
                        ? "ATUALIZAÇÃO 1.62 NECESSÁRIA • compra preservada"
                        : state == "SHA-256 OK" ? "Pacote criptografado • SHA-256 OK"
                        : state == "NÃO BAIXADO" ? "Pacote não baixado • BAIXAR"
                        : state == "ALTERADO / HASH NÃO CONFERE" ? "ALERTA: pacote adulterado • BAIXAR novamente"
                        : "Pacote inválido / caminho inseguro";
                }
                return (lines, packageState, ready, absent, failed);
            });
            // Only packages that already have a health row in the UI are updated; others appear
            // only in the report text.
            foreach (var item in audit.packageState)
                if (_modernPackageHealth.TryGetValue(item.Key, out var row)) row.Text = item.Value;
            string report = "VERIFICAÇÃO VMOD3 (somente leitura)\n" + online + "\n" + string.Join("\n", audit.lines) + $"\nPacotes válidos: {audit.ready} • ausentes/incompatíveis: {audit.absent} • erro de integridade/caminho: {audit.failed}" +
                "\nAssinatura e montagem do conteúdo: verificadas pelo Worker somente na ativação real.";
            if (_modernVerifyReport is not null) _modernVerifyReport.Text = report;
            // Status text depends only on revocation, not on the failure count.
            Vm3Status.Text = revoked ? "Sessão revogada pela VPS. Faça login novamente." : "Diagnóstico de proteção concluído. Confira os detalhes em Meus mods.";
            if (revoked) RefreshModernLibrary();
            // The event outcome is "session_revoked" on revocation, otherwise "review" if any
            // failure was counted, else "completed".
            WriteEvent("vmod3_readonly_audit", revoked ? "session_revoked" : audit.failed > 0 ? "review" : "completed");
        }
        catch (Exception exception)
        {
            // Any exception escaping the audit is reported as an incomplete check, never as
            // approval.
            if (_modernVerifyReport is not null)
                _modernVerifyReport.Text = $"Verificação incompleta ({SafeVm3Error(exception)}). A proteção não foi aprovada.";
            WriteEvent("vmod3_audit_incomplete", SafeVm3Error(exception));
        }
        finally
        {
            // Always runs, so a thrown audit cannot leave the busy flags set and block later
            // actions.
            _vm3AuditBusy = false;
            _vm3Busy = false;
            RefreshModernStatus();
        }
    }

    /// <summary>
    /// Returns true when a configured commercial worker passes its check. Otherwise true only if
    /// the QA variable equals "1" and a QA worker file with the exact expected SHA-256 is present.
    /// With a commercial worker configured, the QA path is never tried, and exceptions outside the
    /// filtered types propagate.
    /// </summary>
    private static bool Vm3V2EnrollmentPilotAvailable()
    {
        if (Vm3CommercialV2WorkerGate.CommercialWorkerConfigured)
        {
            try
            {
                Vm3CommercialV2WorkerGate.RequireCommercialWorker(AppDomain.CurrentDomain.BaseDirectory);
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return false;
            }
        }
        if (Environment.GetEnvironmentVariable("VMOD3_V2_SIGNED_QA") != "1")
            return false;
        string workerProof = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VMOD3.WorkerV2Proof.QA.exe");
        if (!File.Exists(workerProof)) return false;
        try
        {
            // This QA pattern intentionally requires the compile-time exact worker
            // package. It is not the commercial identity (that boundary is
            // Vm3CommercialV2WorkerGate).
            using FileStream stream = new(
                workerProof, FileMode.Open, FileAccess.Read, FileShare.Read);
            // ToHexString yields uppercase hex, and the comparison ignores case, so either casing
            // of the constant matches.
            return string.Equals(Convert.ToHexString(SHA256.HashData(stream)),
                "3DB1778E94A98C789BD53F004BC47E265D688F40F61680DABC17701771932234",
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return false;
        }
    }

    private async Task NativeEnrollDeviceV2Async(PasswordBox? stepUpBox,
        bool approveDeviceReplacement = false)
    {
        // Without a password box there is nothing to read, so the call does nothing.
        if (stepUpBox is null) return;
        if (!Vm3V2EnrollmentPilotAvailable())
        {
            // The box is cleared even when enrollment is disabled, so a typed password does not
            // linger.
            stepUpBox.Clear();
            SetNativeLoginState("Protecao V2 em homologacao. A transferencia nao esta habilitada.");
            return;
        }
        string accountPassword = stepUpBox.Password;
        // The password is copied out and the box cleared before any other check, so every early
        // return below leaves it empty.
        stepUpBox.Clear();
        // Same exclusion rules as the audit, plus login and remember-restore activity, so
        // enrollment cannot overlap another session operation.
        if (_vm3DeviceEnrollmentInProgress || _vm3NativeAuthenticating || _nativeRememberRestoreBusy
            || _vm3Busy || working || _vm3Session is not null || Volatile.Read(ref _vm3LaunchGate) != 0)
        {
            SetNativeLoginState("Finalize a sessao protegida antes de cadastrar o dispositivo.");
            return;
        }
        if (!CanRememberValidatedSession(_vm3NativeBearer, _vm3SessionBearer))
        {
            SetNativeLoginState("Entre primeiro na sua conta oficial ZenmeRex.");
            return;
        }
        if (VmGameRouting.IsGameRunning("ETS2") || VmGameRouting.IsGameRunning("ATS"))
        {
            SetNativeLoginState("Feche ETS2 e ATS antes de cadastrar este dispositivo.");
            return;
        }
        if (string.IsNullOrWhiteSpace(accountPassword))
        {
            SetNativeLoginState("Informe novamente a senha da sua conta para cadastrar o PC.");
            return;
        }
        // Bearer captured now so the code can detect, after the awaited begin call, whether the
        // login changed meanwhile.
        string validatedBearer = _vm3SessionBearer!;
        // Set just before the try so the finally block always clears it.
        _vm3DeviceEnrollmentInProgress = true;
        SetNativeLoginState("Verificando a senha e a identidade criptografica do PC...");
        try
        {
            using Vm3DeviceV2Proof device = new(null, true);
            Vm3DeviceV2EnrollmentClient enrollment = new();
            Vm3DeviceV2EnrollmentClient.IssuedChallenge challenge;
            challenge = approveDeviceReplacement
                ? await enrollment.BeginReplacementAsync(device, validatedBearer, accountPassword, default)
                : await enrollment.BeginAsync(device, validatedBearer, accountPassword, default);
            // A logout or account switch during the first network call aborts before the challenge
            // is completed.
            if (!CanRememberValidatedSession(_vm3NativeBearer, _vm3SessionBearer)
                || !string.Equals(validatedBearer, _vm3SessionBearer, StringComparison.Ordinal))
                throw new UnauthorizedAccessException("VMOD3_V2_LOGIN_CHANGED");
            // A game started during the first call also aborts, using the same unauthorized path.
            if (VmGameRouting.IsGameRunning("ETS2") || VmGameRouting.IsGameRunning("ATS"))
                throw new UnauthorizedAccessException("VMOD3_V2_GAME_STARTED");
            // A false result from the server completion is treated like a rejection.
            if (!await enrollment.CompleteIssuedChallengeAsync(
                    device, challenge, validatedBearer, default))
                throw new UnauthorizedAccessException("VMOD3_V2_SERVER_NOT_ACTIVE");
            SetNativeLoginState(approveDeviceReplacement
                ? "Licenca transferida e dispositivo V2 ativado com seguranca."
                : "Dispositivo cadastrado na loja oficial com chave segura do Windows.");
        }
        catch (UnauthorizedAccessException)
        {
            SetNativeLoginState("Cadastro nao autorizado. Verifique senha, compras e dispositivo.");
        }
        catch (HttpRequestException)
        {
            SetNativeLoginState("Sem resposta valida da loja. Nenhuma autorizacao foi liberada.");
        }
        catch (OperationCanceledException)
        {
            SetNativeLoginState("Cadastro cancelado por tempo limite. Tente novamente.");
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or System.Security.Cryptography.CryptographicException or InvalidDataException
            or JsonException or System.ComponentModel.Win32Exception or FormatException
            or ArgumentException or NotSupportedException)
        {
            // Exception types outside these filters are not caught here and propagate to the
            // caller after the finally block runs.
            SetNativeLoginState("Cadastro interrompido com seguranca. Nenhum mod foi liberado.");
        }
        finally
        {
            _vm3DeviceEnrollmentInProgress = false;
            // Re-applies the current status text now that the in-progress flag is cleared, falling
            // back to an empty string when there is no status control.
            SetNativeLoginState(_nativeLoginStatus?.Text ?? "");
        }
    }
}
