using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace EvraNex;

/// <summary>Pictures and video facts read through Windows' own decoders.</summary>
internal static class NativeMedia
{
    /// <summary>
    /// Decodes any picture Windows can read and encodes it again as a JPEG of at most 256 pixels a
    /// side, so nothing but pixels is kept. Null when it does not decode.
    /// </summary>
    public static async Task<byte[]?> Portrait(byte[] bytes)
    {
        try
        {
            using var input = new InMemoryRandomAccessStream();
            await input.WriteAsync(bytes.AsBuffer());
            input.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(input);
            double scale = Math.Min(1, 256d / Math.Max(decoder.OrientedPixelWidth, decoder.OrientedPixelHeight));
            using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                new BitmapTransform { ScaledWidth = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * scale)), ScaledHeight = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * scale)), InterpolationMode = BitmapInterpolationMode.Fant },
                ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
            using var output = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, output);
            // JPEG has no alpha, so transparent pixels are flattened before encoding.
            using var opaque = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore);
            encoder.SetSoftwareBitmap(opaque);
            await encoder.FlushAsync();
            var result = new byte[output.Size];
            output.Seek(0);
            await output.ReadAsync(result.AsBuffer(), (uint)result.Length, InputStreamOptions.None);
            return result;
        }
        catch { return null; }
    }

    /// <summary>
    /// Seconds of video; a file with no playable video throws.
    /// </summary>
    public static async Task<double> VideoDuration(StorageFile file)
    {
        var video = await file.Properties.GetVideoPropertiesAsync();
        if (video.Width == 0 || video.Height == 0 || video.Duration <= TimeSpan.Zero)
            throw new InvalidDataException("This file has no playable video.");
        return video.Duration.TotalSeconds;
    }
}
