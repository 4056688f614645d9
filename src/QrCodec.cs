using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.Rendering;

namespace EvraNex;

/// <summary>
/// QR codes for check-in, drawn and read by ZXing.Net.
/// </summary>
internal static class QrCodec
{
    /// <summary>
    /// BGRA pixels, four bytes each, the order WriteableBitmap expects.
    /// </summary>
    public static PixelData Encode(string text) => new BarcodeWriterPixelData
    {
        Format = BarcodeFormat.QR_CODE,
        Options = new QrCodeEncodingOptions { Width = 320, Height = 320, Margin = 2, CharacterSet = "UTF-8" }
    }.Write(text);

    public static string? Decode(byte[] bgra, int width, int height) => new BarcodeReaderGeneric
    {
        AutoRotate = true,
        Options = new DecodingOptions { PossibleFormats = [BarcodeFormat.QR_CODE], TryHarder = true }
    }.Decode(new RGBLuminanceSource(bgra, width, height, RGBLuminanceSource.BitmapFormat.BGRA32))?.Text;
}
