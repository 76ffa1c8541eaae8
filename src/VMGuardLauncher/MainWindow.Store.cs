/*
 * Runs the launcher's storefront and protected-content flow: the embedded WebView2 store is
 * created once, and each completed navigation on the official site triggers a purchase sync and a
 * login check. Script calls into the page are serialized by a semaphore and matched to their
 * replies by a per-call ticket. The sync result drives the entitlement labels and, for the product
 * in Sku, an automatic license activation. A native-login mode skips the web view for syncing and
 * bearer lookup. Shared flags keep these flows from overlapping and also hold the window open
 * while work is in progress.
 */
using System.Buffers;
using System.ComponentModel;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using BriteRen;

namespace VMGuardLauncher;

public partial class MainWindow
{
    /// <summary>
    /// Creates the web view at most once. _shopLoading covers the await gap so a second call during
    /// setup returns early. _shopReady stays false on failure, so a later call can retry.
    /// </summary>
    private async Task EnsureStoreAsync()
    {
        // Avoid resetting a successful/active storefront navigation simply because
        // the user changed sections. New-navigation setup is handled by navigation
        // events; an unloaded store starts the initialization once.
        if (_shopReady || _shopLoading) return;
        _shopLoading = true;
        try
        {
            // The store gets its own WebView2 user-data folder under Storage, which keeps its
            // cookies and local storage across runs.
            var userData = Path.Combine(Storage, "store_profile");
            Directory.CreateDirectory(userData);
            var env = await CoreWebView2Environment.CreateAsync(null, userData);
            await StoreWeb.EnsureCoreWebView2Async(env);
            StoreWeb.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // Every popup is suppressed inside the web view; only absolute https targets are
            // handed to Url, and anything else is dropped.
            StoreWeb.CoreWebView2.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps) Url(uri.ToString());
            };
            // Runs after every navigation. Only official-site pages trigger the sync and the login
            // check; a page on any other non-empty host is treated as the payment step.
            StoreWeb.NavigationCompleted += async (_, _) =>
            {
                var uri = StoreWeb.Source;
                if (IsOfficialSite(uri))
                {
                    if (uri != null && uri.AbsolutePath.StartsWith("/checkout/", StringComparison.OrdinalIgnoreCase))
                        ShopStatus.Text = "Retorno do pagamento recebido. Conferindo liberação na VPS...";
                    await SyncPurchasesInternalAsync();
                    await ObserveStoreLoginAsync();
                }
                else if (uri != null && uri.Host.Length > 0)
                    ShopStatus.Text = "Pagamento no provedor oficial. Após concluir, volte à vitrine e sincronize.";
            };
            // Set before Navigate because SyncPurchasesInternalAsync and ObserveStoreLoginAsync
            // both return early unless _shopReady is true, and the first NavigationCompleted would
            // otherwise be ignored.
            _shopReady = true;
            StoreWeb.CoreWebView2.Navigate(StoreHome);
            ShopStatus.Text = "Loja oficial conectada. Faça login para comprar; os direitos são sincronizados pela VPS.";
        }
        catch (Exception ex)
        {
            // Only IOException is swallowed while writing the diagnostic log, so a failed log
            // write does not hide the status message below.
            try { File.WriteAllText(Path.Combine(Storage, "webview_initialization_qa.log"), ex.ToString()); } catch (IOException) { /* QA diagnostics are best-effort */ }
            ShopStatus.Text = "Não foi possível carregar a loja integrada: " + ex.Message + " — use o botão para abrir no navegador.";
        }
        finally { _shopLoading = false; }
    }

    /// <summary>
    /// The sync runs only after the store has loaded; otherwise opening the tab just shows it and
    /// refreshes prices.
    /// </summary>
    private async void Loja_Click(object sender, RoutedEventArgs e)
    {
        ShowTab(PageLoja, NavLoja);
        await RefreshShopPricesAsync();
        if (_shopReady) await SyncPurchasesInternalAsync();
    }

    /// <summary>
    /// The branches are ordered: the modern form without a valid native token sends the user to the
    /// account page first. Native mode syncs purchases and then VMOD3 ownership. An unloaded store
    /// is only initialized, and its NavigationCompleted handler performs the sync.
    /// </summary>
    private async void SyncPurchases_Click(object sender, RoutedEventArgs e)
    {
        if (_modernLoginForm != null && !SafeNativeToken(_vm3NativeBearer))
        {
            ModernSelect("account", false);
            if (_modernAccountStatus != null) _modernAccountStatus.Text = "Entre com e-mail e senha da conta para sincronizar seus mods.";
            return;
        }
        if (_vm3NativeLoginMode)
        {
            try { await SyncNativePurchasesAsync(); }
            catch (Exception) { ShopStatus.Text = "Não foi possível consultar as compras agora."; }
            await SyncOwnedVm3Async();
            return;
        }
        if (!_shopReady)
        {
            ShowShopOverlay("Entre na sua conta para sincronizar os produtos comprados.");
            await EnsureStoreAsync();
        }
        else { await SyncPurchasesInternalAsync(); await SyncOwnedVm3Async(); }
    }

    /// <summary>
    /// Runs js inside a wrapper that defines ticket and waits for the page to post back a message
    /// carrying that ticket. Returns null when the store is not on the official site or no reply
    /// arrives within 18 seconds. The caller owns and disposes the returned document.
    /// </summary>
    private async Task<JsonDocument?> SiteRequestAsync(string js)
    {
        if (!_shopReady || !IsOfficialSite(StoreWeb.Source)) return null;
        // The semaphore lets only one script request run at a time. It is released in the finally
        // block, including when ExecuteScriptAsync throws.
        await _storeRequests.WaitAsync();
        // The ticket is a 32-character hex string ("N" format). RunContinuationsAsynchronously
        // keeps the awaiting code from running inside the WebMessageReceived callback.
        var ticket = Guid.NewGuid().ToString("N"); var result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        void handler(object? _, CoreWebView2WebMessageReceivedEventArgs msg)
        {
            // A message completes the request only if it is a JSON object whose vmguard_request
            // equals this ticket, so replies to other calls and unrelated page messages are
            // ignored.
            try { using var doc = JsonDocument.Parse(msg.WebMessageAsJson); if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("vmguard_request", out var value) && value.ValueKind == JsonValueKind.String && value.GetString() == ticket) result.TrySetResult(msg.WebMessageAsJson); }
            catch (JsonException) { /* Ignore unrelated host messages. */ }
        }
        StoreWeb.CoreWebView2.WebMessageReceived += handler;
        try
        {
            // The ticket is inserted through JsonSerializer so it lands as a quoted JavaScript
            // string literal. The appended "return true" makes ExecuteScriptAsync finish at once;
            // the real answer arrives later through postMessage.
            var script = "(function(){const ticket=" + JsonSerializer.Serialize(ticket) + ";" + js + ";return true;})()";
            await StoreWeb.CoreWebView2.ExecuteScriptAsync(script);
            // On timeout the handler is still detached in finally, so a late reply has no effect.
            if (await Task.WhenAny(result.Task, Task.Delay(TimeSpan.FromSeconds(18))) != result.Task) return null;
            return JsonDocument.Parse(await result.Task);
        }
        finally { StoreWeb.CoreWebView2.WebMessageReceived -= handler; _storeRequests.Release(); }
    }

    /// <summary>
    /// _syncingShop keeps overlapping calls from the navigation handler, the button and the login
    /// observer from running together. The sync button is disabled for the same span.
    /// </summary>
    private async Task SyncPurchasesInternalAsync()
    {
        if (_vm3NativeLoginMode) { await SyncNativePurchasesAsync(); return; }
        if (_syncingShop || !_shopReady || !IsOfficialSite(StoreWeb.Source)) return;
        _syncingShop = true; SyncButton.IsEnabled = false;
        try
        {
            // The page script reads the stored access token, posts to the sync endpoint with
            // cookies, and merges the HTTP status into the JSON it posts back. A network failure
            // still replies, with status 0, so the call does not wait out the 18-second timeout.
            using var response = await SiteRequestAsync("const t=sessionStorage.getItem('vm_access_token')||localStorage.getItem('vm_access_token');fetch('/api/vmguard/launcher/sync',{\r\n                method:'POST',credentials:'include',cache:'no-store',\r\n                headers:{'Content-Type':'application/json','X-VMGuard-Client':'1',...(t?{Authorization:'Bearer '+t}:{})},body:'{}'\r\n              }).then(async r=>{\r\n                const data=await r.json();\r\n                window.chrome.webview.postMessage(Object.assign({vmguard_request:ticket,status:r.status},data))\r\n              }).catch(()=>window.chrome.webview.postMessage({\r\n                vmguard_request:ticket,ok:false,status:0,error:'network_unavailable'\r\n              }))");
            if (response == null) { ShopOwned.Text = "A sincronização demorou demais. Confira sua conexão."; return; }
            var root = response.RootElement;
            // Anything other than a literal JSON true in ok counts as not confirmed. For example,
            // status 401 asks the user to log in, 403 reports an unauthorized session, and 0 or a
            // missing status falls to the generic message.
            if (!root.TryGetProperty("ok", out var okProperty) || okProperty.ValueKind != JsonValueKind.True)
            {
                var status = root.TryGetProperty("status", out var statusProperty) && statusProperty.TryGetInt32(out var parsed) ? parsed : 0;
                ShopOwned.Text = status switch { 401 => "Faça login no site dentro da loja para sincronizar.", 403 => "Sessão não autorizada pela VPS.", _ => "VPS ainda não confirmou esta sessão." };
                ShopStatus.Text = "Loja conectada ao site. Apenas compras aprovadas liberam a licença."; return;
            }
            var paidSkus = Array.Empty<string>();
            // Non-string array items are skipped and null strings become empty, so a malformed
            // list yields fewer SKUs instead of throwing.
            if (root.TryGetProperty("owned_skus", out var owned) && owned.ValueKind == JsonValueKind.Array) paidSkus = owned.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").ToArray();
            ApplyShopEntitlements(paidSkus);
            var cegonha = paidSkus.Contains(Sku, StringComparer.OrdinalIgnoreCase);
            var loading = paidSkus.Contains("vm_loading", StringComparer.OrdinalIgnoreCase);
            var collision = paidSkus.Contains("vm_collision", StringComparer.OrdinalIgnoreCase);
            ShopOwned.Text = "Seus direitos: Cegonha " + (cegonha ? "LIBERADA" : "não liberada") + " | Baú " + (loading ? "LIBERADO" : "não liberado") + " | Collision " + (collision ? "LIBERADO" : "não liberado");
            ShopStatus.Text = cegonha ? "Compra confirmada na VPS. Conferindo a ativação neste computador." : "Escolha um produto e conclua o pagamento. O acesso só será liberado após aprovação.";
            // Activation is attempted only when Sku is owned, this PC is not yet authorized, and
            // no activation is in progress.
            if (cegonha && !authorized && !working && root.TryGetProperty("cegonha_license_key", out var key) && key.ValueKind == JsonValueKind.String)
            {
                var value = key.GetString() ?? "";
                // The key must start with "VM-" and be at most 32 characters; a key such as
                // VM-AB12-CD34-EF56-GH78 has 22.
                if (value.StartsWith("VM-", StringComparison.Ordinal) && value.Length <= 32) await ActivateShopLicenseAsync(value);
            }
            if (cegonha && authorized) { EtsInstallState.Text = "Compra confirmada na VPS. Sincronize a biblioteca protegida."; AtsInstallState.Text = "Compra confirmada na VPS. Pacote ATS VMOD3 sujeito a homologação."; }
        }
        catch (Exception ex) { ShopStatus.Text = "Não foi possível sincronizar agora (" + ex.GetType().Name + "). Tente novamente."; }
        finally { _syncingShop = false; SyncButton.IsEnabled = true; }
    }

    /// <summary>
    /// working is raised and ApplyAuth runs before the request, so the UI reflects the busy state
    /// and the window cannot close mid-activation. authorized is set only after RequestLicense and
    /// ActivationStorage.Save both succeed.
    /// </summary>
    private async Task ActivateShopLicenseAsync(string key)
    {
        working = true; ApplyAuth();
        try { ActivationStorage.Save(await RequestLicense(key)); RememberCommercialKey(key); authorized = true; maskedLicense = Mask(key); LicenseKey.Clear(); ActivationStatus.Text = "Compra reconhecida e licença assinada pela VPS: " + maskedLicense; SideLicenseStatus.Text = "Conectado • " + maskedLicense; TopStatus.Text = "Compra liberada"; ShopStatus.Text = "Compra aprovada: Cegonha desbloqueada neste PC após validação da VPS."; WriteEvent("shop_entitlement_activated", Sku); }
        catch (Exception ex) { ShopStatus.Text = "Compra localizada, mas a ativação deste PC foi recusada: " + ClassifyError(ex) + ". Confira sua licença na área do cliente."; WriteEvent("shop_activation_denied", ClassifyError(ex)); }
        finally { working = false; ApplyAuth(); }
    }

    private static bool AllowedCheckout(Uri uri)
    {
        if (uri.Scheme != Uri.UriSchemeHttps) return false;
        var host = uri.Host.ToLowerInvariant();
        return host is "loja.example" or "www.loja.example" or "mercadopago.com.br" || host.EndsWith(".mercadopago.com.br", StringComparison.Ordinal) || host == "mercadopago.com" || host.EndsWith(".mercadopago.com", StringComparison.Ordinal) || host == "mpago.la";
    }

    /// <summary>
    /// Opens a saved checkout link if there is one, otherwise the store home, and only when
    /// AllowedCheckout accepts it.
    /// </summary>
    private void StoreExternal_Click(object sender, RoutedEventArgs e) { var value = _checkoutLink ?? StoreHome; if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && AllowedCheckout(uri)) Url(value); }

    /// <summary>
    /// Returns true only on full success; every failure throws. The steps run in order: format
    /// check, HTTP activation, receipt validation that yields a content key, then a device-signed
    /// session frame written to a local named pipe. The content key is zeroed in the finally block
    /// whatever the outcome.
    /// </summary>
    private async Task<bool> ValidateVmLoadingAndAttachAsync(string key, string source)
    {
        if (!VmLoadingAttachEnabled) throw new InvalidOperationException("Integração VM Loading desativada: ambiente QA não habilitado.");
        // Requires "VM" followed by exactly four groups of a dash and four uppercase letters or
        // digits, for example VM-AB12-CD34-EF56-GH78.
        if (!Regex.IsMatch(key, "^VM(?:-[A-Z0-9]{4}){4}$")) throw new InvalidDataException("Chave comercial inválida.");

        using var device = DeviceIdentity.OpenOrCreateBoundKey();
        using var issuer = Issuer();
        // 16 random bytes become a 32-character lowercase hex correlation id.
        var correlation = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // The environment variable overrides the built-in endpoint when it is set.
        using var response = await http.PostAsJsonAsync(Environment.GetEnvironmentVariable("VMG_LOADING_ACTIVATE_ENDPOINT") ?? VmLoadingEndpoint, new
        {
            product_id = VmLoadingProduct,
            tier_id = "vm_loading",
            channel = VmLoadingChannel,
            client_version = VmLoadingClientVersion,
            release_id = VmLoadingRelease,
            license_key = key,
            device_id = DeviceIdentity.LegacyBuild93Hash(),
            device_public_key = Convert.ToBase64String(device.ExportSubjectPublicKeyInfo()),
            correlation_id = correlation
        });
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) throw new UnauthorizedAccessException("VPS VM Loading recusou a ativação.");
        var receipt = JsonSerializer.Deserialize<VmLoadingReceipt>(body) ?? throw new CryptographicException("Recibo VM Loading vazio.");
        // The receipt is checked against the expected product and release, the issuer, the device
        // key and the current UTC time before the content key is released.
        var contentKey = receipt.ValidateAndUnwrap(VmLoadingProduct, VmLoadingRelease, issuer, device, DateTime.UtcNow);
        try
        {
            var policy = RequiredQaPath("VMG_V12_POLICY_PATH_QA");
            var sourcePath = RequiredQaPath("VMG_V12_SOURCE_PATH_QA");
            var shell = RequiredQaPath("VMG_V12_SHELL_PATH_QA");
            // A new 64-hex-character session id per attach; it is passed to ParseResponse below
            // with the pipe reply.
            var sessionId = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            var unsigned = new Dictionary<string, string>(StringComparer.Ordinal) {
                ["protocol"] = "VMG-PIPE-1",
                ["session_id"] = sessionId,
                ["product_id"] = receipt.ProductId,
                ["release_id"] = receipt.ReleaseId,
                ["license_id"] = receipt.LicenseId,
                ["expires_at"] = receipt.ExpiresAt,
                ["device_id"] = DeviceIdentity.LegacyBuild93Hash(),
                ["content_key_b64"] = Convert.ToBase64String(contentKey),
                ["device_public_key_b64"] = Convert.ToBase64String(device.ExportSubjectPublicKeyInfo()),
                ["device_signature_b64"] = "pending",
                ["receipt_signature_b64"] = receipt.Signature,
                ["policy_path"] = policy,
                ["source_path"] = sourcePath,
                ["shell_path"] = shell,
                ["expected_regions"] = Environment.GetEnvironmentVariable("VMG_V12_EXPECTED_REGIONS_QA") ?? "153"
            };
            // The device signs the canonical form of the dictionary while the signature field
            // still holds "pending", and the result then replaces that field. Changing any entry
            // after this line would leave the signature covering different content.
            unsigned["device_signature_b64"] = Convert.ToBase64String(device.SignData(VmLoadingPipeFrame.CanonicalSession(unsigned), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
            var frame = VmLoadingPipeFrame.Build(unsigned);
            var pipeName = Environment.GetEnvironmentVariable("VMG_V12_RC1_PIPE_NAME") ?? "ZenmeRex.VMGuard.RC1.v1";
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // One 5-second token covers connecting, writing, flushing and reading, so all four
            // share a single budget.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await pipe.ConnectAsync(timeout.Token);
            await pipe.WriteAsync(frame, timeout.Token);
            await pipe.FlushAsync(timeout.Token);
            var rented = ArrayPool<byte>.Shared.Rent(8192);
            try
            {
                // A single read of up to 8192 bytes is taken as the whole reply.
                var read = await pipe.ReadAsync(rented.AsMemory(0, rented.Length), timeout.Token);
                VmLoadingPipeFrame.ParseResponse(rented.AsSpan(0, read).ToArray(), sessionId);
            }
            finally { ArrayPool<byte>.Shared.Return(rented, true); }
            WriteEvent("vm_loading_session_attached", source);
            return true;
        }
        finally { CryptographicOperations.ZeroMemory(contentKey); }
    }

    /// <summary>
    /// Throws FileNotFoundException when the variable is unset, blank or names a missing file;
    /// otherwise returns the absolute path.
    /// </summary>
    private static string RequiredQaPath(string variable)
    {
        var value = Environment.GetEnvironmentVariable(variable);
        if (string.IsNullOrWhiteSpace(value) || !File.Exists(value)) throw new FileNotFoundException("Artefato QA VM Loading ausente: " + variable);
        return Path.GetFullPath(value);
    }

    /// <summary>
    /// Registers close guards and cleanup, then recovers interrupted legacy migrations for games
    /// that are not running. RefreshGames runs at the end even when recovery fails.
    /// </summary>
    private void InitVm3ProtectedDelivery()
    {
        Closing += (_, args) =>
        {
            // Closing is refused while a launch, VMOD3 work or an activation is in progress; the
            // window is restored so the message is visible.
            if (Volatile.Read(ref _vm3LaunchGate) != 0 || _vm3Busy || working)
            {
                args.Cancel = true;
                WindowState = WindowState.Normal;
                Vm3Status.Text = "Sincronização ou ativação protegida em andamento. Aguarde a conclusão antes de fechar.";
                return;
            }
            var process = _vm3Session?.GameProcess;
            if (process != null)
            {
                try
                {
                    // Refresh updates the cached process state before HasExited is read. If the
                    // state cannot be read (Win32Exception), closing is refused;
                    // InvalidOperationException lets the close go ahead.
                    process.Refresh();
                    if (!process.HasExited)
                    {
                        args.Cancel = true;
                        WindowState = WindowState.Normal;
                        Vm3Status.Text = "Feche ETS2/ATS antes de encerrar o VM Guard: a montagem VMOD3 está em uso.";
                    }
                }
                catch (Win32Exception) { args.Cancel = true; }
                catch (InvalidOperationException) { }
            }
        };
        // The bearer is dropped and the session disposed after the window closes; disposal errors
        // are swallowed so shutdown continues.
        Closed += (_, _) =>
        {
            _vm3SessionBearer = null;
            try { _vm3Session?.Dispose(); }
            catch { /* Shutdown must not be blocked by isolated runtime cleanup. */ }
            _vm3Session = null;
        };
        Vm3Status.Text = "Conecte sua conta na Loja e sincronize as compras oficiais.";
        try
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriteRen-BR", "legacy-migration-backups");
            // Recovery runs only when at least one pending marker file exists in the backup
            // folder.
            if (Directory.Exists(root) && Directory.EnumerateFiles(root, "*.pending.json").Any())
            {
                var games = new[] { ("ETS2", "Euro Truck Simulator 2"), ("ATS", "American Truck Simulator") };
                using var legacy = new Vm3LegacyMigrationTransaction(null);
                foreach (var (internalName, folderName) in games)
                {
                    // A running game is skipped, leaving its mods folder untouched until a later
                    // start.
                    if (VmGameRouting.IsGameRunning(internalName)) continue;
                    var mods = FindModFolder(folderName);
                    if (Directory.Exists(mods)) legacy.RecoverPending(mods);
                }
            }
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not its message.
            WriteEvent("vm3_legacy_recovery_blocked", ex.GetType().Name);
            Vm3Status.Text = "Uma instalação antiga precisa ser recuperada com segurança.";
        }
        RefreshGames();
    }

    /// <summary>
    /// dispatcher.InvokeAsync returns the cookie task wrapped in a dispatcher operation. The first
    /// WaitAsync waits for the dispatch and the second for the WebView2 work, both against one
    /// 8-second deadline. When it expires an OperationCanceledException is thrown.
    /// </summary>
    private static async Task<string?> GetBoundedStoreBearerAsync(Dispatcher dispatcher, Func<Task<string?>> getCookie)
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        // A single CancellationToken governs both dispatch and WebView2 work.
        return await (await dispatcher.InvokeAsync(getCookie).Task.WaitAsync(deadline.Token)).WaitAsync(deadline.Token);
    }

    /// <summary>
    /// A null or whitespace expected value never matches, so two missing sessions do not count as
    /// the same. The comparison is ordinal and case-sensitive.
    /// </summary>
    private static bool IsSameActiveStoreSession(string? expected, string? current) =>
        !string.IsNullOrWhiteSpace(expected) && string.Equals(expected, current, StringComparison.Ordinal);
    /// <summary>
    /// Leading dots are removed and the name lowercased, so a cookie scoped to a dot-prefixed
    /// domain still matches.
    /// </summary>
    private static bool IsOfficialCookieDomain(string? domain) => domain?.TrimStart('.').ToLowerInvariant() is "loja.example" or "www.loja.example";

    /// <summary>
    /// Returns a bearer or null. Native mode uses only the native token. Otherwise the page's
    /// stored access token is tried first, then an HttpOnly secure session cookie from either
    /// official host.
    /// </summary>
    private async Task<string?> GetOfficialVm3BearerAsync()
    {
        if (_vm3NativeLoginMode)
        {
            return SafeNativeToken(_vm3NativeBearer) ? _vm3NativeBearer : null;
        }
        if (!_shopReady || StoreWeb.CoreWebView2 is null || !IsOfficialSite(StoreWeb.Source)) return null;
        // The script verifies its own active host and never trusts another origin.
        var json = await StoreWeb.CoreWebView2.ExecuteScriptAsync("(() => { try { const host=location.hostname.toLowerCase(); if(location.protocol!=='https:' || (host!=='loja.example' && host!=='www.loja.example')) return null; return sessionStorage.getItem('vm_access_token')||localStorage.getItem('vm_access_token')||null; } catch { return null; } })()");
        // ExecuteScriptAsync returns JSON, so a script result of null deserializes to a null
        // string.
        var token = JsonSerializer.Deserialize<string>(json);
        // A token is accepted only at 21 to 8191 characters with no control or whitespace
        // characters.
        if (!string.IsNullOrWhiteSpace(token) && token!.Length is > 20 and < 8192 && !token.Any(char.IsControl) && !token.Any(char.IsWhiteSpace)) return token;

        // On the customer area path the cookie fallback is skipped and the caller gets null.
        if (StoreWeb.Source?.AbsolutePath.TrimEnd('/') == "/cliente") return null;

        var cookies = StoreWeb.CoreWebView2.CookieManager;
        foreach (var url in new[] { "https://loja.example/", "https://www.loja.example/" })
        {
            foreach (var cookie in await cookies.GetCookiesAsync(url))
            {
                if (cookie.Name == "vm_intl_session" && cookie.IsHttpOnly && cookie.IsSecure && IsOfficialCookieDomain(cookie.Domain) &&
                    cookie.Value is { Length: > 20 and < 8192 })
                    return cookie.Value;
            }
        }
        return null;
    }

    /// <summary>
    /// Reacts only when the observed token changes, so repeated navigations with the same login do
    /// nothing. _vm3LoginPollBusy and the busy flags stop it from overlapping syncs, launches or
    /// activations.
    /// </summary>
    private async Task ObserveStoreLoginAsync()
    {
        if (_vm3NativeLoginMode) return;
        if (!_shopReady || _vm3LoginPollBusy || _vm3Busy || working || Volatile.Read(ref _vm3LaunchGate) != 0 || !IsOfficialSite(StoreWeb.Source)) return;
        _vm3LoginPollBusy = true;
        try
        {
            var token = await GetOfficialVm3BearerAsync();
            if (string.Equals(token, _vm3ObservedLoginToken, StringComparison.Ordinal)) return;
            // The token is recorded before syncing, so a later navigation with the same token will
            // not trigger this path again.
            _vm3ObservedLoginToken = token;
            if (string.IsNullOrWhiteSpace(token))
            {
                _vm3SessionBearer = null;
                _vm3Owned.Clear();
                Vm3ProductsCombo.ItemsSource = null;
                ApplyShopEntitlements([]);
                ShopOwned.Text = "Entre na conta para consultar suas compras.";
                Vm3Status.Text = "Conta desconectada. Instalações protegidas bloqueadas.";
                if (_modernAccountStatus != null) _modernAccountStatus.Text = "Faça login na área oficial para carregar seus mods.";
                RefreshModernLibrary();
                return;
            }
            if (_modernAccountStatus != null) _modernAccountStatus.Text = "Login detectado. Validando seus produtos com a loja...";
            await SyncPurchasesInternalAsync();
            await SyncOwnedVm3Async();
            // Success is judged by whether the VMOD3 sync set _vm3SessionBearer.
            if (_modernAccountStatus != null) _modernAccountStatus.Text = _vm3SessionBearer != null ? "Conta validada. Consulte seus mods na biblioteca." : "A loja ainda não confirmou a sessão VMOD3. Tente sincronizar novamente.";
        }
        catch (Exception ex)
        {
            if (_modernAccountStatus != null) _modernAccountStatus.Text = "Não foi possível validar o login (" + SafeVm3Error(ex) + ").";
        }
        finally { _vm3LoginPollBusy = false; }
    }

    private void Vm3ProductsCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        RefreshGames();
        // The status line changes only when the selection is a Vm3OwnedPackage; a cleared
        // selection leaves the previous text.
        if (Vm3ProductsCombo.SelectedItem is Vm3OwnedPackage pkg) Vm3Status.Text = "Produto selecionado: " + pkg.Name + " | " + pkg.Game + " | Pacote protegido, sem extração de .scs.";
    }

    private async void Vm3Sync_Click(object sender, RoutedEventArgs e) => await SyncOwnedVm3Async();
}
