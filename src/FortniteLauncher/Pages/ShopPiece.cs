/*
 * A plain data object for one shop entry: id, display labels, icon, owned flag and accent brush.
 * It has settable properties and no behavior.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Net.Http;
using Windows.Storage.Pickers;

namespace FortniteLauncher.Pages
{
    public sealed class ShopPiece
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string TypeLabel { get; set; }
        public string RarityLabel { get; set; }
        public ImageSource Icon { get; set; }
        public bool Owned { get; set; }
        public Brush Accent { get; set; }
    }
}
