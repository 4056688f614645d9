/*
 * Encodes text with QrCodec and writes the resulting pixel bytes into a new WriteableBitmap of
 * matching size, invalidating it so the image redraws.
 */
using ZXing.Rendering;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Runtime.InteropServices.WindowsRuntime;

namespace EvraNex;
internal static class CastingQrImage
{
    public static WriteableBitmap Make(string text)
    {
        var data = QrCodec.Encode(text);
        var bitmap = new WriteableBitmap(data.Width, data.Height);
        using (var stream = bitmap.PixelBuffer.AsStream()) { stream.Write(data.Pixels); bitmap.Invalidate(); }
        return bitmap;
    }
}
