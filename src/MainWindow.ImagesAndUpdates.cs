/*
 * Builds parts of the main window: take-comparison pickers, a check-in kiosk search, provider
 * sign-in buttons, motion-aware storyboard playback, background image loading and an update-check
 * dialog. Event handlers either change the shared `store` and call Render, or update controls
 * already on screen. Image loaders wait for the Image's Loaded event before decoding. Thumbnails
 * also compare the renderEpoch captured when they were created, so a bitmap from an earlier render
 * is not applied. The update dialog runs its check when it opens and when "Check now" is pressed,
 * and cancels a pending request when it closes.
 */
using System.Runtime.InteropServices;
using EvraNex.Core;
using Windows.UI.ViewManagement;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;

namespace EvraNex;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Each picker lists every take except the one on the other side, so the same take cannot be
    /// picked for both sides.
    /// </summary>
    StackPanel TakeComparison(Take left, Take right, IReadOnlyList<Take> takes)
    {
        var pickers = H();
        pickers.Spacing = 12;
        ComboBox Picker(string label, Take selected, Take other)
        {
            var picker = new ComboBox { Header = label, MinWidth = 220 };
            foreach (Take take in takes.Where(t => t.Id != other.Id))
                picker.Items.Add(new ComboBoxItem { Content = $"{take.TalentName} · Take {take.Number}", Tag = take.Id });
            // If no item's Tag matches selected.Id, FirstOrDefault gives null and nothing is
            // selected. This assignment runs before the handler below is attached, so it does not
            // trigger a render.
            picker.SelectedItem = picker.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == selected.Id);
            picker.SelectionChanged += (_, _) =>
            {
                // Ignores a cleared selection and a reselection of the take already shown, so
                // neither causes a render.
                if (picker.SelectedItem is not ComboBoxItem item || (string)item.Tag == selected.Id) return;
                // The side is chosen by comparing label text, so any label other than exactly
                // "Left take" writes compareRight.
                if (label == "Left take") compareLeft = (string)item.Tag;
                else compareRight = (string)item.Tag;
                // Comparison becomes [other side's Id, new pick]. For example, picking take "b" on
                // the right while "a" is on the left gives ["a", "b"].
                store.Comparison.Clear();
                store.Comparison.Add(other.Id);
                store.Comparison.Add((string)item.Tag);
                // Render runs after both state changes so the rebuilt view reads the new
                // selection.
                Render();
            };
            return picker;
        }
        pickers.Children.Add(Picker("Left take", left, right));
        pickers.Children.Add(Picker("Right take", right, left));
        return pickers;
    }

    /// <summary>
    /// Lists roster people whose arrival is still "Scheduled" as the visitor types their name, and
    /// lets them confirm their own check-in.
    /// </summary>
    void KioskScreen(StackPanel content)
    {
        content.Children.Add(Label("Check in", 30, true));
        var search = new TextBox { PlaceholderText = "Type your name" };
        var matches = new StackPanel { Spacing = 6 };
        search.TextChanged += (_, _) =>
        {
            matches.Children.Clear();
            // The length test uses trimmed text: "Ann" lists matches, while "An" or "Al " only
            // clears the list.
            if (search.Text.Trim().Length < 3) return;
            // Matching is case-insensitive on Name, but buttons show PublicName.
            foreach (Person person in store.People.Where(p => p.IsOnRoster && p.Arrival == "Scheduled" && p.Name.Contains(search.Text, StringComparison.OrdinalIgnoreCase)))
            {
                matches.Children.Add(Button($"{person.PublicName} · {Clock(person.ScheduledTime)}", async () =>
                {
                    ContentDialog dialog = new()
                    {
                        XamlRoot = root.XamlRoot,
                        Title = $"Check in as {person.PublicName}?",
                        Content = "Confirm this is your audition.",
                        PrimaryButtonText = "Yes, check me in",
                        CloseButtonText = "Cancel"
                    };
                    // The && means Act runs only after the visitor confirms. The notice is set
                    // only when Act returns true.
                    if (await dialog.ShowAsync() == ContentDialogResult.Primary && store.Act("checkIn", person))
                    {
                        store.Notice = $"You’re checked in, {person.FirstName}.";
                        // Clearing the text raises TextChanged again, which empties the match list
                        // because the length is under 3.
                        search.Text = "";
                    }
                }, false, true));
            }
        };
        content.Children.Add(search);
        content.Children.Add(matches);
        content.Children.Add(Button("Open kiosk display", () => StartPublicDisplay("kiosk")));
    }

    /// <summary>
    /// The button is disabled while store.Busy. The Google mark comes first unless google is false,
    /// followed by the optional symbol and then the label.
    /// </summary>
    Button ProviderButton(string title, Func<Task> action, Symbol? symbol = null, bool google = true)
    {
        Button button = Button(title, action, primary: false, !store.Busy);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.MinHeight = 46;
        button.Background = new SolidColorBrush(Colors.White);
        var content = H();
        content.Spacing = 10;
        if (google) content.Children.Add(BrandImage("GoogleG", 19));
        if (symbol is not null) content.Children.Add(new SymbolIcon(symbol.Value) { Width = 18, Height = 18 });
        content.Children.Add(Label(title, 13, true, Ink));
        button.Content = content;
        // Content is a panel, not text, so the automation name is set to keep the title readable
        // to assistive tools.
        AutomationProperties.SetName(button, title);
        return button;
    }

    /// <summary>
    /// Runs the storyboard only while the panel is loaded and system animations are enabled. The
    /// settings handler is attached on Loaded and detached on Unloaded, so a removed panel stops
    /// reacting.
    /// </summary>
    void AnimateWhileAllowed(Grid panel, Storyboard storyboard)
    {
        UISettings settings = new();
        void Apply()
        {
            if (panel.IsLoaded && settings.AnimationsEnabled) storyboard.Begin();
            else storyboard.Stop();
        }
        // UISettings can raise this event off the UI thread, so Apply is queued onto the window's
        // DispatcherQueue.
        void OnAnimationsChanged(UISettings sender, object args) => DispatcherQueue.TryEnqueue(Apply);
        panel.Loaded += (_, _) =>
        {
            settings.AnimationsEnabledChanged += OnAnimationsChanged;
            if (settings.AnimationsEnabled) storyboard.Begin();
        };
        panel.Unloaded += (_, _) =>
        {
            settings.AnimationsEnabledChanged -= OnAnimationsChanged;
            storyboard.Stop();
        };
    }

    /// <summary>
    /// Decodes on every Loaded event. A decode error is swallowed, which leaves the image empty.
    /// </summary>
    static void ShowImage(Image image, byte[] data)
    {
        image.Loaded += async (_, _) =>
        {
            try
            {
                using MemoryStream stream = new(data);
                BitmapImage bitmap = new();
                await bitmap.SetSourceAsync(stream.AsRandomAccessStream());
                // The image may have been unloaded while decoding, so the bitmap is applied only
                // if it is still loaded.
                if (image.IsLoaded) image.Source = bitmap;
            }
            catch { }
        };
    }

    void ShowThumbnail(Image image, Take take)
    {
        // Captured when the thumbnail is created, so a later render can be detected after the
        // await.
        int epoch = renderEpoch;
        image.Loaded += async (_, _) =>
        {
            // Skips the load when there is no workspace or vault, or when the take belongs to a
            // production other than the current one.
            if (store.Workspace is null || take.ProductionId != store.ProductionId || store.Vault is null) return;
            try
            {
                // Authorize runs before the vault read. If it throws, the catch below leaves the
                // image without a thumbnail.
                store.Workspace.Authorize(take.ProductionId, false, null);
                byte[]? data = store.Vault.Thumbnail(take.Id);
                if (data is null) return;
                using MemoryStream stream = new(data);
                BitmapImage bitmap = new();
                await bitmap.SetSourceAsync(stream.AsRandomAccessStream());
                // If a render happened during decoding, the epoch differs and the bitmap is
                // dropped.
                if (epoch == renderEpoch) image.Source = bitmap;
            }
            catch { }
        };
    }

    async Task CheckForUpdates()
    {
        // Cancelled when the dialog closes. This stops a pending Check and keeps later error text
        // from being written.
        CancellationTokenSource closed = new();
        ContentDialog dialog = new()
        {
            XamlRoot = root.XamlRoot,
            Title = "LANNETEC Casting updates",
            CloseButtonText = "Close"
        };
        dialog.Closed += (_, _) => closed.Cancel();

        // Packaged installs send the user to Microsoft Store instead of downloading an installer.
        bool storeInstallation = WindowsPackage.HasIdentity;
        // Arm64 requests "arm64". Every other architecture, x86 included, requests "x64".
        string architecture = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";
        NativeRelease? release = null;
        var progress = new ProgressRing { IsActive = true };
        var status = Label("", 14, true);
        var notes = Label("", 13, false, Muted);
        var again = new Button { Content = "Check now" };
        var download = new Button { Content = "Download installer", Visibility = Visibility.Collapsed };
        StackPanel body = new() { Spacing = 10 };
        body.Children.Add(progress);
        body.Children.Add(status);
        body.Children.Add(notes);
        body.Children.Add(H(again, download));
        dialog.Content = body;

        // Resets the controls before each check. The finally block stops the ring and re-enables
        // "Check now" on every exit path.
        async Task Refresh()
        {
            again.IsEnabled = false;
            progress.IsActive = true;
            release = null;
            download.Visibility = Visibility.Collapsed;
            notes.Text = "";
            status.Text = "Checking with LANNETEC…";
            try
            {
                // Returns before any network call and hides "Check now", because a repeat check
                // would show the same text.
                if (storeInstallation)
                {
                    status.Text = "Microsoft Store manages updates for this installation.";
                    notes.Text = "Save your work, then check Downloads in Microsoft Store. Automatic updates follow your Microsoft Store settings.";
                    download.Content = "Open Microsoft Store";
                    download.Visibility = Visibility.Visible;
                    again.Visibility = Visibility.Collapsed;
                    return;
                }
                NativeRelease? available = await NativeUpdateClient.Check("windows", architecture, closed.Token, null);
                // If the dialog closed during the await, the controls are left as they are.
                if (closed.IsCancellationRequested) return;
                if (available is null)
                {
                    status.Text = "No Windows update is available for this version yet. We cannot confirm whether your version is the latest.";
                    return;
                }
                // Only the sign is used: above 0 means a newer release is offered, 0 means up to
                // date, and below 0 means the installed build is ahead.
                int comparison = available.Compare(Updates.Current, Updates.CurrentNumber);
                if (comparison > 0)
                {
                    release = available;
                    status.Text = $"Version {available.Version} · build {available.Build} is available.";
                    notes.Text = available.Notes + "\n\nDownload the installer, then quit Casting after saving your work and open the downloaded installer.";
                    download.Visibility = Visibility.Visible;
                    return;
                }
                status.Text = comparison == 0
                    ? "LANNETEC Casting is up to date."
                    : "Your version of LANNETEC Casting is newer than the latest published update.";
            }
            catch
            {
                if (!closed.IsCancellationRequested)
                    status.Text = "Could not check for updates. Check your connection and try again. Your installed app and saved work are unchanged.";
            }
            finally
            {
                progress.IsActive = false;
                again.IsEnabled = true;
            }
        }

        again.Click += async (_, _) => await Refresh();
        download.Click += async (_, _) =>
        {
            // && binds tighter than ||, so the test reads: (not a Store install and no release),
            // or recording, busy or syncing. Clicks do nothing in any of these states.
            if (!storeInstallation && release is null || store.Recording || store.Busy || store.Syncing) return;
            try
            {
                // On the non-Store path, release is non-null because of the test above. A false
                // result from LaunchUriAsync shows a message that fits the install type.
                if (!await Windows.System.Launcher.LaunchUriAsync(storeInstallation ? WindowsPackage.UpdatesUri : new Uri(release!.Url)))
                    status.Text = storeInstallation
                        ? "Microsoft Store could not be opened. Open Microsoft Store from Start and select Downloads."
                        : "The download could not be opened. Try again.";
            }
            catch
            {
                status.Text = "The download could not be opened. Try again.";
            }
        };
        // The check runs each time the dialog opens, so the dialog shows progress before any
        // result.
        dialog.Opened += async (_, _) => await Refresh();
        await dialog.ShowAsync();
    }
}
