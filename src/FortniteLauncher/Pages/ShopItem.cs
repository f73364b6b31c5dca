/*
 * Turns one store offer's JSON into a tile model whose text, brushes, images and Visibility values
 * are all set, so the XAML only binds. From reads the offer's ownership and price and compares
 * them with the V-Bucks balance the caller passes in. It maps the rarity word through the Rarity
 * table and builds the accent brush and, through Mix, a vertical backdrop gradient. It then loads
 * the banner image, up to four bundle icons and one ShopPiece per listed cosmetic. It falls back
 * to a single piece built from the banner when no cosmetics are listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace FortniteLauncher.Pages
{
    /// <summary>
    /// A store tile's items, already parsed. The XAML binds to this; every
    /// colour and Visibility is computed up here.
    /// </summary>
    public sealed class ShopItem
    {
        public string OfferId { get; set; }
        public string DisplayName { get; set; }
        public string RarityLabel { get; set; }      // "EPIC", "LEGENDARY"…
        public string PriceText { get; set; }        // "2,000" or "OWNED"
        public string BuyText { get; set; }          // "PURCHASE" / "NEED V-BUCKS"
        public int Price { get; set; }

        public bool BuyEnabled { get; set; }
        public bool CanAfford { get; set; }

        public Visibility BuyVisibility { get; set; }
        public Visibility PriceIconVisibility { get; set; }

        public double ImageOpacity { get; set; }
        public Brush PriceBrush { get; set; }

        public ImageSource Image { get; set; }
        public ImageSource Icon0 { get; set; }
        public ImageSource Icon1 { get; set; }
        public ImageSource Icon2 { get; set; }
        public ImageSource Icon3 { get; set; }
        /// <summary>
        /// This has no initializer, so it keeps the enum default, Visible. It is only collapsed
        /// when the bundle grid is shown.
        /// </summary>
        public Visibility SingleIconVisibility { get; set; }
        public Visibility Icon0Visibility { get; set; } = Visibility.Collapsed;
        public Visibility Icon1Visibility { get; set; } = Visibility.Collapsed;
        public Visibility Icon2Visibility { get; set; } = Visibility.Collapsed;
        public Visibility Icon3Visibility { get; set; } = Visibility.Collapsed;
        public Visibility BundleVisibility { get; set; } = Visibility.Collapsed;

        public Brush Accent { get; set; }
        public Brush Backdrop { get; set; }

        public List<ShopPiece> Pieces { get; } = new();

        /// <summary>
        /// These brushes are static and shared by every item. Owned prices get the green tint, and
        /// all other prices are white.
        /// </summary>
        private static readonly Brush OwnedBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x67, 0xD5, 0xA4));
        private static readonly Brush PriceDefaultBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF));

        /// <summary>
        /// Offers carry a <c>rarity</c> word, not a colour —
        /// the accent colours come from here. Unknown words fall back to common.
        /// </summary>
        private static readonly Dictionary<string, Windows.UI.Color> Rarity = new(StringComparer.OrdinalIgnoreCase)
        {
            ["common"]    = Windows.UI.Color.FromArgb(0xFF, 0x8A, 0x9B, 0xB0),
            ["uncommon"]  = Windows.UI.Color.FromArgb(0xFF, 0x5F, 0xBB, 0x3C),
            ["rare"]      = Windows.UI.Color.FromArgb(0xFF, 0x36, 0xA3, 0xF2),
            ["epic"]      = Windows.UI.Color.FromArgb(0xFF, 0xB8, 0x5F, 0xF0),
            ["legendary"] = Windows.UI.Color.FromArgb(0xFF, 0xF0, 0x8A, 0x3A),
        };

        /// <summary>
        /// Vbucks is the balance to compare against. A missing JSON field casts to null and falls
        /// back to "", false, 0 or 1.
        /// </summary>
        public static ShopItem From(JToken Json, int Vbucks)
        {
            string RarityWord = ((string)Json["rarity"] ?? "").Trim();

            bool Owned = (bool?)Json["owned"] ?? false;
            int Price = (int?)Json["price"] ?? 0;
            // Owned forces CanAfford to false. For example, a price of 1500 against a balance of
            // 1200 gives "NEED V-BUCKS", while a price of 800 gives "PURCHASE".
            bool CanAfford = !Owned && Price <= Vbucks;

            // A missing rarity becomes "", which is not in the table, so it gets the common colour
            // while RarityLabel stays empty.
            if (!Rarity.TryGetValue(RarityWord, out var RarityColor))
            {
                RarityColor = Rarity["common"];
            }
            // OfferId prefers offerId over id. PriceText formats with grouping separators, so 2000
            // becomes "2,000" under an English culture. An owned item's buy button is collapsed
            // and disabled, and its image is dimmed to 0.45.
            var Item = new ShopItem
            {
                OfferId = ((string)Json["offerId"] ?? (string)Json["id"] ?? "").Trim(),
                DisplayName = ((string)Json["name"] ?? "").Trim().ToUpperInvariant(),
                RarityLabel = RarityWord.ToUpperInvariant(),
                Price = Price,

                PriceText = Owned ? "OWNED" : Price.ToString("N0"),
                PriceIconVisibility = Owned ? Visibility.Collapsed : Visibility.Visible,
                PriceBrush = Owned ? OwnedBrush : PriceDefaultBrush,

                BuyVisibility = Owned ? Visibility.Collapsed : Visibility.Visible,
                BuyEnabled = !Owned,
                CanAfford = CanAfford,
                BuyText = CanAfford ? "PURCHASE" : "NEED V-BUCKS",

                ImageOpacity = Owned ? 0.45 : 1.0,

                Accent = new SolidColorBrush(RarityColor),
                Backdrop = new LinearGradientBrush
                {
                    StartPoint = new Windows.Foundation.Point(0.5, 0),
                    EndPoint = new Windows.Foundation.Point(0.5, 1),
                    GradientStops =
                    {
                        new GradientStop { Color = Mix(RarityColor, 255, 0.18), Offset = 0 },
                        new GradientStop { Color = Mix(RarityColor, 0, 0.45), Offset = 1 },
                    },
                },
            };

            // A missing or relative icon leaves Image null. That also blocks the banner fallbacks
            // used for pieces further down.
            if (Uri.TryCreate((string)Json["icon"], UriKind.Absolute, out var ImageUri))
            {
                Item.Image = new BitmapImage(ImageUri);
            }

            // A bundle shows the images of its cosmetics, four at most.
            int ItemCount = (int?)Json["itemCount"] ?? 1;
            JArray Icons = Json["itemIcons"] as JArray;

            // The bundle layout needs both an itemCount above one and more than one entry in
            // itemIcons.
            if (ItemCount > 1 && Icons != null && Icons.Count > 1)
            {
                // Invalid URLs are dropped before Take(4), so with six entries where the first is
                // invalid, entries two to five are used.
                var BundleIcons = Icons.Select(Token => (string)Token)
                    .Where(Url => Uri.TryCreate(Url, UriKind.Absolute, out _))
                    .Take(4)
                    .Select(Url => (ImageSource)new BitmapImage(new Uri(Url)))
                    .ToList();

                // The bundle layout needs at least two valid URLs after filtering. Otherwise the
                // tile keeps its single-image layout.
                if (BundleIcons.Count > 1)
                {
                    Item.Icon0 = BundleIcons.ElementAtOrDefault(0);
                    Item.Icon1 = BundleIcons.ElementAtOrDefault(1);
                    Item.Icon2 = BundleIcons.ElementAtOrDefault(2);
                    Item.Icon3 = BundleIcons.ElementAtOrDefault(3);
                    // With three icons, Icon3 stays null and Icon3Visibility is Collapsed. The
                    // first check is always true here.
                    Item.Icon0Visibility = BundleIcons.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                    Item.Icon1Visibility = BundleIcons.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
                    Item.Icon2Visibility = BundleIcons.Count > 2 ? Visibility.Visible : Visibility.Collapsed;
                    Item.Icon3Visibility = BundleIcons.Count > 3 ? Visibility.Visible : Visibility.Collapsed;
                    Item.SingleIconVisibility = Visibility.Collapsed;
                    Item.BundleVisibility = Visibility.Visible;
                }
            }

            // Each element of itemDetails becomes one ShopPiece, added in array order.
            if (Json["itemDetails"] is JArray Details)
            {
                foreach (JToken Detail in Details)
                {
                    var Piece = new ShopPiece
                    {
                        Id = (string)Detail["id"] ?? "",
                        Name = ((string)Detail["name"] ?? "").Trim(),
                        TypeLabel = ((string)Detail["type"] ?? "").Trim(),
                        Owned = (bool?)Detail["owned"] ?? false,
                    };

                    // A piece without its own rarity inherits the offer's word. An unknown word
                    // takes the offer's colour, not the common one.
                    string PieceRarity = ((string)Detail["rarity"] ?? RarityWord).Trim();
                    Piece.RarityLabel = PieceRarity.ToUpperInvariant();
                    if (!Rarity.TryGetValue(PieceRarity, out var PieceColor))
                    {
                        PieceColor = RarityColor;
                    }

                    Piece.Accent = new SolidColorBrush(PieceColor);

                    // The banner fallback below needs the icon key to be absent and no piece added
                    // yet. A present but invalid icon leaves the piece without an image.
                    if (Uri.TryCreate((string)Detail["icon"], UriKind.Absolute, out var PieceUri))
                    {
                        Piece.Icon = new BitmapImage(PieceUri);
                    }
                    else if (Detail["icon"] == null && Item.Image != null && Item.Pieces.Count == 0)
                    {
                        // The first piece without an icon uses the banner image.
                        Piece.Icon = Item.Image;
                    }

                    Item.Pieces.Add(Piece);
                }
            }
            else if (Item.Image != null)
            {
                // Without itemDetails, a single piece mirrors the offer, but only when a banner
                // image loaded. Otherwise Pieces stays empty.
                Item.Pieces.Add(new ShopPiece
                {
                    Name = Item.DisplayName,
                    TypeLabel = "",
                    RarityLabel = Item.RarityLabel,
                    Accent = new SolidColorBrush(RarityColor),
                    Icon = Item.Image,
                });
            }
            return Item;
        }

        /// <summary>Lerp a colour toward a grey level — 0.18 toward white lightens, 0.45 toward black darkens.</summary>
        private static Windows.UI.Color Mix(Windows.UI.Color C, byte Toward, double Amount)
        {
            // Each channel moves Amount of the way toward Toward and the cast truncates. For an
            // epic red of 184, lightening by 0.18 gives 196 and darkening by 0.45 gives 101. Alpha
            // is always opaque, and an Amount between 0 and 1 keeps the result within byte range.
            return Windows.UI.Color.FromArgb(
                0xFF,
                (byte)(C.R + (Toward - C.R) * Amount),
                (byte)(C.G + (Toward - C.G) * Amount),
                (byte)(C.B + (Toward - C.B) * Amount));
        }
    }
}
