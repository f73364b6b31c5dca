using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

public static class AvatarImage
{
    // Brightens a colour channel, clamped to the byte range.
    private static byte Lift(byte Channel)
    {
        // Example: 100 becomes 167, 0 becomes 22, and anything from 161 up clamps to 255.
        float Lifted = Channel * 1.45f + 22f;
        return Lifted > 255f ? (byte)255 : (byte)Lifted;
    }

    /// <summary>
    /// Downloads the image and decodes it through Windows.Graphics.Imaging, brightening
    /// every pixel. Falls back to a plain BitmapImage when decoding fails.
    /// </summary>
    public static async Task < ImageSource? > LoadAsync(string Url)
    {
        try
        {
            byte[] Bytes = await DorvirexApi.Http.GetByteArrayAsync(Url);
            using InMemoryRandomAccessStream Stream = new();

            await Stream.WriteAsync(Bytes.AsBuffer());
            // Writing leaves the stream position at the end, and the decoder reads from the
            // current position, so it must be rewound first.
            Stream.Seek(0);

            BitmapDecoder Decoder = await BitmapDecoder.CreateAsync(Stream);

            PixelDataProvider Pixels = await Decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight,
                new BitmapTransform(), ExifOrientationMode.RespectExifOrientation,
                ColorManagementMode.ColorManageToSRgb);

            byte[] Raw = Pixels.DetachPixelData();
            // Bgra8 gives four bytes per pixel; only B, G and R are lifted, and alpha at P + 3
            // stays as decoded. WriteableBitmap expects premultiplied pixels, so the lifted
            // colours are then scaled by alpha.
            for (int P = 0; P + 3 < Raw.Length; P += 4)
            {
                int Alpha = Raw[P + 3];
                Raw[P] = (byte)(Lift(Raw[P]) * Alpha / 255);
                Raw[P + 1] = (byte)(Lift(Raw[P + 1]) * Alpha / 255);
                Raw[P + 2] = (byte)(Lift(Raw[P + 2]) * Alpha / 255);
            }

            WriteableBitmap Bitmap = new((int)Decoder.PixelWidth, (int)Decoder.PixelHeight);
            using (System.IO.Stream Target = Bitmap.PixelBuffer.AsStream())
                await Target.WriteAsync(Raw, 0, Raw.Length);

            return Bitmap;
        }
        catch
        {
            // The fallback shows the image unbrightened; a URL that cannot be turned into a Uri
            // gives null.
            try { return new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(Url)); }
            catch { return null; }
        }
    }

    /// <summary>Validates the URL, then hands the decoded image to the assigner.</summary>
    public static async void Apply(string Url, Action<ImageSource?> Assign)
    {
        if (string.IsNullOrWhiteSpace(Url) || !Uri.TryCreate(Url, UriKind.Absolute, out _)) return;

        ImageSource? Source = await LoadAsync(Url);
        if (Source != null) Assign(Source);
    }
}
