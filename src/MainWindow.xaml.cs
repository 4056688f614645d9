using CastingApi;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Media.Capture;
using Windows.Graphics.Imaging;
using Windows.Media.FaceAnalysis;
using EvraNex.Core;
using System.Runtime.InteropServices;
using Windows.Graphics;

namespace EvraNex;
public sealed partial class MainWindow : Window
{
    async Task CheckForUpdates()
    {
        // Re-entry is blocked while a dialog is open. No check starts during a recording or while
        // a public display is attached.
        if (showingUpdates || store.Recording || store.Workspace?.PublicDisplay != null) return;
        showingUpdates = true;
        using CancellationTokenSource closed = new();
        try
        {
            Version? v = typeof(App).Assembly.GetName().Version;
            string version = $"{v?.Major}.{v?.Minor}.{v?.Build}";
            // The build number always comes from the assembly revision. For a packaged install the
            // package version replaces the displayed version, e.g. 2.4.1.0.
            int build = v?.Revision ?? 0; bool storeInstallation = WindowsPackage.HasIdentity;
            if (storeInstallation) { var p = Windows.ApplicationModel.Package.Current.Id.Version; version = $"{p.Major}.{p.Minor}.{p.Build}.{p.Revision}"; }
            string architecture = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
            var status = Label("Checking with LANNETEC…", 15, false); var notes = Label(""); var progress = new ProgressRing { IsActive = true, Width = 24, Height = 24 };
            var again = Button("Check again", () => { }, false, true); var download = Button("Download update", () => { }, true, true); download.Visibility = Visibility.Collapsed;
            string? release = null;
            var panel = V(V(Label("LANNETEC Casting", 21, true), Label($"Installed {version} · build {build} · Windows {architecture} · {(storeInstallation ? "Microsoft Store" : "secure installer")}", 12, false, Muted)), H(progress, status), notes, download, again);
            panel.MaxWidth = 500;
            var dialog = new ContentDialog { XamlRoot = root.XamlRoot, Title = "Check for Updates", Content = panel, CloseButtonText = "Done" };
            void Retry(object? sender = null, RoutedEventArgs? e = null) {
                status.Text = "Checking securely…"; notes.Text=""; progress.IsActive = true; download.Visibility=Visibility.Collapsed;
                _ = Task.Run(async () => {
                    try {
                        Global.ServerBase = Preferences.ServerBase; await new Control().CheckForUpdate(); var result = Control.LastUpdateCheck;
                        // Results arrive on a thread-pool thread. They are marshalled back to the
                        // UI thread and dropped if the dialog has already closed.
                        DispatcherQueue.TryEnqueue(() => { if (!closed.IsCancellationRequested) ApplyCheck(result, ref release, downloadUrl: null); });
                    } catch {
                        DispatcherQueue.TryEnqueue(() => { if (!closed.IsCancellationRequested) { progress.IsActive=false; status.Text="LANNETEC Casting could not reach LANNETEC.\nCheck your connection and try again."; } });
                    }
                });
            }
            again.Click += Retry; download.Click += async (_,_) => {
                if (release == null) return;
                download.IsEnabled=false; again.IsEnabled=false; progress.IsActive=true; status.Text="Downloading securely. Your casting data stays on this device.";
                try {
                    // The download runs off the UI thread, and the Control instance is returned
                    // with the result because StartUpgrade is called on it.
                    var package = await Task.Run(async () => { var p=new Control(); return (await p.DownloadUpdate(), p); }); var result = package.Item1;
                    // The package instance that downloaded the update also starts the upgrade. The
                    // key is unregistered so the new instance can register it. The process exits
                    // so the installer can replace files still in use. The two-second delay keeps
                    // the status visible before the window disappears.
                    if (result.Succeeded) { status.Text="Update verified. Finishing installation…"; await Task.Delay(2000); package.Item2.StartUpgrade(release); Microsoft.Windows.AppLifecycle.AppInstance.GetCurrent().UnregisterKey(); System.Environment.Exit(0); }
                    else { progress.IsActive=false; download.IsEnabled=again.IsEnabled=true; status.Text=result.Message; }
                } catch { progress.IsActive=false; download.IsEnabled=again.IsEnabled=true; status.Text="The update could not be applied. Your current installation remains unchanged."; }
            };
            dialog.Opened += (_,_) => { Global.ServerBase=Preferences.ServerBase; Retry(); };
            dialog.Closed += (_,_) => { closed.Cancel(); showingUpdates = false; };
            await dialog.ShowAsync();
        }
        finally { closed.Cancel(); showingUpdates = false; }
    }

