/*
 * Runs the shop page. Load fetches the shop for the saved account, turns the featured and daily
 * entries into ShopItem lists, shows the wallet and sets the width of both lists. Tapping a card
 * opens a detail overlay that cycles through the offer's pieces; its buy button calls RunPurchase,
 * which sends the purchase, updates the wallet and reloads the shop after a success or an
 * already-owned reply. The _purchasing flag and Scroller.IsEnabled are shared by the overlay and
 * purchase paths, so card taps and repeat purchases are ignored while a purchase is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FortniteLauncher;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Windows.ApplicationModel.Resources;
using Newtonsoft.Json.Linq;

namespace FortniteLauncher.Pages;

public sealed partial class ItemShopPage : Page
{
    /// <summary>
    /// Set only while RunPurchase runs; it blocks a second purchase and blocks card taps until the
    /// first one finishes.
    /// </summary>
    private bool _purchasing;
    /// <summary>
    /// The offer shown in the detail overlay, or null when the overlay is closed; ShowPiece reads
    /// it without a null check.
    /// </summary>
    private ShopItem _detail;
    private int _pieceIndex;
    
    public ItemShopPage()
    {
        InitializeComponent();
    }
    
    private async void PageLoaded(object Sender, RoutedEventArgs Event)
    {
        await Load();
    }
    
    private async void Retry(object Sender, RoutedEventArgs Event)
    {
        await Load();
    }

    private void Card_Tapped(object Sender, TappedRoutedEventArgs Event)
    {
        // Offers with no pieces never open the overlay, because ShowPiece indexes Pieces at
        // _pieceIndex, which starts at 0.
        if (_purchasing || Sender is not FrameworkElement Element || Element.DataContext is not ShopItem Item || Item.Pieces.Count == 0) return;
        
        _detail = Item;
        _pieceIndex = 0;
        DetailOverlay.Visibility = Visibility.Visible;
        Scroller.IsEnabled = false;
        ShowPiece();
        
        // Marks the tap as handled so it does not route on to parent elements.
        Event.Handled = true;
    }

    private void CloseDetail_Click(object Sender, RoutedEventArgs Event) => CloseDetail();

    private void CloseDetail()
    {
        DetailOverlay.Visibility = Visibility.Collapsed;
        Scroller.IsEnabled = true;
        _detail = null;
    }

    private void PrevPiece_Click(object Sender, RoutedEventArgs Event) => StepPiece(-1);

    private void NextPiece_Click(object Sender, RoutedEventArgs Event) => StepPiece(1);

    private void StepPiece(int Delta)
    {
        if (_detail == null || _detail.Pieces.Count < 2) return;
        // Adding Count before the modulo keeps the index non-negative: with 3 pieces at index 0
        // and Delta -1, (0 - 1 + 3) % 3 = 2, so it wraps to the last piece.
        _pieceIndex = (_pieceIndex + Delta + _detail.Pieces.Count) % _detail.Pieces.Count;
        ShowPiece();
    }

    private void ShowPiece()
    {
        var Piece = _detail.Pieces[_pieceIndex];

        // Each piece's rarity, accent and icon fall back to the offer's own values when the piece
        // has none.
        string Rarity = string.IsNullOrEmpty(Piece.RarityLabel) ? _detail.RarityLabel : Piece.RarityLabel;
        DetailRarity.Text = string.IsNullOrEmpty(Piece.TypeLabel) ? Rarity : Rarity + " | " + Piece.TypeLabel.ToUpperInvariant();
        DetailRarity.Foreground = Piece.Accent ?? _detail.Accent;
        DetailName.Text = Piece.Name.ToUpperInvariant();
        DetailImage.Source = Piece.Icon ?? _detail.Image;
        // Pieces already owned are drawn at 45% opacity.
        DetailImage.Opacity = Piece.Owned ? 0.45 : 1.0;
        
        bool Multiple = _detail.Pieces.Count > 1;
        PrevPiece.Visibility = NextPiece.Visibility = DetailCounter.Visibility = Multiple ? Visibility.Visible : Visibility.Collapsed;
        // The counter is 1-based: index 0 of 3 pieces shows "1 of 3".
        if (Multiple) DetailCounter.Text = $"{(_pieceIndex + 1)} of {_detail.Pieces.Count}";

        // The price and buy button describe the whole offer, so they stay the same on every piece.
        DetailPrice.Text = _detail.PriceText;
        DetailPrice.Foreground = _detail.PriceBrush;
        DetailPriceIcon.Visibility = _detail.PriceIconVisibility;
        DetailBuy.Content = _detail.BuyText;
        DetailBuy.IsEnabled = _detail.BuyEnabled;
        DetailBuy.Visibility = _detail.BuyVisibility;
    }

    private async void DetailPurchase_Click(object Sender, RoutedEventArgs Event)
    {
        if (_detail != null) await RunPurchase(_detail);
    }
    
    private async Task RunPurchase(ShopItem Item)
    {
        if (_purchasing) return;

        // Checks the wallet value captured when Load built the item; the server can still answer
        // InsufficientFunds.
        if (!Item.CanAfford)
        {
            await DialogService.ShowSimpleDialog($"You need {Item.Price:N0} V-Bucks for {Item.DisplayName}.",
                                                 "Not enough V-Bucks");
            return;
        }

        _purchasing = true;
        
        BuyingOverlay.Visibility = Visibility.Visible;
        Scroller.IsEnabled = false;

        try
        {
            JObject Purchase = await DorvirexApi.PurchaseShopItem(GlobalSettings.Options.Email, GlobalSettings.Options.Password, Item.OfferId);
            // A null response or a missing status becomes "Error", which leads to the generic
            // failure dialog.
            string Status = Purchase?["status"]?.ToString() ?? "Error";

            int? Wallet = (int?)Purchase?["vbucks"];
            // The wallet text is refreshed whenever the reply includes it, even when the purchase
            // fails.
            if (Wallet != null) VbucksText.Text = $"{Wallet.Value:N0} V-Bucks";

            if (Status == "Success")
            {
                // Closes the overlay before reloading so that it does not keep showing the old
                // offer.
                CloseDetail();
                await Load();
                await DialogService.ShowSimpleDialog($"{Item.DisplayName} has been added to your locker.",
                                                     "Purchase complete");
                return;
            }

            if (Status == "InsufficientFunds")
            {
                await DialogService.ShowSimpleDialog("You don't have enough V-Bucks for this item.", "Not enough V-Bucks");
                return;
            }

            if (Status == "AlreadyOwned")
            {
                CloseDetail();
                await Load();
                await DialogService.ShowSimpleDialog("You already own every item in this offer.", "Already owned");
                return;
            }

            await DialogService.ShowSimpleDialog("The purchase couldn't be completed. Please try again.",
                                                 "Purchase failed");
        }
        finally
        {
            BuyingOverlay.Visibility = Visibility.Collapsed;
            // Scrolling comes back only if the detail overlay is closed; after InsufficientFunds
            // the overlay stays open and scrolling stays off.
            Scroller.IsEnabled = DetailOverlay.Visibility != Visibility.Visible;
            _purchasing = false;
        }
    }

    private async Task Load()
    {
        Loading.Visibility = Visibility.Visible;
        Loading.IsActive = true;
        ErrorPanel.Visibility = Visibility.Collapsed;
        
        try
        {
            JObject Response = await DorvirexApi.GetLauncherShop(GlobalSettings.Options.Email, GlobalSettings.Options.Password);
            // A missing response or a non-Success status is thrown into the catch below, which
            // shows ErrorPanel.
            if (Response == null || (string)Response["status"] != "Success") throw new InvalidOperationException("The shop could not verify your account.");

            // A missing vbucks value counts as 0, and that value is passed to every ShopItem.From
            // call.
            int Wallet = (int?)Response["vbucks"] ?? 0;
            VbucksText.Text = $"{Wallet:N0} V-Bucks";

            var Featured = new List<ShopItem>();
            var Daily = new List<ShopItem>();
            
            // A missing featured or daily array gives an empty section.
            foreach (JToken Entry in (JArray)Response["featured"] ?? new JArray()) Featured.Add(ShopItem.From(Entry, Wallet));
            foreach (JToken Entry in (JArray)Response["daily"] ?? new JArray()) Daily.Add(ShopItem.From(Entry, Wallet));

            FeaturedList.ItemsSource = Featured;
            DailyList.ItemsSource = Daily;

            int VisibleFeatured = Math.Min(4, Featured.Count);
            int VisibleDaily = Math.Min(6, Daily.Count);
            // Width grows with each item up to 4 featured and 6 daily: 6 featured items give 4 *
            // 182 = 728, and 2 daily items give 2 * 134 = 268.
            FeaturedList.Width = VisibleFeatured == 0 ? 0 : VisibleFeatured * (152 + 30);
            DailyList.Width = VisibleDaily == 0 ? 0 : VisibleDaily * (98 + 36);
            
            ShopContent.Visibility = Visibility.Visible;
        }
        catch
        {
            // Any failure, including a network error or a bad cast, shows the error panel; its
            // Retry button calls Load again.
            ErrorPanel.Visibility = Visibility.Visible;
        }
        finally
        {
            Loading.IsActive = false;
            Loading.Visibility = Visibility.Collapsed;
        }
    }
}
