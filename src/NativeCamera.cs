using System.IO;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using EvraNex.Core;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Playback;

namespace EvraNex;

sealed class NativeCamera(CastingStore store, DispatcherQueue dispatcher) : IDisposable
{
    MediaCapture? capture; MediaPlayer? preview; (Take Take, string Path)? active; readonly SemaphoreSlim captureLock = new(1, 1);
    DispatcherQueueTimer? diskTimer;
    bool disposeAfterTake;
    public DateTimeOffset? StartedAt { get; private set; }
    public bool Ready => capture is not null;

    public async Task Enable(MediaPlayerElement element)
    {
        // A second Enable reuses the open device, cancels a release waiting on the take, and only
        // reattaches the existing preview player.
        if (capture is not null) { disposeAfterTake = false; element.SetMediaPlayer(preview); return; }
        var c = new MediaCapture();
        try
        {
            await c.InitializeAsync(new MediaCaptureInitializationSettings
            { StreamingCaptureMode = StreamingCaptureMode.AudioAndVideo, SharingMode = MediaCaptureSharingMode.ExclusiveControl });
            // The window might close while the camera is initialising
            // asynchronously. Do not attach it to a dead visual tree.
            if (!element.IsLoaded) { c.Dispose(); return; }
            var source = c.FrameSources.Values.FirstOrDefault(s => s.Info.MediaStreamType == MediaStreamType.VideoPreview)
                       ?? c.FrameSources.Values.FirstOrDefault(s => s.Info.SourceKind == MediaFrameSourceKind.Color);
            if (source is null) throw new InvalidOperationException("No camera preview is available. Connect a camera to Windows and try again.");
            preview = new MediaPlayer { RealTimePlayback = true, AutoPlay = true, Source = MediaSource.CreateFromMediaFrameSource(source) };
            element.SetMediaPlayer(preview);
            capture = c;
            c.Failed += InterruptedFromDevice;
            // Device events arrive off the UI thread; the stop is queued onto the dispatcher like
            // the timer's.
            c.RecordLimitationExceeded += _ => dispatcher.TryEnqueue(async () => await Stop(true));
        }
        catch { c.Dispose(); throw; }
    }

    public async Task Start(Person person)
    {
        await captureLock.WaitAsync();
        try
        {
            // store.Recording, not active, guards a second take, so a take still being finished in
            // the store also blocks a new one.
            if (capture is null || store.Recording) return;
            active = store.BeginCapture(person, true);
            try
            {
                // The UI thread never waits for device I/O or disk flush.
                var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(active.Value.Path)!);
                // FailIfExists never overwrites an existing file; a collision throws and the catch
                // below resets the recording state.
                var file = await folder.CreateFileAsync(Path.GetFileName(active.Value.Path), Windows.Storage.CreationCollisionOption.FailIfExists);
                await capture.StartRecordToStorageFileAsync(MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD1080p), file);
                StartedAt = DateTimeOffset.UtcNow;
                diskTimer ??= dispatcher.CreateTimer();
                diskTimer.Interval = TimeSpan.FromSeconds(3);
                // Removing before adding keeps exactly one CheckSpace handler on the reused timer
                // across repeated takes.
                diskTimer.Tick -= CheckSpace;
                diskTimer.Tick += CheckSpace;
                diskTimer.Start();
                store.Notice = "Recording locally · keep the app open until the take is saved";
            }
            catch { store.Recording = false; active = null; if (disposeAfterTake) Dispose(); throw; }
        }
        finally { captureLock.Release(); }
    }

    /// <summary>
    /// async void so it can be a timer Tick handler; any exception other than IOException escapes
    /// to the dispatcher. Stop(true) still waits on captureLock, so a check that fires during Start
    /// waits its turn.
    /// </summary>
    async void CheckSpace(DispatcherQueueTimer sender, object args)
    {
        if (active is null) return;
        try
        {
            // The floor is 256L * 1024 * 1024 = 268,435,456 bytes (256 MiB), checked every 3
            // seconds on the drive that holds the take's file.
            if (new DriveInfo(Path.GetPathRoot(active.Value.Path)!).AvailableFreeSpace < 256L * 1024 * 1024)
            {
                sender.Stop();
                store.Fail(new IOException("Recording stopped to preserve disk space. Saving the captured take."));
                await Stop(true);
            }
        }
        catch (IOException exception) { sender.Stop(); store.Fail(exception); await Stop(true); }
    }
    public async Task Stop(bool interrupted = false)
    {
        await captureLock.WaitAsync();
        try
        {
            if (capture is null || active is null) return;
            diskTimer?.Stop();
            StartedAt = null;
            // active is cleared before StopRecordAsync is awaited, so a second Stop from the
            // timer, a device failure or the record limit returns at the null check instead of
            // finishing the same take twice.
            var item = active.Value; active = null;
            try { await capture.StopRecordAsync(); }
            catch (Exception exception) { interrupted = true; store.Fail(exception); }
            // Persistence is awaited before the slot is released: a new clip
            // can never overtake the one whose storage handle is draining.
            await store.FinishCapture(item.Take, item.Path, interrupted);
            // A Dispose that came during the take releases the device now that it is saved.
            if (disposeAfterTake) Dispose();
        }
        finally { captureLock.Release(); }
    }
    public void Dispose()
    {
        // While a take is recording, the device and timer are left running until Stop saves it.
        disposeAfterTake = store.Recording;
        if (disposeAfterTake) return; // never drop a take by navigating away
        diskTimer?.Stop(); preview?.Dispose(); preview = null; capture?.Dispose(); capture = null;
    }

    void InterruptedFromDevice(MediaCapture _, MediaCaptureFailedEventArgs error) =>
        dispatcher.TryEnqueue(async () => { store.Fail(new InvalidOperationException("Camera interrupted: " + error.Message)); await Stop(true); });
}
