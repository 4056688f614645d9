/*
 * Shows a color camera in a MediaPlayerElement and reads BGRA frames from it to decode QR codes.
 * Each new code goes to a callback on the UI dispatcher. DisposeAsync sets the stopped flag, which
 * Start, the frame handler and queued callbacks all check. It then tears down the reader, player
 * and capture.
 */
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Graphics.Imaging;
namespace EvraNex;
sealed class CheckInScanner : IAsyncDisposable
{
    DispatcherQueue dispatcher;
    MediaCapture? capture;
    MediaFrameReader? reader;
    MediaPlayer? player;
    MediaPlayerElement? element;
    Action<string>? found;
    /// <summary>
    /// The frame handler and queued UI actions read this while DisposeAsync sets it, and volatile
    /// makes each read see the latest value.
    /// </summary>
    volatile bool stopped;
    /// <summary>
    /// Set to 1 through Interlocked.Exchange while a frame is decoding, so FrameArrived events that
    /// overlap it are dropped, not queued.
    /// </summary>
    int decoding;
    long lastScan;
    /// <summary>
    /// Holds the last reported code, so a code that stays in view is reported once until a
    /// different code is decoded.
    /// </summary>
    string lastCode;
    public CheckInScanner(DispatcherQueue dispatcher) { this.dispatcher = dispatcher; lastCode = ""; }
    public async Task Start(MediaPlayerElement element, Action<string> found)
    {
        this.element = element; this.found = found;
        var capture = this.capture = new MediaCapture();
        await capture.InitializeAsync(new() {
            StreamingCaptureMode = StreamingCaptureMode.Video,
            MemoryPreference = MediaCaptureMemoryPreference.Cpu,
            SharingMode = MediaCaptureSharingMode.SharedReadOnly
        });
        // Dispose may have run during the await, so returning here avoids building a player for a
        // scanner that is already torn down.
        if (stopped) return;
        var source = capture.FrameSources.Values.FirstOrDefault(
            s => s.Info.SourceKind is MediaFrameSourceKind.Color) ?? throw new InvalidOperationException("Connect a camera to Windows, or use a USB scanner in the code field.");
        player = new() { AutoPlay = true, RealTimePlayback = true, IsMuted = true, Source = MediaSource.CreateFromMediaFrameSource(source) };
        element.SetMediaPlayer(player);
        reader = await capture.CreateFrameReaderAsync(source, "BGRA8");
        // A reader that arrives after Dispose is released here, as Dispose did not see it.
        if (stopped) { reader.Dispose(); reader = null; return; }
        reader.FrameArrived += Frame;
        if (await reader.StartAsync() != MediaFrameReaderStartStatus.Success)
            throw new InvalidOperationException("The camera is unavailable. Finish recording before scanning.");
    }
    void Frame(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        // Frames within 400 ms of the last attempt are skipped, which limits decoding to about 2.5
        // attempts per second whatever the camera frame rate.
        if (stopped || Environment.TickCount64 - lastScan < 400 || Interlocked.Exchange(ref decoding, 1) != 0) return;
        try
        {
            lastScan = Environment.TickCount64;
            using var frame = sender.TryAcquireLatestFrame();
            using var bitmap = frame?.VideoMediaFrame?.SoftwareBitmap;
            // The long cast keeps the product from overflowing int. A 4000x3000 frame is exactly
            // 12,000,000 pixels and is still decoded.
            if (bitmap is null || (long)bitmap.PixelWidth * bitmap.PixelHeight > 12_000_000) return;
            using var bgra = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            var bytes = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
            bgra.CopyToBuffer(bytes.AsBuffer());
            var code = QrCodec.Decode(bytes, bgra.PixelWidth, bgra.PixelHeight);
            if (code is null or { Length: 0 } or { Length: > 512 } || code == lastCode) return;
            lastCode = code;
            dispatcher.TryEnqueue(() => { if (!stopped) found?.Invoke(code); });
        }
        catch { }
        finally { Interlocked.Exchange(ref decoding, 0); }
    }
    public async ValueTask DisposeAsync()
    {
        // Clearing found as well means callbacks already queued on the dispatcher do nothing.
        stopped = true; found = null;
        if (reader is not null)
        {
            reader.FrameArrived -= Frame;
            try { await reader.StopAsync(); } catch { }
            reader.Dispose(); reader = null;
        }
        element?.SetMediaPlayer(null); element = null;
        player?.Pause(); player?.Dispose(); player = null;
        capture?.Dispose(); capture = null;
    }
}
