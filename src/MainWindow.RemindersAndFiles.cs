/*
 * Runs the main window's check-in reminder dialog and its file transfers: a CSV report export,
 * copying a take's recording out, and bringing a video file in as a new take. Each method checks
 * store state or asks the user first, with a WinRT picker tied to this window's handle or a
 * ContentDialog, and then passes the work to store calls. ExportTake copies the file that Playback
 * returns and deletes it afterwards. UploadTakes copies into the destination that BeginCapture
 * returns and then calls FinishCapture.
 */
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
    async Task CheckInReminders()
    {
        // No dialog opens without a workspace, without edit rights, or while a public display is
        // set.
        if (store.Workspace == null || !store.CanEdit || store.Workspace.PublicDisplay != null) return;
        // The context is taken once, before the dialog opens, and every send from this dialog
        // reuses it.
        var context = CheckInContext.Capture(store.Workspace, store.ProductionId, store.Date);
        // At most 100 candidates are listed and each starts ticked.
        var candidates = CheckInReminder.Candidates(store.People).Take(100).ToArray();
        var email = new CheckBox { Content = "Email", IsChecked = true }; var sms = new CheckBox { Content = "Text message", IsChecked = true };
        var boxes = candidates.Select(p => new CheckBox { Content = p.Name + " · " + Clock(p.ScheduledTime), Tag = p.Id, IsChecked = true }).ToArray();
        var result = Label(store.Rehearsal ? "Local rehearsal · no messages are sent." : "", 14, false, Muted);
        // The dialog is declared before it is assigned so that Refresh and the click handler below
        // can refer to it.
        ContentDialog? dialog = null;
        dialog = new ContentDialog { XamlRoot = root.XamlRoot, Title = "Check-in reminders", CloseButtonText = "Cancel", PrimaryButtonText = "Send reminders", Content = V(
            Label("Only selected talent who have not checked in will be contacted. LANNETEC checks attendance again before sending. A connection is required.", 14, false, Muted),
            H(email, sms), new ScrollViewer { Content = V(boxes), MaxHeight = 180 },
            Card(V(Label("Message preview", 16, true), Label("Please check in when you arrive for your audition using your personal check-in link. If your plans have changed, contact the casting team."), Label("Each message includes that talent’s personal check-in link.", 12, false, Muted))), result) };
        bool sending = false, attempted = false;
        // After any attempt the button reads "Retry failed". Otherwise its text is null, which
        // hides the button, whenever no talent is ticked.
        void Refresh() { if (dialog != null) dialog.PrimaryButtonText = attempted ? "Retry failed" : (boxes.Any(b => b.IsChecked == true) ? "Send reminders" : null); }
        foreach (var item in boxes.Append(email).Append(sms)) item.Click += (_, _) => Refresh();
        Refresh();
        // Closing is blocked while a send is in progress.
        dialog.Closing += (_, e) => { if (sending) e.Cancel = true; };
        dialog.PrimaryButtonClick += async (_, e) => {
            var selected = boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag!).ToHashSet();
            var items = candidates.Where(p => selected.Contains(p.Id)).ToArray();
            // If nothing is ticked or both channels are off, the click is cancelled and the dialog
            // stays open.
            if (items.Length == 0 || (email.IsChecked != true && sms.IsChecked != true)) { e.Cancel = true; return; }
            // Cancelling here keeps the dialog open during the await, and disabling the boxes
            // stops the selection from changing mid-send.
            sending = true; e.Cancel = true; foreach (var b in boxes.Append(email).Append(sms)) b.IsEnabled = false; dialog.PrimaryButtonText = "Sending…";
            var delivery = await store.SendCheckInReminders(context, items, email.IsChecked == true, sms.IsChecked == true, result);
            attempted = attempted || delivery.Attempted;
            // Only the talent whose delivery failed stay ticked, so a retry reminds nobody twice.
            sending = false; foreach (var item in boxes) { item.IsEnabled = true; item.IsChecked = delivery.Failed.Any(p => p.Id == (string)item.Tag!); } email.IsEnabled = sms.IsEnabled = true; Refresh();
            // The dialog closes only when nothing failed. Otherwise it stays open, showing only
            // the failed talent, ready for a retry.
            if (delivery.Failed.Length == 0) dialog.Hide();
        };
        await dialog.ShowAsync();
    }

    async Task ExportReport()
    {
        var picker = new Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = "Casting-" + store.Date };
        picker.FileTypeChoices.Add("CSV report", new List<string> { ".csv" });
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var file = await picker.PickSaveFileAsync();
        if (file == null) return;
        var rows = new List<string> { "Talent,Role,Status,Local takes" };
        // Each field is quoted and its inner quotes are doubled, so Ann "A" becomes "Ann ""A""".
        // The last column counts takes whose AuditionId equals the person's Id.
        rows.AddRange(store.People.Select(p => string.Join(',', new[] { p.Name, p.Role, p.Arrival, store.Takes.Count(t => t.AuditionId == p.Id).ToString() }.Select(v => '"' + v.Replace("\"", "\"\"") + '"'))));
        await Windows.Storage.FileIO.WriteTextAsync(file, string.Join("\r\n", rows));
        store.Notice = "Report exported"; store.Notify();
    }

    async Task ExportTake(Take take)
    {
        // A take that is not in the open store's takes is rejected before any picker appears.
        if (store.Workspace is null || !store.Takes.Any(t => t.Id == take.Id)) throw new InvalidOperationException("This take is outside the open production.");
        store.Workspace.Authorize(take.ProductionId, false);
        var picker = new Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = Path.GetFileNameWithoutExtension(take.FileName) };
        // Only .mov and .mp4 are offered: a name ending in .mov, in any case, keeps .mov, and
        // every other name gets .mp4.
        picker.FileTypeChoices.Add("Video recording", new List<string> { take.FileName.EndsWith(".mov", StringComparison.OrdinalIgnoreCase) ? ".mov" : ".mp4" });
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var target = await picker.PickSaveFileAsync(); if (target == null) return;
        var path = await store.Playback(take);
        // The copy runs off the UI thread and overwrites the target. The finally block deletes the
        // playback file even if the copy throws.
        try { await Task.Run(() => File.Copy(path, target.Path, true)); store.Notice = "Recording copy saved to " + target.Name; footer.Text = store.Notice; }
        finally { File.Delete(path); }
    }

    async Task UploadTakes(Person person)
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { ".mp4", ".mov" } };
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var source = await picker.PickSingleFileAsync(); if (source == null) return;
        var (take, destination) = store.BeginCapture(person, false);
        // The stored name is built from the take Id plus the source's extension, with .mp4 for
        // anything that is not .mov.
        take.FileName = "casting-" + take.Id + (source.FileType.Equals(".mov", StringComparison.OrdinalIgnoreCase) ? ".mov" : ".mp4");
        // If saving the receipt or copying fails, Recording is reset before rethrowing, so
        // FinishCapture never runs for a partial file.
        try { store.Vault.SaveReceipt(take); await Task.Run(() => File.Copy(source.Path, destination, true)); } catch { store.Recording = false; throw; }
        await store.FinishCapture(take, destination, false);
    }
}