    async Task ManageReminders()
    {
        if (store.Workspace == null || !store.CanEdit || store.Workspace.PublicDisplay != null) return;
        var context = CheckInContext.Capture(store.Workspace, store.ProductionId, store.Date);
        // At most 100 candidates are offered in one dialog.
        var candidates = CheckInReminder.Candidates(store.People).Take(100).ToArray();
        var email = new CheckBox { Content = "Email", IsChecked = true }; var sms = new CheckBox { Content = "Text message", IsChecked = true };
        var boxes = candidates.Select(p => new CheckBox { Content = p.Name + " · " + Clock(p.ScheduledTime), Tag = p.Id, IsChecked = true }).ToArray();
        var result = Label(store.Rehearsal ? "Local rehearsal · no messages are sent." : "", 14, false, Muted);
        ContentDialog? dialog = null;
        dialog = new ContentDialog { XamlRoot = root.XamlRoot, Title = "Check-in reminders", CloseButtonText = "Cancel", PrimaryButtonText = "Send reminders", Content = V(
            Label("Only selected talent who have not checked in will be contacted. LANNETEC checks attendance again before sending. A connection is required.", 14, false, Muted),
            H(email, sms), new ScrollViewer { Content = V(boxes), MaxHeight = 180 },
            Card(V(Label("Message preview", 16, true), Label("Please check in when you arrive for your audition using your personal check-in link. If your plans have changed, contact the casting team."), Label("Each message includes that talent’s personal check-in link.", 12, false, Muted))), result) };
        bool sending = false, attempted = false;
        // A null button text hides the primary button when nothing is selected. Once any send was
        // attempted, the button offers a retry instead.
        void Refresh() { if (dialog != null) dialog.PrimaryButtonText = attempted ? "Retry failed" : (boxes.Any(b => b.IsChecked == true) ? "Send reminders" : null); }
        foreach (var item in boxes.Append(email).Append(sms)) item.Click += (_, _) => Refresh();
        Refresh();
        // The dialog cannot be dismissed mid-send, because the handler below still writes to its
        // controls.
        dialog.Closing += (_, e) => { if (sending) e.Cancel = true; };
        dialog.PrimaryButtonClick += async (_, e) => {
            var selected = boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag!).ToHashSet();
            var items = candidates.Where(p => selected.Contains(p.Id)).ToArray();
            if (items.Length == 0 || (email.IsChecked != true && sms.IsChecked != true)) { e.Cancel = true; return; }
            // Setting e.Cancel keeps the dialog open while the awaited send runs. The inputs stay
            // locked until it returns.
            sending = true; e.Cancel = true; foreach (var b in boxes.Append(email).Append(sms)) b.IsEnabled = false; dialog.PrimaryButtonText = "Sending…";
            var delivery = await store.SendCheckInReminders(context, items, email.IsChecked == true, sms.IsChecked == true, result);
            // This flag stays true after the first attempt even if later calls attempt nothing.
            attempted = attempted || delivery.Attempted;
            sending = false; foreach (var item in boxes) item.IsEnabled = true; email.IsEnabled = sms.IsEnabled = true; Refresh();
            // The dialog stays open when any delivery failed, so those can be retried.
            if (delivery.Failed.Length == 0) dialog.Hide();
        };
        await dialog.ShowAsync();
    }

    async Task ExportReport(object? sender, Microsoft.UI.Xaml.RoutedEventArgs? e)
    {
        var picker = new Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = "Casting-" + store.Date };
        picker.FileTypeChoices.Add("CSV report", new List<string> { ".csv" });
        // Desktop WinUI pickers need the owner window handle before they can be shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var file = await picker.PickSaveFileAsync();
        if (file == null) return;
        var rows = new List<string> { "Talent,Role,Status,Local takes" };
        // Every field is quoted and inner quotes are doubled, so commas and quotes survive. For
        // example, Ann "A" becomes "Ann ""A""".
        rows.AddRange(store.People.Select(p => string.Join(',', new[] { p.Name, p.Role, p.Arrival, store.Takes.Count(t => t.AuditionId == p.Id).ToString() }.Select(v => '"' + v.Replace("\"", "\"\"") + '"'))));
        await Windows.Storage.FileIO.WriteTextAsync(file, string.Join("\r\n", rows));
        store.Notice = "Report exported"; store.Notify();
    }

    async Task OpenRecording(Take take)
    {
        // Only takes in the open production can be exported. Authorize runs before any file is
        // produced.
        if (store.Workspace is null || !store.Takes.Any(t => t.Id == take.Id)) throw new InvalidOperationException("This take is outside the open production.");
        store.Workspace.Authorize(take.ProductionId, false);
        var picker = new Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = Path.GetFileNameWithoutExtension(take.FileName) };
        picker.FileTypeChoices.Add("Video recording", new List<string> { take.FileName.EndsWith(".mov", StringComparison.OrdinalIgnoreCase) ? ".mov" : ".mp4" });
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var target = await picker.PickSaveFileAsync(); if (target == null) return;
        var path = await store.Playback(take);
        // The playback file is a temporary copy. It is deleted even if copying fails, and an
        // existing target is overwritten.
        try { await Task.Run(() => File.Copy(path, target.Path, true)); store.Notice = "Recording copy saved to " + target.Name; footer.Text = store.Notice; }
        finally { File.Delete(path); }
    }

    async Task UploadTakes(Person person)
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { ".mp4", ".mov" } };
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var source = await picker.PickSingleFileAsync(); if (source == null) return;
        var (take, destination) = store.BeginCapture(person, false);
        take.FileName = "casting-" + take.Id + (source.FileType.Equals(".mov", StringComparison.OrdinalIgnoreCase) ? ".mov" : ".mp4");
        // The receipt is saved before the copy. On failure, Recording is cleared so the store is
        // not left in a recording state, and the error is rethrown.
        try { store.Vault.SaveReceipt(take); await Task.Run(() => File.Copy(source.Path, destination, true)); } catch { store.Recording = false; throw; }
        await store.FinishCapture(take, destination, false);
    }
}
