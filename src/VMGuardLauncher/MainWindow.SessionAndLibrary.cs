/*
 * Builds the account and library side of the launcher window: a panel for the free multiplayer
 * pack with a streamed, size-capped, SHA-256-checked download, a bulk update of protected mods
 * already installed, remembered-login restore, logout, a timer that resyncs ownership, and the
 * rules that enable install buttons. The methods share busy flags (working, _vm3Busy,
 * _vm3NativeAuthenticating, _nativeRememberRestoreBusy, _vm3LaunchGate and others) and check them
 * before acting, so they back off while another account, install or launch step is in progress.
 * Two bearers are kept: _vm3NativeBearer comes from login or restore, and _vm3SessionBearer is set
 * once SyncOwnedVm3Async has validated it. Restore runs in order: set the login bearer, sync
 * ownership, check the session bearer, then sync shop purchases.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Media;
using BriteRen.Vmod3;
using BriteRen;

namespace VMGuardLauncher
{
    public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        /// <summary>
        /// Keeps the status text block in _modernMpDownloadStatus so the download can write
        /// progress and errors there. Passes the button to the handler so it can be disabled for
        /// the length of a download.
        /// </summary>
        private FrameworkElement CreateModernMultiplayerPackPanel()
        {
            var stack = new StackPanel();
            stack.Children.Add(ModernText("Pack Multiplayer 1.0 - ZenmeRex", 17, true, "#A5E9FF", true));
            stack.Children.Add(new Border { Height = 6 });
            stack.Children.Add(ModernText("Free ETS2 Convoy visual compatibility pack for owners of at least one active ZenmeRex product. No purchase required.", 12, false, "#DCCCEB", true));
            stack.Children.Add(new Border { Height = 10 });
            var download = ModernButton("DOWNLOAD MULTIPLAYER PACK", "#397CAC", "#FFFFFF", 42);
            download.HorizontalAlignment = HorizontalAlignment.Left;
            download.MinWidth = 235;
            download.Click += async (_, _) => await DownloadModernMultiplayerPackAsync(download);
            stack.Children.Add(download);
            stack.Children.Add(new Border { Height = 7 });
            _modernMpDownloadStatus = ModernText("Login required. Saves the .scs file to Downloads. ETS2 only.", 11, false, "#C7BBDB", true);
            stack.Children.Add(_modernMpDownloadStatus);
            var panel = ModernPanel(stack, "#172035", "#365777", 15, new Thickness(18));
            panel.Margin = new Thickness(0, 0, 0, 14);
            return panel;
        }

        private async Task DownloadModernMultiplayerPackAsync(Button button)
        {
            // Guards against a second download while one runs. The flag is set only after the
            // token check, so a refused attempt never leaves it stuck.
            if (_modernMpDownloadActive) return;
            var bearer = _vm3SessionBearer;
            // A missing or malformed bearer sends no request. It shows a message and switches to
            // the account page instead.
            if (!SafeNativeToken(bearer))
            {
                if (_modernMpDownloadStatus != null) _modernMpDownloadStatus.Text = "Sign in to your account before downloading.";
                ModernSelect("account", true);
                return;
            }
            _modernMpDownloadActive = true;
            button.IsEnabled = false;
            string? temp = null;
            try
            {
                const string url = "https://zenmerex.com/api/direct-products/vm_multiplayer_pack/1.0/download";
                // Uses its own client with a 20-minute timeout. ResponseHeadersRead lets the body
                // be streamed through the hash and into the file, not buffered whole in memory.
                using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                using var response = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
                // These status codes become InvalidOperationException messages. The catch below
                // shows them as the status text.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) throw new InvalidOperationException("Sign in again to download the pack.");
                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden) throw new InvalidOperationException("An active ZenmeRex purchase is required.");
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException("The pack download is temporarily unavailable (HTTP " + (int)response.StatusCode + ").");
                // A declared Content-Length must equal ModernMpSize exactly. A response without
                // the header still passes here and is checked byte by byte while streaming.
                if (response.Content.Headers.ContentLength is long declared && declared != ModernMpSize) throw new InvalidDataException("Pack size mismatch. Download stopped.");
                Directory.CreateDirectory(Downloads);
                // Picks the first free name: the base name, then a _1.0 suffix, then a local
                // yyyyMMdd_HHmmss stamp. If even that name exists, File.Move without overwrite
                // throws IOException, which the catch reports.
                string target = Path.Combine(Downloads, "PackMultiplayerZenmeRex.scs");
                if (File.Exists(target)) target = Path.Combine(Downloads, "PackMultiplayerZenmeRex_1.0.scs");
                if (File.Exists(target)) target = Path.Combine(Downloads, "PackMultiplayerZenmeRex_1.0_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".scs");
                // The partial file gets a random GUID name in the same Downloads folder, so the
                // final move is a rename on one volume. FileMode.CreateNew refuses to reuse an
                // existing file.
                temp = Path.Combine(Downloads, ".vmguard-mp-" + Guid.NewGuid().ToString("N") + ".part");
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, FileOptions.Asynchronous))
                {
                    await using var source = await response.Content.ReadAsStreamAsync();
                    var buffer = new byte[131072];
                    long total = 0;
                    int lastPercent = -1;
                    int read;
                    // Each chunk is counted, size-checked, hashed and then written, so the hash
                    // covers exactly the bytes on disk.
                    while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length))) > 0)
                    {
                        total += read;
                        // Stops as soon as the stream runs past the expected size, so a server
                        // that sent no Content-Length cannot fill the disk.
                        if (total > ModernMpSize) throw new InvalidDataException("PACK_SIZE_EXCEEDED");
                        hash.AppendData(buffer.AsSpan(0, read));
                        await output.WriteAsync(buffer.AsMemory(0, read));
                        // Progress updates only when the value crosses a 5% band. For example,
                        // with lastPercent at -1, -1/5 truncates to 0, so 0–4% shows nothing, 5%
                        // shows, and 7% is skipped because 7/5 equals 5/5.
                        int percent = (int)(100L * total / ModernMpSize);
                        if (percent / 5 != lastPercent / 5)
                        {
                            lastPercent = percent;
                            if (_modernMpDownloadStatus != null) _modernMpDownloadStatus.Text = "Downloading pack: " + percent + "%";
                        }
                    }
                    await output.FlushAsync();
                    // Both the exact byte count and the digest must match. Convert.ToHexString
                    // returns uppercase hex and == compares ordinally, so ModernMpDigest has to be
                    // uppercase hex to match.
                    if (total != ModernMpSize || Convert.ToHexString(hash.GetHashAndReset()) != ModernMpDigest)
                        throw new InvalidDataException("The file did not pass integrity verification.");
                }
                // The move runs after the using block has closed the file. Clearing temp stops the
                // finally block from deleting the finished download.
                File.Move(temp, target);
                temp = null;
                if (_modernMpDownloadStatus != null) _modernMpDownloadStatus.Text = "Download complete and SHA-256 verified: " + target;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or TaskCanceledException)
            {
                // Only the filtered exception types are shown as status text; others are not
                // caught here.
                if (_modernMpDownloadStatus != null) _modernMpDownloadStatus.Text = ex.Message;
            }
            finally
            {
                // On any failure the partial file is removed. Errors while deleting are ignored so
                // that the flag and button are still restored.
                if (temp != null) { try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
                _modernMpDownloadActive = false;
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Applies only to ETS2 packages. When etsRoot is null, a null executable path is passed to
        /// the compatibility gate, which decides the result.
        /// </summary>
        private bool IsOutdatedPaidBaU(Vm3OwnedPackage package)
        {
            if (package == null || package.Game != "ETS2") return false;
            var executable = etsRoot == null ? null : Path.Combine(etsRoot, "bin", "win_x64", "eurotrucks2.exe");
            return Vm3PaidReleaseCompatibilityGate.Requires162Replacement(package, executable);
        }
        private async Task UpdateInstalledProtectedModsAsync()
        {
            // Returns silently without a summary if any other account, install, session or launch
            // step is active, or if the bearer is malformed.
            if (_modernUpdateBusy || _vm3Busy || working || _vm3Session != null || _vm3AuditBusy ||
                !SafeNativeToken(_vm3SessionBearer) || Volatile.Read(ref _vm3LaunchGate) != 0)
            {
                return;
            }
            _modernUpdateBusy = true;
            _modernUpdateSummary = null;
            if (_modernUpdateButton != null)
            {
                _modernUpdateButton.IsEnabled = false;
            }

            try
            {
                // Resyncs ownership first so eligibility uses fresh data. If the resync leaves no
                // valid session bearer, the run stops with a sign-in message.
                await SyncOwnedVm3Async().ConfigureAwait(true);
                if (!SafeNativeToken(_vm3SessionBearer))
                {
                    _modernUpdateSummary = "Não foi possível verificar sua conta. Entre novamente.";
                    return;
                }

                // Only valid, supported releases that already have a recorded install receipt are
                // considered, so products never installed are left untouched.
                var eligible = _vm3Owned
                    .Where(p => Vm3ProtectionReview.ValidRelease(p) &&
                                ModernVariantSupported(p.ProductId, p.Game) &&
                                Vm3ActualInstallReceipt.HasRecordedInstallation(p.Game, p.ProductId))
                    .ToArray();
                if (eligible.Length == 0)
                {
                    _modernUpdateSummary =
                        "Nenhum mod previamente instalado. Use INSTALAR ao lado do produto desejado.";
                    return;
                }

                // Every eligible product that is reached lands in exactly one of these four
                // counts.
                int updated = 0, already = 0, blocked = 0, failed = 0;
                foreach (var product in eligible)
                {
                    var root = product.Game == "ETS2" ? etsRoot : atsRoot;
                    // A product is counted as blocked when its game folder is unknown or the game
                    // is running, since installing then is refused.
                    if (string.IsNullOrWhiteSpace(root) || VmGameRouting.IsGameRunning(product.Game))
                    {
                        blocked++;
                        continue;
                    }
                    var executable = Path.Combine(root, "bin", "win_x64",
                        VmGameRouting.BinaryName(product.Game));
                    // A product is also blocked when the executable is not the exact expected
                    // binary, or when the compatibility gate demands a replacement release.
                    if (!VmGameRouting.IsExactGameExecutable(executable, product.Game) ||
                        Vm3PaidReleaseCompatibilityGate.Requires162Replacement(product, executable))
                    {
                        blocked++;
                        continue;
                    }
                    // A local receipt that already matches this release and executable means
                    // nothing needs downloading.
                    if (Vm3ActualInstallReceipt.IsInstalledLocal(product, executable))
                    {
                        already++;
                        continue;
                    }

                    // The result is judged by rechecking the receipt after preparation, not by the
                    // call's return, so a silent failure counts as failed.
                    await PrepareProtectedPackageAsync(product).ConfigureAwait(true);
                    if (Vm3ActualInstallReceipt.IsInstalledLocal(product, executable)) updated++;
                    else failed++;
                    // Stops if the session was lost mid-run; products not yet reached go
                    // uncounted. For example, with three eligible products, if the first updates
                    // and the token then fails, the summary reads 1 updated and 0 for the rest.
                    if (!SafeNativeToken(_vm3SessionBearer)) break;
                }

                // Builds the summary from the four counts. Any download panel left open by the
                // preparation step is closed with success only when nothing failed.
                _modernUpdateSummary =
                    $"Atualização concluída: {updated} atualizado(s), {already} já atualizado(s), " +
                    $"{blocked} bloqueado(s), {failed} falha(s). Mods não instalados permaneceram intocados.";
                // The download panel that PrepareProtectedPackageAsync opened ends with the run.
                if (_modernDownloadActive) FinishModernDownload(failed == 0, _modernUpdateSummary);
            }
            catch (Exception error)
            {
                // Any exception ends the whole run. The reason is logged and shown, and any open
                // download panel is closed as failed.
                _modernUpdateSummary = "Atualização não concluída: " + SafeVm3Error(error) +
                    ". Compras e arquivos instalados foram preservados.";
                WriteEvent("vmod3_bulk_update_failed", SafeVm3Error(error));
                if (_modernDownloadActive) FinishModernDownload(false, _modernUpdateSummary);
            }
            finally
            {
                // This also runs after the early returns above, so their summaries still reach
                // Vm3Status and the button is re-enabled.
                _modernUpdateBusy = false;
                if (_modernUpdateButton != null) _modernUpdateButton.IsEnabled = true;
                RefreshModernLibrary();
                if (_modernUpdateSummary != null) Vm3Status.Text = _modernUpdateSummary;
            }
        }
        private void StartNativeVerificationTimer()
        {
            // Each tick resyncs ownership only in native login mode with a well-formed bearer and
            // while no session, install, login, restore or launch step is active.
            _nativeVerificationTimer.Tick += async (_, _) =>
            {
                if (!_vm3NativeLoginMode || !SafeNativeToken(_vm3NativeBearer) ||
                    _vm3Session != null || working || _vm3Busy || _vm3NativeAuthenticating || _nativeRememberRestoreBusy ||
                    Volatile.Read(ref _vm3LaunchGate) != 0) return;
                await SyncOwnedVm3Async().ConfigureAwait(true);
            };
            _nativeVerificationTimer.Start();
        }

        /// <summary>
        /// Checks only the token's shape, not whether the server accepts it.
        /// </summary>
        internal static bool IsValidRememberedBearer(string? token) => SafeNativeToken(token);

        /// <summary>
        /// Both tokens must be well-formed and identical by ordinal comparison. For example, tokens
        /// that differ only in letter case are rejected.
        /// </summary>
        internal static bool CanRememberValidatedSession(string? loginToken, string? verifiedToken) =>
            SafeNativeToken(loginToken) && SafeNativeToken(verifiedToken) &&
            string.Equals(loginToken, verifiedToken, StringComparison.Ordinal);

        /// <summary>
        /// Shape rules: 21 to 8191 characters, with no control or whitespace characters. A
        /// 20-character token fails.
        /// </summary>
        private static bool SafeNativeToken(string? value) =>
            !string.IsNullOrWhiteSpace(value) && value!.Length > 20 && value.Length < 8192 &&
            !value.Any(char.IsControl) && !value.Any(char.IsWhiteSpace);

        private static async Task<JsonDocument> ReadNativeJsonAsync(HttpResponseMessage response)
        {
            // A declared length over 1 MiB is refused before reading. The loop below enforces the
            // same cap when the header is missing or wrong.
            if (response.Content.Headers.ContentLength is > 1_048_576)
            {
                throw new InvalidDataException("NATIVE_JSON_TOO_LARGE");
            }
            // One 18-second deadline covers opening the stream and every read, so a slow body ends
            // in cancellation.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(18));
            var body = await response.Content.ReadAsStreamAsync(deadline.Token);
            await using (body)
            {
                using var limited = new MemoryStream();
                var buffer = new byte[16 * 1024];
                int read;
                while ((read = await body.ReadAsync(buffer, deadline.Token)) > 0)
                {
                    // The cap is checked before writing, so the buffer never holds more than
                    // 1,048,576 bytes.
                    if (limited.Length + read > 1_048_576)
                    {
                        throw new InvalidDataException("NATIVE_JSON_TOO_LARGE");
                    }
                    limited.Write(buffer, 0, read);
                }
                // Parsing is strict: trailing commas are rejected and nesting is limited to 20
                // levels.
                return JsonDocument.Parse(
                    limited.ToArray(),
                    new JsonDocumentOptions { AllowTrailingCommas = false, MaxDepth = 20 });
            }
        }

        private void SetNativeLoginState(string message)
        {
            if (_nativeLoginStatus != null) _nativeLoginStatus.Text = message;
            if (_nativeLoginButton != null)
            {
                // Login is enabled only while no login, restore, install, device enrollment or
                // launch is in progress. The state is recomputed from the flags on every call.
                _nativeLoginButton.IsEnabled = !_vm3NativeAuthenticating && !_nativeRememberRestoreBusy && !_vm3Busy && !_vm3DeviceEnrollmentInProgress &&
                                               Volatile.Read(ref _vm3LaunchGate) == 0;
            }
            if (_nativeLogoutButton != null)
            {
                // Logout also needs no running session and a well-formed login bearer.
                _nativeLogoutButton.IsEnabled = !_vm3NativeAuthenticating &&
                    !_nativeRememberRestoreBusy &&
                    !_vm3Busy && !_vm3DeviceEnrollmentInProgress &&
                                                Volatile.Read(ref _vm3LaunchGate) == 0 &&
                                                _vm3Session == null && SafeNativeToken(_vm3NativeBearer);
            }
        }

        private async Task SyncNativePurchasesAsync()
        {
            // Does nothing outside native login mode or without a well-formed bearer.
            if (!_vm3NativeLoginMode || !SafeNativeToken(_vm3NativeBearer)) return;

            using var request = new HttpRequestMessage(HttpMethod.Post, NativeSyncUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _vm3NativeBearer);
            request.Headers.Add("X-VMGuard-Client", "1");
            request.Content = JsonContent.Create(new { });
            using var response = await _nativeAuthClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            // A failed or oversized response leaves entitlements unchanged and returns quietly.
            // The 1,000,000-byte header cap here is slightly tighter than the reader's 1 MiB
            // limit.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength is > 1_000_000)
                return;
            using var doc = await ReadNativeJsonAsync(response);
            var root = doc.RootElement;
            // Entitlements change only when "ok" is literally true and "owned_skus" is an array.
            if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True ||
                !root.TryGetProperty("owned_skus", out var owned) || owned.ValueKind != JsonValueKind.Array)
            {
                return;
            }
            // Non-string array items are dropped, and a null string becomes an empty SKU.
            var skus = owned.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString() ?? "").ToArray();
            ApplyShopEntitlements(skus);
            ShopOwned.Text = skus.Length + " produto(s) reconhecido(s) pela loja.";
            ShopStatus.Text = "Seus produtos foram atualizados.";
        }

        private async Task NativeLogoutAsync()
        {
            // Logout is refused while a game session, install, login, restore, enrollment or
            // launch is in progress.
            var wasBusy = _vm3Session != null || working || _vm3Busy || _nativeRememberRestoreBusy || _vm3NativeAuthenticating || _vm3DeviceEnrollmentInProgress || Volatile.Read(ref _vm3LaunchGate) != 0;
            if (wasBusy)
            {
                SetNativeLoginState("Feche ETS2/ATS ou aguarde a sincronização antes de sair.");
                return;
            }
            // Precache is cancelled only once logout goes ahead, so a refused logout leaves a
            // running install download alone.
            StopPhysicalPrecache();

            // The old bearer is kept so the server can be told about the logout after local state
            // is cleared.
            var previousBearer = _vm3NativeBearer;
            // The saved session is deleted first. If deletion fails, logout stops with all
            // in-memory state intact, so a remembered login is never left behind a logged-out
            // screen.
            try { VmRememberedSession.Delete(Storage); }
            catch (IOException) { SetNativeLoginState("Não foi possível apagar a sessão salva. A saída foi cancelada por segurança."); return; }
            catch (UnauthorizedAccessException) { SetNativeLoginState("Sem permissão para apagar a sessão salva. A saída foi cancelada."); return; }
            // Stays in native login mode and clears both bearers, the account, ownership and
            // entitlements before refreshing the views.
            _vm3NativeLoginMode = true;
            _vm3NativeBearer = null;
            _nativeLoginAccount = null;
            _vm3SessionBearer = null;
            _vm3ObservedLoginToken = null;
            _vm3Owned.Clear();
            Vm3ProductsCombo.ItemsSource = null;
            ApplyShopEntitlements(Array.Empty<string>());
            RefreshModernLibrary();
            SetNativeLoginState("Você saiu da conta. Entre novamente para instalar.");
            UpdateModernAccountView();

            // The server call is best effort: it is sent only for a well-formed old token, the
            // response is ignored, and network errors are swallowed.
            if (!SafeNativeToken(previousBearer)) return;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, NativeLogoutUrl);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", previousBearer);
                request.Content = JsonContent.Create(new { });
                using var response = await _nativeAuthClient.SendAsync(request);
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
        }

        private async Task RestoreRememberedLoginAsync()
        {
            // Skips restore when a login bearer already exists or another login, restore or
            // session step is running.
            if (_nativeRememberRestoreBusy || _vm3NativeAuthenticating || _vm3Session != null || working ||
                SafeNativeToken(_vm3NativeBearer))
            {
                return;
            }
            _nativeRememberRestoreBusy = true;
            try
            {
                // The saved session is restored against this device's id. A failed restore or a
                // malformed token leaves state untouched.
                if (!VmRememberedSession.TryRestore(Storage, Vm3ProtectedDelivery.DeviceId,
                        out var account, out var token) ||
                    !SafeNativeToken(token))
                {
                    return;
                }
                // The session bearer and ownership are cleared, so nothing is shown as owned until
                // the server validates the restored token.
                _vm3NativeLoginMode = true;
                _vm3NativeBearer = token;
                _nativeLoginAccount = account;
                _vm3ObservedLoginToken = token;
                _vm3SessionBearer = null;
                _vm3Owned.Clear();
                Vm3ProductsCombo.ItemsSource = null;
                ApplyShopEntitlements(Array.Empty<string>());
                SetNativeLoginState("Sessão lembrada. Conferindo autorização na VPS...");
                RefreshModernLibrary();
                // The resync is expected to set _vm3SessionBearer once the token is accepted. A
                // null value afterwards means the restored token was not validated.
                await SyncOwnedVm3Async();
                if (_vm3SessionBearer == null)
                {
                    SetNativeLoginState("A sessão salva não foi validada. Reconecte ou entre novamente.");
                    return;
                }
                try
                {
                    // Shop purchase sync errors of these three kinds are ignored, and the restore
                    // still counts as successful.
                    await SyncNativePurchasesAsync();
                }
                catch (HttpRequestException)
                {
                }
                catch (TaskCanceledException)
                {
                }
                catch (JsonException)
                {
                }
                SetNativeLoginState("Conta restaurada com segurança. Biblioteca sincronizada.");
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException ||
                                       ex is System.ComponentModel.Win32Exception ||
                                       ex is System.Security.Cryptography.CryptographicException)
            {
                // Storage, permission, Win32 and cryptographic failures end the restore with a
                // prompt to log in again.
                SetNativeLoginState("Não foi possível restaurar sua sessão. Faça login novamente.");
            }
            finally
            {
                // The flag is cleared before refreshing, so the library and account views see the
                // restore as finished.
                _nativeRememberRestoreBusy = false;
                RefreshModernLibrary();
                UpdateModernAccountView();
            }
        }

        private async Task<bool> DownloadSelectedPhysicalOnInstallAsync(
            IReadOnlyList<Vm3OwnedPackage> packages, string bearer)
        {
            // Returns false without any work for an empty list or a malformed bearer.
            if (packages.Count == 0 || !SafeNativeToken(bearer)) return false;
            var device = Vm3ProtectedDelivery.DeviceId;
            // The source is linked to the window's precache lifetime and stored so
            // StopPhysicalPrecache can cancel it. It is disposed when this method ends.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_physicalPrecacheLifetime.Token);
            _physicalPrecacheCancellation = cts;
            var allReady = true;
            // Only valid releases are fetched, once per ArtifactId, ignoring case; the first
            // package seen for each artifact is used.
            foreach (var package in packages.Where(Vm3ProtectionReview.ValidRelease)
                .GroupBy(x => x.ArtifactId, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.First()))
            {
                // Cancellation, a changed session bearer or a running game aborts the whole batch
                // with an exception instead of returning false.
                if (cts.IsCancellationRequested || !string.Equals(_vm3SessionBearer, bearer, StringComparison.Ordinal) ||
                    VmGameRouting.IsGameRunning(package.Game))
                {
                    throw new UnauthorizedAccessException("VMOD3_PHYSICAL_SESSION_CHANGED");
                }
                try
                {
                    // A false result or one of the listed errors marks the batch as not ready, but
                    // the loop goes on. A cancellation caught here is then turned into the abort
                    // above on the next iteration.
                    if (await Vm3SecurePhysicalPrecache
                            .PrefetchAsync(package, _vm3Delivery, bearer, device, cts.Token)
                            .ConfigureAwait(true))
                    {
                        WriteEvent("vm3_install_selected_precache_ready", package.ArtifactId);
                    }
                    else
                    {
                        allReady = false;
                        WriteEvent("vm3_install_selected_precache_unavailable", package.ArtifactId);
                    }
                }
                catch (Exception error) when (error is IOException || error is HttpRequestException ||
                        error is InvalidDataException || error is System.Security.Cryptography.CryptographicException ||
                        error is TaskCanceledException || error is System.ComponentModel.Win32Exception)
                {
                    allReady = false;
                    WriteEvent("vm3_install_selected_precache_error",
                        package.ArtifactId + "_" + error.GetType().Name);
                }
            }
            return allReady;
        }

        private void StopPhysicalPrecache()
        {
            try
            {
                // Cancelling after the install download has ended hits a disposed source that this
                // field still references. That ObjectDisposedException is ignored.
                _physicalPrecacheCancellation?.Cancel();
            }
            catch (ObjectDisposedException) { }
        }

        private async Task<IReadOnlyList<Vm3OwnedPackage>> FetchOwnedWithCommercialProtocolAsync(string bearer)
        {
            // The flag is reset first, so it is true only when the signed V2 catalog was actually
            // used.
            _vm3SignedV2CatalogMode = false;
            if (Vm3CommercialV2WorkerGate.CommercialWorkerConfigured)
            {
                Vm3DeviceV2Proof? signer = null;
                try
                {
                    // An unenrolled device throws this specific message and falls back to the
                    // plain catalog. Other construction errors propagate.
                    signer = new Vm3DeviceV2Proof(null, false);
                }
                catch (InvalidOperationException notEnrolled) when (notEnrolled.Message == "VMOD3_V2_DEVICE_NOT_ENROLLED")
                {
                }
                // A null signer is allowed here; using simply skips disposal.
                using (signer)
                {
                    if (signer != null &&
                        await _vm3Delivery.EnrolledSignedV2Async(bearer, signer).ConfigureAwait(true))
                    {
                        var owned = await _vm3Delivery.OwnedSignedV2Async(bearer, signer).ConfigureAwait(true);
                        _vm3SignedV2CatalogMode = true;
                        return owned;
                    }
                }
            }
            // Used when no V2 worker is configured, the device is not enrolled, or the server does
            // not confirm enrollment.
            return await _vm3Delivery.OwnedAsync(bearer, Vm3ProtectedDelivery.DeviceId)
                .ConfigureAwait(true);
        }

        /// <summary>
        /// Matches only the ETS2 vm_collision package whose artifact is
        /// Vm3CollisionBundlePolicy.OldHighline.
        /// </summary>
        private static bool IsIncompleteCollisionRelease(Vm3OwnedPackage pkg) =>
            pkg != null && pkg.ProductId == "vm_collision" && pkg.Game == "ETS2" &&
            pkg.ArtifactId == Vm3CollisionBundlePolicy.OldHighline;

        private bool CanPrepareModernPackage(Vm3OwnedPackage pkg)
        {
            // Invalid releases and the incomplete collision artifact are never preparable.
            if (pkg == null || !Vm3ProtectionReview.ValidRelease(pkg) || IsIncompleteCollisionRelease(pkg))
            {
                return false;
            }
            // A collision package is preparable only as the bundle's primary, and only when the
            // complete bundle for that game is owned.
            if (Vm3CollisionBundlePolicy.IsCollision(pkg) &&
                (!Vm3CollisionBundlePolicy.IsPrimary(pkg) ||
                    !Vm3CollisionBundlePolicy.TryGetCompleteForGame(_vm3Owned, pkg.Game, out _)))
            {
                return false;
            }
            // Preparation is also refused when a replacement release is required, the game is
            // running, the package is no longer in the owned list, the session bearer is
            // malformed, or any session, install, audit, login, restore or launch step is active.
            if (IsOutdatedPaidBaU(pkg) || VmGameRouting.IsGameRunning(pkg.Game) ||
                !_vm3Owned.Contains(pkg) || !SafeNativeToken(_vm3SessionBearer) || _vm3Session != null ||
                working || _vm3Busy || _vm3AuditBusy || _vm3NativeAuthenticating || _nativeRememberRestoreBusy ||
                Volatile.Read(ref _vm3LaunchGate) != 0)
            {
                return false;
            }
            // In native login mode the login bearer must equal the validated session bearer, so a
            // stale session cannot install for a newer login.
            return !_vm3NativeLoginMode ||
                   string.Equals(_vm3NativeBearer, _vm3SessionBearer, StringComparison.Ordinal);
        }

        private void RefreshModernPackageActions()
        {
            foreach (var kvp in _modernPrepareButtons)
            {
                // Prepare buttons are also disabled while a bulk update runs, on top of the
                // per-package rules.
                kvp.Value.IsEnabled = !_modernUpdateBusy && CanPrepareModernPackage(kvp.Key);
            }
            if (_modernVerifyButton != null)
            {
                // Verification is enabled only while no audit, install, session or launch is in
                // progress.
                _modernVerifyButton.IsEnabled = !_vm3AuditBusy && !_vm3Busy && !working &&
                                                _vm3Session == null && Volatile.Read(ref _vm3LaunchGate) == 0;
            }
        }
    }
}
