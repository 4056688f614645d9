/*
 * Renders opening and closing slate cards as PNG images from a take's slate details, then renders
 * an MP4 that plays the intro card, the source recording and the outro card in sequence. Card
 * draws one card with GDI+, and Render calls it twice on a worker thread before handing both files
 * to a Windows media composition. The card files get a unique name next to the output and are
 * deleted whether rendering succeeds or not. The output is created new and is removed again if the
 * render does not finish.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using EvraNex.Core;

namespace EvraNex;

internal static class RecordingSlates
{
    /// <summary>
    /// Display time of each card in the rendered video, in seconds.
    /// </summary>
    public const double Seconds = 2;

    /// <summary>
    /// Throws before drawing anything when the take has no slate; closing chooses the heading text,
    /// and logo is the fallback image used when the slate carries no organization logo.
    /// </summary>
    public static void Card(Take take, bool closing, string path, byte[] logo)
    {
        RecordingSlate slate = take.Slate ?? throw new InvalidDataException("The slate details are missing.");
        using var image = new Bitmap(1920, 1080, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(image);
        // The layout below uses a 1280 by 720 coordinate space; the 1.5 scale maps it onto the
        // 1920 by 1080 bitmap, so the 1280-wide accent bar spans the full width and is 9 pixels
        // tall.
        graphics.ScaleTransform(1.5f, 1.5f);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        graphics.Clear(Color.FromArgb(14, 23, 43));
        using var accent = new SolidBrush(Color.FromArgb(65, 155, 235));
        graphics.FillRectangle(accent, 0, 0, 1280, 6);
        // Institutional logos have varied backgrounds. Reserve a neutral white
        // well so a transparent mark cannot become difficult to read.
        if (slate.OrganizationLogo is not null)
            graphics.FillRectangle(Brushes.White, 1084, 40, 156, 88);
        // The logo is fitted into a box inset 8 units inside the white well, and the well is drawn
        // only for an organization logo, not for the fallback.
        Logo(slate.OrganizationLogo ?? logo, new RectangleF(1092, 48, 140, 72), graphics);
        Label(closing ? "END OF AUDITION" : "LANNETEC AUDITION", 142, 34, 20, Color.Turquoise);
        Label(take.TalentName, 204, 100, 48);
        Label(take.Role, 311, 65, 30);
        Label(slate.Production, 385, 52, 26);
        Label($"TAKE {take.Number}", 449, 36, 23, Color.Turquoise);
        // An empty location or date is dropped, so the separator appears only between two present
        // values; with both empty an empty line is drawn.
        Label(string.Join(" · ", new[] { slate.Location, slate.Date }.Where(s => s.Length > 0)), 508, 58, 19, Color.LightGray);
        Label(slate.Organization, 588, 50, 22);
        Label("Powered by Unified Production Platform", 666, 30, 14, Color.LightGray);
        image.Save(path, ImageFormat.Png);

        // Each label is centred in a 1200-wide band starting 40 units in, at its own top and
        // height, and text wider than the band is cut with an ellipsis.
        void Label(string value, float top, float height, float size, Color? color = null)
        {
            using var font = new Font("Segoe UI", size, System.Drawing.FontStyle.Bold, GraphicsUnit.Pixel);
            using var brush = new SolidBrush(color ?? Color.White);
            using var format = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Near,
                Trimming = StringTrimming.EllipsisCharacter
            };
            // Values are also truncated to 500 characters before layout.
            graphics.DrawString(value[..Math.Min(value.Length, 500)], font, brush, new RectangleF(40, top, 1200, height), format);
        }
    }

    public static async Task Render(string source, Take take, string output, byte[] logo)
    {
        // The temporary cards share a random stem in the output folder, so concurrent renders into
        // the same folder do not collide.
        string stem = Path.Combine(Path.GetDirectoryName(output)!, "playback-slate-" + Guid.NewGuid());
        string intro = stem + "-intro.png", outro = stem + "-outro.png";
        bool finished = false, created = false;
        try
        {
            // Card drawing is synchronous GDI+ work, so it runs off the calling thread, and both
            // files must exist before the clips are created from them.
            await Task.Run(() =>
            {
                Card(take, false, intro, logo);
                Card(take, true, outro, logo);
            });
            var composition = new Windows.Media.Editing.MediaComposition();
            composition.Clips.Add(await Windows.Media.Editing.MediaClip.CreateFromImageFileAsync(
                await Windows.Storage.StorageFile.GetFileFromPathAsync(intro), TimeSpan.FromSeconds(Seconds)));
            Windows.Media.Editing.MediaClip main = await Windows.Media.Editing.MediaClip.CreateFromFileAsync(
                await Windows.Storage.StorageFile.GetFileFromPathAsync(source));
            composition.Clips.Add(main);
            composition.Clips.Add(await Windows.Media.Editing.MediaClip.CreateFromImageFileAsync(
                await Windows.Storage.StorageFile.GetFileFromPathAsync(outro), TimeSpan.FromSeconds(Seconds)));
            var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(output)!);
            // FailIfExists stops the render from overwriting an existing file, and the cleanup
            // below only ever deletes an output this call created and did not finish.
            Windows.Storage.StorageFile file = await folder.CreateFileAsync(
                Path.GetFileName(output), Windows.Storage.CreationCollisionOption.FailIfExists);
            // Set only after the file was created here; if CreateFileAsync fails because the name
            // exists, created stays false and the finally block leaves that file alone.
            created = true;
            // This is intentionally long relative to the source, but still has
            // a hard ceiling so a failed renderer cannot become an infinite wait.
            using var timeout = new CancellationTokenSource(
                TimeSpan.FromSeconds(Math.Clamp(main.OriginalDuration.TotalSeconds * 5, 60, 3600)));
            Windows.Media.Transcoding.TranscodeFailureReason result =
                await composition.RenderToFileAsync(file, Windows.Media.Editing.MediaTrimmingPreference.Precise,
                    Windows.Media.MediaProperties.MediaEncodingProfile.CreateMp4(
                        Windows.Media.MediaProperties.VideoEncodingQuality.HD1080p)).AsTask(timeout.Token);
            if (result != Windows.Media.Transcoding.TranscodeFailureReason.None)
                throw new IOException("Slates could not be finished. The original remains available for recovery. " + result);
            finished = true;
        }
        finally
        {
            foreach (string temporary in new[] { intro, outro })
                if (File.Exists(temporary)) File.Delete(temporary);
            // The temporary cards are removed in every case, but a partly written output is
            // removed only when this call created it and the render failed or threw.
            if (created && !finished && File.Exists(output)) File.Delete(output);
        }
    }

    /// <summary>
    /// Draws nothing for null or empty data; otherwise it scales the image uniformly to fit the
    /// bounds and centres it, so a 280 by 72 logo in a 140 by 72 box becomes 140 by 36 and is drawn
    /// 18 units down.
    /// </summary>
    private static void Logo(byte[] data, RectangleF bounds, Graphics graphics)
    {
        if (data is null || data.Length == 0) return;
        using var stream = new MemoryStream(data);
        using Image image = Image.FromStream(stream);
        float scale = Math.Min(bounds.Width / image.Width, bounds.Height / image.Height);
        float width = image.Width * scale, height = image.Height * scale;
        graphics.DrawImage(image, bounds.X + (bounds.Width - width) / 2,
            bounds.Y + (bounds.Height - height) / 2, width, height);
    }
}
