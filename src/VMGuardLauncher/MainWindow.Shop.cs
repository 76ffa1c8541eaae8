/*
 * Keeps the shop cards in step with a remote catalogue. InitStore wires the category filter and
 * three timers, and does a first price refresh when the window loads. RefreshShopPricesAsync
 * rewrites each card's price, availability and phase data, and rebuilds _checkoutUrls. Buy_Click
 * only opens a URL from that map, so a purchase always goes through a checkout returned by a
 * refresh that reached the product loop. The _refreshingCatalog and _checkoutRunning flags stop a
 * second call from starting while one is still in progress.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;

namespace VMGuardLauncher;

/// <summary>
/// The shop: catalogue prices, the promotion countdown, filters and the buy button.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Maps a SKU to its checkout URL. Lookups are ordinal, so the SKU case must match exactly.
    /// Only cards that the catalogue marked available get an entry.
    /// </summary>
    private readonly Dictionary<string, string> _checkoutUrls = new(StringComparer.Ordinal);

    /// <summary>
    /// The offers as cards, prices every 60 seconds, the countdown every second, and the store
    /// view's sign-in watched every few seconds once it is open.
    /// </summary>
    private void InitStore()
    {
        InitBlackFridayOffers();
        ShopList.ItemsSource = _shopItems;
        // The predicate reads _shopFilter each time it runs. Changing the field alone does not
        // re-filter the view; ApplyShopFilter pairs the change with a Refresh.
        CollectionViewSource.GetDefaultView(_shopItems).Filter = item => _shopFilter == "all" || ((ShopItem)item).Category == _shopFilter;
        _blackFridayCatalogTimer.Tick += async (_, _) => await RefreshShopPricesAsync();
        _viceCityCountdownTimer.Tick += (_, _) => UpdateBlackFridayCountdown();
        _shopTimer.Tick += async (_, _) => await ObserveStoreLoginAsync();
        _blackFridayCatalogTimer.Start();
        _viceCityCountdownTimer.Start();
        _shopTimer.Start();
        // Fetches once at load so prices appear without waiting for the first catalogue tick.
        Loaded += async (_, _) => await RefreshShopPricesAsync();
    }

    private void ApplyShopFilter(string filter)
    {
        _shopFilter = filter;
        CollectionViewSource.GetDefaultView(_shopItems).Refresh();
    }

    /// <summary>
    /// Reads the catalogue: {"phase": "before|active|ended", "ends_at": ISO 8601, "products":
    /// [{"sku", "price_cents", "regular_price_cents", "available", "checkout_url"}]}. A card the
    /// catalogue does not list cannot be bought. Never throws: its callers are timers and clicks.
    /// </summary>
    private async Task RefreshShopPricesAsync()
    {
        // A call that arrives while another refresh is awaiting the network returns at once
        // instead of queueing behind it.
        if (_refreshingCatalog) return;
        _refreshingCatalog = true;
        try
        {
            ShopStatus.Text = "Carregando preços e disponibilidade diretamente da loja...";
            using var response = await CatalogClient.GetAsync(BlackFridayCatalogUrl, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode)
            {
                ShopStatus.Text = "A loja está temporariamente indisponível. Tente novamente mais tarde.";
                return;
            }
            using var catalogue = await ReadNativeJsonAsync(response);
            var root = catalogue.RootElement;
            // When the products array is missing, the previous prices and checkout URLs stay as
            // they were.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("products", out var products) || products.ValueKind != JsonValueKind.Array)
            {
                ShopStatus.Text = "A loja não retornou preços válidos. Compras pausadas por segurança.";
                return;
            }
            // A missing phase, or any value outside the three known ones, becomes "unknown".
            _blackFridayPhase = root.TryGetProperty("phase", out var phase) && phase.GetString() is "before" or "active" or "ended" ? phase.GetString()! : "unknown";
            // If ends_at is missing or cannot be parsed, the end becomes null.
            _blackFridayPromotionEnd = root.TryGetProperty("ends_at", out var end) && DateTimeOffset.TryParse(end.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var ends) ? ends : null;
            // Entries without a string sku are dropped. When two entries share a SKU, the first
            // one wins.
            var entries = products.EnumerateArray().Where(p => p.ValueKind == JsonValueKind.Object && p.TryGetProperty("sku", out var sku) && sku.ValueKind == JsonValueKind.String)
                .GroupBy(p => p.GetProperty("sku").GetString()!).ToDictionary(g => g.Key, g => g.First());
            // Cleared only after the catalogue has parsed, so a failed fetch keeps the last good
            // checkout links.
            _checkoutUrls.Clear();
            foreach (var item in _shopItems)
            {
                int price = 0, regular = 0;
                // A card counts as listed only with a non-negative price_cents. For example, 1990
                // gives BlackFridayMoney(1990) and 0 gives "GRÁTIS". A missing or negative price
                // leaves the card "Indisponível".
                bool listed = entries.TryGetValue(item.Sku, out var entry) && entry.TryGetProperty("price_cents", out var p) && p.TryGetInt32(out price) && price >= 0;
                if (listed && entry.TryGetProperty("regular_price_cents", out var r)) r.TryGetInt32(out regular);
                item.PriceText = listed ? (price == 0 ? "GRÁTIS" : BlackFridayMoney(price)) : "Indisponível";
                // The regular price shows only when it is above the sale price. With regular 4990
                // and price 1990, both are shown; a missing or lower regular price gives an empty
                // string.
                item.RegularPriceText = listed && regular > price ? BlackFridayMoney(regular) : "";
                // Only a JSON true counts as available; the string "true" or the number 1 leaves
                // the card unavailable.
                item.Available = listed && entry.TryGetProperty("available", out var available) && available.ValueKind == JsonValueKind.True;
                if (item.Available && entry.TryGetProperty("checkout_url", out var checkout) && checkout.ValueKind == JsonValueKind.String)
                    _checkoutUrls[item.Sku] = checkout.GetString()!;
            }
            ShopStatus.Text = "Preços e disponibilidade vêm da loja oficial. " + "Produtos são liberados após aprovação na sua conta.";
            // Recomputes the countdown now, using the freshly read end time.
            UpdateBlackFridayCountdown();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidDataException or InvalidOperationException)
        {
            ShopStatus.Text = "Sem conexão com a loja. Verifique a internet e tente novamente.";
        }
        finally { _refreshingCatalog = false; }
    }

    /// <summary>
    /// Opens the card's official checkout in the browser and keeps it for "open in browser"; an
    /// item that cannot be bought, or a checkout outside the official hosts, opens nothing.
    /// </summary>
    private void Buy_Click(object sender, RoutedEventArgs e)
    {
        // Returns silently unless the sender's DataContext is a ShopItem whose CanBuy is true, and
        // no checkout is already running.
        if (_checkoutRunning || sender is not FrameworkElement { DataContext: ShopItem { CanBuy: true } item }) return;
        _checkoutRunning = true;
        try
        {
            // The link must come from the last refresh, parse as an absolute URI and pass
            // AllowedCheckout. If any of these fails, no browser is opened.
            if (!_checkoutUrls.TryGetValue(item.Sku, out var link) || !Uri.TryCreate(link, UriKind.Absolute, out var uri) || !AllowedCheckout(uri))
            {
                ShopStatus.Text = "A loja não retornou um checkout oficial confiável.";
                return;
            }
            // Keeps the normalized AbsoluteUri, not the raw catalogue string.
            _checkoutLink = uri.AbsoluteUri;
            Url(_checkoutLink);
            ShopStatus.Text = "Checkout oficial aberto no navegador. Depois de pagar, sincronize seus mods.";
        }
        finally { _checkoutRunning = false; }
    }

    private void ShowShopOverlay(string message)
    {
        // The message is passed through VmEnglishCopy.Translate before it is shown.
        ShopOverlayText.Text = VmEnglishCopy.Translate(message);
        ShopOverlay.Visibility = Visibility.Visible;
    }
}
