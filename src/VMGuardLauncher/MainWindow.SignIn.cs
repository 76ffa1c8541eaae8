/*
 * Signs the user in with e-mail and password, then makes the session real only through a library
 * sync. NativeLoginAsync posts the credentials and checks the returned token. It stores the token
 * and clears _vm3SessionBearer, then calls SyncOwnedVm3Async, which sets that bearer again only
 * after the owned catalogue has been fetched. Only then is the remembered session saved or deleted
 * and the purchases synced. A server refusal seen during the sync wipes every token field, the
 * library, the shop ownership marks and the saved session.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace VMGuardLauncher;

/// <summary>
/// Sign-in with e-mail and password, the remembered session and the library sync.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Native mode: the launcher signs in itself. The remembered session is restored once the
    /// window is up, and the session is re-verified every 10 minutes.
    /// </summary>
    private void InitNativeShop()
    {
        // Makes the method idempotent, so the verification timer and the Loaded handler are never
        // attached twice.
        if (_nativeShopInitialized) return;
        _nativeShopInitialized = true;
        _vm3NativeLoginMode = true;
        StartNativeVerificationTimer();
        Loaded += async (_, _) => await RestoreRememberedLoginAsync();
    }

    private async Task NativeLoginAsync(string account, string password)
    {
        // Sign-in is refused without a message while another sign-in, a restore, a sync or other
        // work is running. It is also refused when a session already exists, a device enrollment
        // is in progress, or the launch gate is nonzero.
        if (_vm3NativeAuthenticating || _nativeRememberRestoreBusy || _vm3Busy || working || _vm3Session != null ||
            _vm3DeviceEnrollmentInProgress || Volatile.Read(ref _vm3LaunchGate) != 0) return;
        account = account.Trim();
        // The account is trimmed and capped at 320 characters; the password is sent exactly as
        // typed.
        if (account.Length == 0 || account.Length > 320 || string.IsNullOrEmpty(password))
        {
            SetNativeLoginState("Informe o e-mail e a senha da sua conta.");
            return;
        }
        _vm3NativeAuthenticating = true;
        SetNativeLoginState("Entrando na conta oficial...");
        try
        {
            string? token;
            using (var request = new HttpRequestMessage(HttpMethod.Post, NativeAuthUrl) { Content = JsonContent.Create(new { login = account, password }) })
            {
                request.Headers.Add("X-VMGuard-Client", "1");
                using var response = await _nativeAuthClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                // 401 and 403 are reported as wrong credentials, and 429 as too many attempts. Any
                // other non-success status gives the generic unavailable message.
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) { SetNativeLoginState("E-mail ou senha incorretos."); return; }
                if (response.StatusCode == HttpStatusCode.TooManyRequests) { SetNativeLoginState("Muitas tentativas. Tente novamente mais tarde."); return; }
                if (!response.IsSuccessStatusCode) { SetNativeLoginState("O login oficial não está disponível. Tente novamente."); return; }
                using var answer = await ReadNativeJsonAsync(response);
                var root = answer.RootElement;
                // A token is taken only from an object with "ok": true and a string access_token.
                // Anything else yields null, which SafeNativeToken then rejects.
                token = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True &&
                    root.TryGetProperty("access_token", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            }
            if (!SafeNativeToken(token))
            {
                SetNativeLoginState("A conta não retornou uma sessão válida.");
                return;
            }
            _vm3NativeLoginMode = true;
            _vm3NativeBearer = token;
            _nativeLoginAccount = account;
            _vm3ObservedLoginToken = token;
            // Clearing the session bearer means the check below can pass only if the sync that
            // follows adopts this new token.
            _vm3SessionBearer = null;
            SetNativeLoginState("Conta conectada. Buscando suas compras...");
            await SyncOwnedVm3Async();
            // If the sync failed, _vm3SessionBearer stays null. In that case nothing is saved, and
            // the user is asked to sign in again.
            if (!CanRememberValidatedSession(token, _vm3SessionBearer))
            {
                SetNativeLoginState("Não foi possível carregar seus mods. Tente entrar novamente.");
                return;
            }
            try
            {
                // With the box unchecked, any previously saved session is deleted, so an older
                // account is not restored later.
                if (_nativeRememberChoice?.IsChecked == true) VmRememberedSession.Save(Storage, account, token!, Vm3ProtectedDelivery.DeviceId);
                else VmRememberedSession.Delete(Storage);
                SetNativeLoginState(_vm3Owned.Count == 0 ? "Conta conectada. Nenhum mod disponível para instalar ainda." : "Conta conectada! Seus mods estão em Minha biblioteca.");
            }
            catch (UnauthorizedAccessException) { SetNativeLoginState("Sem permissão para trocar a conta salva neste Windows."); }
            catch (Exception ex) when (ex is IOException or CryptographicException or InvalidDataException or System.ComponentModel.Win32Exception)
            {
                // The message depends on which action failed: saving a new session or replacing
                // the saved one.
                SetNativeLoginState(_nativeRememberChoice?.IsChecked == true ? "Não foi possível salvar a sessão no Windows." : "Não foi possível substituir o login salvo. Confira as permissões do Windows.");
            }
            // Sign-in has already succeeded at this point, so failures in the purchase sync are
            // swallowed.
            try { await SyncNativePurchasesAsync(); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidDataException) { }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { SetNativeLoginState("Falha de conexão com a loja oficial."); }
        catch (Exception ex) when (ex is JsonException or InvalidDataException) { SetNativeLoginState("O login oficial não está disponível. Tente novamente."); }
        finally
        {
            // Runs on every exit path, including the early returns, so the form is never left
            // locked.
            _vm3NativeAuthenticating = false;
            UpdateModernAccountView();
        }
    }

    /// <summary>
    /// The only place that sets the session's bearer: the owned catalogue is fetched with the
    /// official bearer (read within the store's 8-second bound), and only an answer makes that
    /// bearer the session's. A refusal by the server
    /// clears the session and the remembered sign-in; other failures leave them as they are.
    /// Callers may be async void, so nothing is thrown.
    /// </summary>
    private async Task SyncOwnedVm3Async()
    {
        // A sync that starts while another is running returns without doing anything.
        if (_vm3Busy) return;
        _vm3Busy = true;
        try
        {
            var bearer = await GetBoundedStoreBearerAsync(Dispatcher, GetOfficialVm3BearerAsync);
            // When there is no usable bearer, the library is emptied and the user is prompted to
            // sign in. No failure event is written.
            if (!SafeNativeToken(bearer))
            {
                _vm3SessionBearer = null;
                _vm3Owned.Clear();
                Vm3ProductsCombo.ItemsSource = null;
                Vm3Status.Text = "Entre na sua conta oficial e sincronize para carregar seus mods.";
                return;
            }
            Vm3Status.Text = "Consultando produtos...";
            // The bearer becomes the session's only after this fetch succeeds; if it throws,
            // _vm3SessionBearer keeps its earlier value.
            var owned = await FetchOwnedWithCommercialProtocolAsync(bearer!);
            _vm3SessionBearer = bearer;
            _vm3Owned.Clear();
            _vm3Owned.AddRange(owned);
            // The combo box receives a copy, so later Clear and AddRange calls on _vm3Owned do not
            // affect what it is showing.
            Vm3ProductsCombo.ItemsSource = _vm3Owned.ToArray();
            Vm3Status.Text = owned.Count == 0 ? "Conta conectada. Nenhum mod disponível para instalar ainda." : "Conta conectada! Seus mods estão em Minha biblioteca.";
            WriteEvent("vm3_library_synced", owned.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Vm3SessionRejectedException)
        {
            // A refusal clears every token and the account. Passing an empty rights set to
            // ApplyShopEntitlements then re-evaluates every card against no rights.
            _vm3SessionBearer = _vm3NativeBearer = _nativeLoginAccount = _vm3ObservedLoginToken = null;
            _vm3Owned.Clear();
            Vm3ProductsCombo.ItemsSource = null;
            ApplyShopEntitlements([]);
            // A saved session that cannot be deleted is ignored, so the user still sees the
            // revoked message.
            try { VmRememberedSession.Delete(Storage); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            Vm3Status.Text = "A VPS revogou a sessão. Faça login novamente.";
            SetNativeLoginState("Sessão revogada. Entre novamente.");
            WriteEvent("vm3_session_revoked", "server");
        }
        catch (Exception error)
        {
            // Any other failure leaves the session and library untouched; only the status text and
            // a logged event change.
            Vm3Status.Text = "Não foi possível carregar seus mods. Tente entrar novamente.";
            WriteEvent("vm3_library_sync_failed", SafeVm3Error(error));
        }
        finally
        {
            // These refreshes run after every outcome, so the flag is always released and the
            // views show the final state.
            _vm3Busy = false;
            RefreshModernLibrary();
            UpdateModernAccountView();
            RefreshGames();
        }
    }

    /// <summary>
    /// Marks each shop card owned when the account holds every right that its SKU needs.
    /// </summary>
    private void ApplyShopEntitlements(IEnumerable<string> skus)
    {
        // Rights are compared ignoring case, and duplicates collapse: "VM_SIDER" and "vm_sider"
        // count as one right.
        var rights = new HashSet<string>(skus, StringComparer.OrdinalIgnoreCase);
        foreach (var item in _shopItems) item.Owned = BlackFridayIsOwned(item.Sku, rights);
    }
}
