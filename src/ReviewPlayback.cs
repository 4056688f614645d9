/*
 * Wraps a Windows MediaPlayer around a single storage file for reviewing a take, exposing
 * position, duration and play state in seconds. Each control is guarded by Ready, which becomes
 * true only once the media has opened and is cleared on failure or disposal.
 */
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;

namespace EvraNex;

internal sealed class ReviewPlayback : IDisposable
{
    private readonly MediaSource source;
    /// <summary>
    /// Checked by the MediaOpened handler so an open that completes after Dispose cannot set Ready
    /// back to true.
    /// </summary>
    private volatile bool disposed;
    public bool Ready { get; private set; }
    /// <summary>
    /// Position and Duration report 0 until the media opens.
    /// </summary>
    public double Position => Ready ? Player.PlaybackSession.Position.TotalSeconds : 0;
    public double Duration => Ready ? Player.PlaybackSession.NaturalDuration.TotalSeconds : 0;
    public bool Playing => Ready && Player.PlaybackSession.PlaybackState == MediaPlaybackState.Playing;
    public MediaPlayer Player { get; } = new() { AutoPlay = false };
    public double Speed { get; private set; } = 1;

    public ReviewPlayback(StorageFile file)
    {
        source = MediaSource.CreateFromStorageFile(file);
        Player.MediaOpened += (_, _) => { if (!disposed) Ready = true; };
        Player.MediaFailed += (_, _) => { Ready = false; };
        Player.Source = source;
    }

    public void SetSpeed(double value)
    {
        // Out-of-range or non-finite rates are ignored silently, leaving the previous speed in
        // place.
        if (disposed || !double.IsFinite(value) || value < .5 || value > 2) return;
        Speed = value;
        Player.PlaybackSession.PlaybackRate = value;
    }

    public void Play()
    {
        if (!Ready) return;
        // Playing from the end, within 0.02 seconds of it, rewinds to the start first.
        if (Position >= Duration - .02) Seek(0);
        Player.PlaybackSession.PlaybackRate = Speed;
        Player.Play();
    }

    public void Pause() { if (!disposed) Player.Pause(); }

    public void Seek(double seconds)
    {
        if (!Ready || !double.IsFinite(seconds)) return;
        // Clamps into the range 0 to Duration, so a Skip far backwards lands on 0 and one past the
        // end lands on Duration.
        Player.PlaybackSession.Position = TimeSpan.FromSeconds(Math.Clamp(seconds, 0, Math.Max(0, Duration)));
    }

    public void Skip(double seconds) => Seek(Position + seconds);

    public void NextFrame()
    {
        if (!Ready) return;
        Pause();
        Player.StepForwardOneFrame();
    }

    public void Dispose()
    {
        // A second call returns at once; the player is detached from its source before both are
        // disposed.
        if (disposed) return;
        disposed = true;
        Ready = false;
        Player.Pause();
        Player.Source = null;
        Player.Dispose();
        source.Dispose();
    }
}
