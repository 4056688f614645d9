/*
 * Runs the main window's check-in and public-display flows against the shared store. An
 * interrupted save is resolved either by matching it to a saved evaluation or by queuing a
 * separate item after a second confirmation. Scanning captures the workspace, production and date,
 * then checks them again before each check-in and on a two-second timer, closing the dialog once
 * they no longer hold. A public display is turned on by writing PublicDisplay in a store
 * transaction, and it is cleared only after Windows Hello verification succeeds.
 */
using static EvraNex.CastingApi;
using EvraNex.Core;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Security.Credentials.UI;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace EvraNex;

public sealed partial class MainWindow : Window
{
    private async Task Resolve(Operation operation)
    {
            // Only feedback operations load saved evaluations; any other kind gets an empty list,
            // so only the separate-item path or Cancel is open.
            List<ResolutionChoice> choices = operation.Kind == "feedback" ? await store.ResolutionChoices(operation.Id) : [];
            ComboBox selector = new ComboBox { Header = "Matching saved evaluation", ItemsSource = choices, DisplayMemberPath = "CreatedAt", MinWidth = 380, PlaceholderText = "Choose a saved evaluation" };
            ContentDialog dialog = new ContentDialog { XamlRoot = root.XamlRoot, Title = "Resolve an interrupted save", Content = V(Label("LANNETEC may have received the previous request. Your original is still saved here. Choose a matching evaluation, or send a separate item after checking LANNETEC. A separate item can create a duplicate.", 14, false, null), selector), PrimaryButtonText = "Use selected LANNETEC evaluation", SecondaryButtonText = "Send separate item…", CloseButtonText = "Cancel", IsPrimaryButtonEnabled = false };
            // The primary button starts disabled and is enabled only while a ResolutionChoice is
            // selected, so Resolve always receives a real choice id.
            selector.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = selector.SelectedItem is ResolutionChoice;
            ContentDialogResult result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary && selector.SelectedItem is ResolutionChoice choice)
                await store.Resolve(operation.Id, choice.Id);
            // Queuing a separate item passes a null choice id, and only after a second
            // confirmation; cancelling either dialog leaves the operation unresolved.
            if (result == ContentDialogResult.Secondary)
            {
                ContentDialog confirm = new() { XamlRoot = root.XamlRoot, Title = "Queue a separate item?", Content = "A duplicate can be created if the earlier request succeeded. Continue only after checking the existing LANNETEC record.", PrimaryButtonText = "Queue separate item", CloseButtonText = "Cancel" };
                if (await confirm.ShowAsync() == ContentDialogResult.Primary) await store.Resolve(operation.Id, null);
            }
    }

    private async Task ScanCheckIn()
    {
            // Returns silently when there is no workspace, a recording is running, or editing is
            // not allowed.
            if (store.Workspace == null || store.Recording || !store.CanEdit) return;
            var context = CheckInContext.Capture(store.Workspace!, store.ProductionId, store.Date);
            // The context is validated once before anything is shown; a failure goes to store.Fail
            // and no dialog opens.
            try { context.Validate(store.Workspace, store.ProductionId, store.Date); } catch (Exception ex) { store.Fail(ex); return; }
            // The window's own camera object is disposed before the dialog creates its own
            // scanner.
            camera.Dispose();
            MediaPlayerElement preview = new() { Height = 230, Width = 520, AreTransportControlsEnabled = false };
            TextBox code = new() { PlaceholderText = "USB scanner or pasted Casting code", MaxLength = 512 };
            TextBlock message = Label("Hold your Casting QR code up to the camera. Scans work from this saved session, even offline.", 14, false, Muted);
            TextBlock identity = Label("", 23, true);
            bool active = true;
            ContentDialog dialog = new ContentDialog { XamlRoot = root.XamlRoot, Title = "Scan to check in", CloseButtonText = "Done" };
            // Enter runs the same check as the button, and the result is discarded.
            code.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) _ = Check(); };
            dialog.Content = V(preview, H(code, Button("Check in with code", () => _ = Check(), false, true)), identity, message);
            CheckInScanner scanner = new(DispatcherQueue);
            Task? starting = null;
            // The startup task is kept so the cleanup can await it before disposing the scanner.
            dialog.Opened += async (_, _) => starting = StartAsync();
            // Calls CloseIfChanged every two seconds while the scan dialog is open.
            DispatcherTimer watchdog = new() { Interval = TimeSpan.FromSeconds(2) };
            watchdog.Tick += (_, _) => CloseIfChanged();
            watchdog.Start();
            async Task StartAsync()
            {
                // Each code the camera finds goes to the code box and is checked like a typed one.
                try { await scanner.Start(preview, found => { code.Text = found; _ = Check(); }); }
                catch (Exception ex) { if (active) message.Text = "The camera could not start: " + ex.Message + " Type or paste the code instead."; }
            }
            // Returns true only when store.Act reports a check-in. Blank text, an inactive dialog,
            // a failed context check or an unknown code all return false.
            bool Check()
            {
                string raw = code.Text.Trim();
                if (!active || raw.Length == 0) return false;
                try { context.Validate(store.Workspace, store.ProductionId, store.Date); }
                catch (Exception ex) { identity.Text = ""; message.Text = ex.Message; return false; }
                // A desk code or a talent's phone link, resolved against this session's saved roster.
                if (CheckInCode.Find(raw, context.ProductionId, store.People) is not { } person)
                {
                    // identity is cleared so an earlier name is not left next to a failed code.
                    identity.Text = ""; message.Text = "This code is not on this session’s roster. Check the production and date, or find the talent by name.";
                    return false;
                }
                identity.Text = person.Name;
                // When Act refuses, the message shows the person's Arrival value instead of a
                // time.
                bool checkedIn = store.Act("checkIn", person);
                message.Text = checkedIn ? $"Checked in at {DateTime.Now:h:mm tt} · saved on this device." : $"Not checked in · {person.Arrival}. Ask the casting team to review this arrival.";
                return checkedIn;
            }
            void CloseIfChanged()
            {
                // The dialog closes as soon as the account, production or date behind it changes.
                if (!active) return;
                try { context.Validate(store.Workspace, store.ProductionId, store.Date); }
                catch { dialog.Hide(); }
            }
            // Cleanup order matters. active goes false first, so late camera results and start
            // errors are ignored. The timer is then stopped, and the scanner is disposed only
            // after any pending start has finished.
            try { await dialog.ShowAsync(); }
            finally
            {
                active = false;
                watchdog.Stop();
                if (starting != null) await starting;
                await scanner.DisposeAsync();
            }
    }

    private async Task ShowPersonCodeAsync(Person person)
    {
            // No code is shown during a public display, without edit rights, or for someone not on
            // the roster.
            if (store.Workspace == null || !store.CanEdit || !person.IsOnRoster || store.Workspace.PublicDisplay != null) return;
            string? phoneLink = CheckInCode.Phone(person);
            // A phone link takes priority; otherwise a desk code is built from the production id
            // and person id, and that is what the QR image and the copy button use.
            string raw = phoneLink ?? CheckInCode.Desk(store.ProductionId, person.Id);
            Image image = new() { Source = CastingQrImage.Make(raw), Width = 250, Height = 250 };
            string purpose = phoneLink == null
                ? "Show this code at the Casting desk. Staff can scan it offline."
                : "Scan with a phone to open personal check-in, or show it at the Casting desk. Phone check-in needs a connection.";
            ContentDialog dialog = new() { XamlRoot = root.XamlRoot, Title = person.Name, Content = V(image, Label(purpose, 14, false, Muted)), PrimaryButtonText = phoneLink == null ? "Copy desk code" : "Copy check-in link", CloseButtonText = "Done" };
            dialog.PrimaryButtonClick += (_, e) =>
            {
                // Cancelling the click keeps the dialog open after copying, so the button can read
                // "Copied".
                e.Cancel = true;
                DataPackage package = new();
                package.SetText(raw);
                Clipboard.SetContent(package);
                dialog.PrimaryButtonText = "Copied";
            };
            await dialog.ShowAsync();
    }

    private async Task StartPublicDisplay(string mode)
    {
            // Preconditions throw instead of returning, so the caller sees why the display did not
            // start.
            if (store.Busy || store.Syncing || store.Recording) throw new InvalidOperationException("Finish the current save before starting a public display.");
            if (store.Workspace is null || store.Day?.PreparedAt is null) throw new InvalidOperationException("Prepare this session before starting a public display.");
            // Authorization for the production, with the kiosk flag, runs before the Windows Hello
            // check and before any state is written.
            store.Workspace.Authorize(store.ProductionId, mode == "kiosk");
            // Requires Windows Hello to be available, because UnlockPublicDisplay is the only exit
            // from public mode shown here.
            if (await UserConsentVerifier.CheckAvailabilityAsync() != UserConsentVerifierAvailability.Available) throw new InvalidOperationException("Set up Windows Hello before locking a public display.");
            // Mode, production and date are stored together in one transaction, and the window is
            // rendered again in public mode.
            store.Transaction(w => w.PublicDisplay = new(mode, store.ProductionId, store.Date));
            Render();
    }

    private async Task UnlockPublicDisplay()
    {
            // Verification is requested for this window's handle, so the prompt belongs to it.
            UserConsentVerificationResult result = await UserConsentVerifierInterop.RequestVerificationForWindowAsync(WindowNative.GetWindowHandle(this), "Return to the private Casting workspace");
            if (result != UserConsentVerificationResult.Verified) throw new InvalidOperationException("Device authentication was not completed. The public display is still locked.");
            // PublicDisplay is cleared only after a Verified result. The problem bar is then
            // closed and the view returns to the Session room.
            store.Transaction(w => w.PublicDisplay = null);
            problem.IsOpen = false;
            Navigate("Session room");
    }
}
