/*
 * Rebuilds the window's whole visible content from the state in store each time Render runs. It
 * shows the sign-in page when there is no workspace, a public display page, the recording
 * workspace, or the navigation shell with a fixed toolbar above a scrolling page that BuildPage
 * fills. Most of the rest are small builders (labels, stacks, cards, badges, columns, buttons,
 * portraits, metrics) that page builders compose into trees. Buttons route any exception from
 * their action to store.Fail, and brand images load their asset file asynchronously once they are
 * loaded into the tree.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using EvraNex.Core;
using Windows.UI;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml;

namespace EvraNex;

public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
{
    /// <summary>
    /// The menu, in the order of Render's group headers: WORKSPACE from 0, REVIEW from 4, ROOM
    /// TOOLS from 9, and after the separator at 13 the end of the day. Icons pairs with Routes.
    /// </summary>
    static readonly string[] Routes = ["Today", "Productions", "Sessions", "Session room", "Talent", "Recordings", "Compare", "Selects", "Reports",
        "Check-in sheet", "Script reader", "Lobby board", "Self check-in", "Wrap", "Sync & storage", "My profile"];
    /// <summary>
    /// Render reads Icons[i] for every index of Routes, so both arrays must stay the same length;
    /// both hold 16 entries now.
    /// </summary>
    static readonly Symbol[] Icons = [Symbol.Home, Symbol.Library, Symbol.Calendar, Symbol.People, Symbol.ContactInfo, Symbol.Video, Symbol.TwoPage, Symbol.Favorite, Symbol.Document,
        Symbol.List, Symbol.Page, Symbol.SlideShow, Symbol.Scan, Symbol.Flag, Symbol.Sync, Symbol.Contact];

    /// <summary>
    /// Shared brushes: Ink is the default Label colour, Muted marks secondary text, Accent fills
    /// primary buttons and portrait initials, and Green is the default Badge text colour.
    /// </summary>
    static readonly SolidColorBrush Ink = new(Color.FromArgb(255, 14, 23, 43));
    static readonly SolidColorBrush Muted = new(Color.FromArgb(255, 96, 104, 112));
    static readonly SolidColorBrush Accent = new(Color.FromArgb(255, 23, 168, 145));
    static readonly SolidColorBrush Green = new(Color.FromArgb(255, 43, 107, 89));

    void Render()
    {
        CheckReader();
        // The updates control shows whenever there is no public display, which includes being
        // signed out, while sign-out and the account button need a signed-in workspace that is not
        // a public display.
        updates.Visibility = store.Workspace?.PublicDisplay is null ? Visibility.Visible : Visibility.Collapsed;
        updates.IsEnabled = !store.Recording;
        signOut.Visibility = store.Workspace is { PublicDisplay: null } ? Visibility.Visible : Visibility.Collapsed;
        signOut.IsEnabled = !store.Recording && !store.Busy && !store.Syncing;
        accountButton.Visibility = signOut.Visibility;
        accountButton.IsEnabled = !store.Recording;
        // Initials join the first letter of each name, so "Ada" and "Lee" give "AL" at 32 pixels.
        accountButton.Content = store.Workspace is { } workspace
            ? H(Portrait(workspace.Profile.PhotoData, workspace.Profile.FirstName.FirstOrDefault().ToString() + workspace.Profile.LastName.FirstOrDefault(), workspace.Profile.Name, 32),
                Label(workspace.Profile.Name, 13, bold: true))
            : null;
        footer.Text = store.Workspace?.PublicDisplay is null ? store.Notice : "LANNETEC Casting · public display";
        foreach (var item in navigation.MenuItems.OfType<NavigationViewItem>()) item.IsEnabled = !store.Recording;
        navigation.IsPaneToggleButtonVisible = !store.Recording;
        if (productionPicker is not null) productionPicker.IsEnabled = !store.Recording && !store.Busy;
        // Identifies who is being recorded; it is null when signed out, so a recording view never
        // matches a missing workspace.
        var context = store.Workspace is null ? null : $"{store.Workspace.OwnerId}:{store.ProductionId}:{store.PersonId}";
        // Still on Record for the same owner, production and person: only refresh the existing
        // recording view instead of rebuilding it.
        if (store.Screen == "Record" && updateRecording is not null && recordingContext == context && store.Workspace?.PublicDisplay is null && store.Workspace is not null) { updateRecording(); return; }
        // Recording under some other context leaves the current view in place and only closes the
        // pane.
        if (store.Recording && store.Workspace is not null)
        {
            navigation.IsPaneOpen = false;
            return;
        }
        if (store.Workspace is null)
        {
            // On sign-out the camera is stopped if a take is running and disposed otherwise.
            if (store.Recording) camera.Stop(true); else camera.Dispose();
        }
        // The finally block clears rendering again, even on the early returns inside the try; each
        // full rebuild also gets a new epoch number.
        rendering = true;
        renderEpoch++;
        // Players from the previous tree are disposed before the host is cleared.
        DisposePlayers();
        try
        {
            // Only the Record branch sets recordingContext again, so the fast path above needs the
            // new recording view to assign updateRecording during this rebuild.
            updateRecording = null;
            recordingContext = null;
            host.Children.Clear();
            if (store.Workspace is null)
            {
                host.Children.Add(SignIn());
                return;
            }
            // The display page always offers Staff unlock; mode "lobby" shows the lobby, and any
            // other mode shows the kiosk.
            if (store.Workspace.PublicDisplay is { } display)
            {
                var displayPage = V(H(CastingMark(36), Label("LANNETEC Casting", 17, bold: true),
                    Label("Public display", 13, bold: true), Button("Staff unlock", UnlockPublicDisplay)));
                displayPage.Margin = new(45);
                if (display.Mode == "lobby") Lobby(displayPage);
                else Kiosk(displayPage);
                host.Children.Add(new ScrollViewer { Content = displayPage });
                return;
            }
            if (store.Screen == "Record")
            {
                recordingContext = context;
                host.Children.Add(RecordingWorkspace());
                return;
            }
            // The menu is built once, on the first signed-in render; later renders reuse its items
            // and only change their enabled state and the selection.
            if (navigation.MenuItems.Count == 0)
            {
                navigation.PaneHeader = H(CastingMark(44),
                    V(Label("LANNETEC Casting", 17, bold: true), Label("Your casting workspace", 11, color: Muted)));
                for (var i = 0; i < Routes.Length; i++)
                {
                    // Headers go before indices 0, 4 and 9, so i = 4 adds REVIEW just before
                    // "Talent"; the separator goes before "Wrap" at 13.
                    if (i is 0 or 4 or 9) navigation.MenuItems.Add(new NavigationViewItemHeader
                    {
                        Content = i is 0 ? "WORKSPACE" : i is 4 ? "REVIEW" : "ROOM TOOLS"
                    });
                    if (i == 13) navigation.MenuItems.Add(new NavigationViewItemSeparator());
                    navigation.MenuItems.Add(new NavigationViewItem
                    {
                        Content = Routes[i],
                        Tag = Routes[i],
                        Icon = new SymbolIcon(Icons[i])
                    });
                }
            }
            // The pane footer is replaced on every render so it follows the rehearsal flag.
            navigation.PaneFooter = new TextBlock
            {
                Text = store.Rehearsal
                    ? "Local rehearsal\nFictional data · stays on this PC"
                    : "LANNETEC workspace\nSaved work stays on this PC",
                Margin = new(18),
                FontSize = 11,
                Foreground = Muted,
                TextWrapping = TextWrapping.Wrap
            };
            // Selection matches each item's Tag to the screen name; a screen that is not in the
            // menu leaves nothing selected.
            navigation.SelectedItem = navigation.MenuItems.OfType<NavigationViewItem>()
                .FirstOrDefault(i => (string)i.Tag == store.Screen);
            var page = V();
            page.Spacing = 24;
            page.Margin = new(30);
            // The picker is rebuilt on each render; productionPicker keeps the newest one so the
            // top of Render can disable it while recording or busy.
            var picker = new ComboBox { ItemsSource = store.Workspace.Productions, DisplayMemberPath = "Name", SelectedItem = store.Production, MinWidth = 245, IsEnabled = !store.Busy };
            productionPicker = picker;
            picker.SelectionChanged += async (_, _) =>
            {
                // Choosing the production that is already current changes nothing.
                if (picker.SelectedItem is Production production && production.Id != store.ProductionId)
                {
                    store.ProductionId = production.Id;
                    store.PersonId = null;
                    store.TakeId = null;
                    store.Comparison.Clear();
                    // The date moves to the first day listed for the new production, or to
                    // Workspace.DateKey when it has none.
                    store.Date = store.Workspace.Days.FirstOrDefault(d => d.ProductionId == production.Id)?.Date
                        ?? Workspace.DateKey;
                    // Rendering before awaiting LoadDates shows the new production at once, with
                    // person, take and comparison already cleared.
                    Render();
                    await store.LoadDates();
                }
            };
            // The toolbar sits above the scrolling page, so it stays put while the page scrolls.
            var toolbar = new Grid { ColumnSpacing = 16, Padding = new(26, 16, 26, 16),
                BorderThickness = new(0, 0, 0, 1), BorderBrush = new SolidColorBrush(Color.FromArgb(255, 229, 229, 226)) };
            // The star column holds the picker and date; the auto column sizes itself to the
            // storage button.
            toolbar.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            toolbar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            toolbar.Children.Add(H(picker, Label(CalendarLabel(store.Date), 13, color: Muted)));
            // With no pending items the button reads "Device storage"; with 3 it reads "3 saved
            // locally".
            var storage = Button(store.PendingCount == 0 ? "Device storage" : $"{store.PendingCount} saved locally",
                () => Navigate("Sync & storage"));
            Grid.SetColumn(storage, 1);
            toolbar.Children.Add(storage);
            var grid = new Grid { ColumnSpacing = 20 };
            grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            grid.Children.Add(V(Label(store.Screen == "Today" ? "Your casting day" : store.Screen, 30, bold: true),
                Label(Subtitle(), color: Muted)));
            // Only these three screens get the save and open-room actions, and both are disabled
            // while busy or when the production id is empty.
            if (new[] { "Today", "Session room", "Check-in sheet" }.Contains(store.Screen))
            {
                var actions = H(Button(store.Busy ? "Preparing…" : "Save session locally", store.Prepare, store.Busy is false && store.ProductionId.Length > 0),
                    Button("Open room", () => Navigate("Session room"), true, store.Busy is false && store.ProductionId.Length > 0));
                Grid.SetColumn(actions, 1);
                grid.Children.Add(actions);
            }

            page.Children.Add(grid);
            BuildPage(page);

            // Row 0 sizes to the toolbar; row 1 takes the remaining height for the scrolling page.
            var workspaceHost = new Grid { Background = new SolidColorBrush(Color.FromArgb(255, 247, 247, 245)) };
            workspaceHost.RowDefinitions.Add(new() { Height = GridLength.Auto });
            workspaceHost.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
            workspaceHost.Children.Add(toolbar);
            // With horizontal scrolling disabled the page is held to the viewport width, so
            // wrapping labels wrap instead of widening it.
            var scroll = new ScrollViewer { Content = page, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            Grid.SetRow(scroll, 1);
            workspaceHost.Children.Add(scroll);
            navigation.Content = workspaceHost;

            // The host was cleared above, so the navigation shell is added again on every full
            // render.
            host.Children.Add(navigation);
        }
        finally { rendering = false; }
    }

    /// <summary>
    /// Screens without a case fall back to the production name, or the brand name when no
    /// production is chosen.
    /// </summary>
    string Subtitle() => store.Screen switch
    {
        "Today" => $"{CalendarLabel(store.Date)} · {store.Production?.Name ?? "Choose a production"}",
        "Sessions" => "Prepare the day while connected. Carry the room with you.",
        "Session room" => $"{store.People.Count} talent · changes save on this device",
        "Recordings" => "Your local takes, ready to review without a connection.",
        "My profile" => "Your personal details, edited here in Casting.",
        "Sync & storage" => "Local storage and LANNETEC acceptance are tracked separately.",
        _ => store.Production?.Name ?? "LANNETEC Casting"
    };

    static Image CastingMark(double size) => BrandImage("CastingMark", size);

    /// <summary>
    /// The image starts at the requested size and, once loaded, is resized from the asset's pixel
    /// size at 96/180, so a 360-pixel-wide asset becomes 192 units wide; any failure keeps the
    /// requested size and no picture.
    /// </summary>
    static Image BrandImage(string name, double size)
    {
        var image = new Image { Width = size, Height = size, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
        // Only "GoogleG" is announced as Google; every other asset is announced as the casting
        // brand.
        AutomationProperties.SetName(image, name == "GoogleG" ? "Google" : "LANNETEC Casting");
        image.Loaded += async (_, _) =>
        {
            try
            {
                using var stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Assets", $"{name}.png")).AsRandomAccessStream();
                var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
                if (decoder.PixelWidth > 0 && decoder.PixelHeight > 0)
                {
                    image.Width = Math.Max(1, Math.Round(decoder.PixelWidth * 96 / 180d));
                    image.Height = Math.Max(1, Math.Round(decoder.PixelHeight * 96 / 180d));
                }
                // The decoder has read from the stream, so it is rewound before the bitmap reads
                // the same bytes.
                stream.Seek(0);
                // Decoding at 256 pixels wide bounds memory regardless of the asset's full size.
                var bitmap = new BitmapImage { DecodePixelWidth = 256 };
                await bitmap.SetSourceAsync(stream);
                image.Source = bitmap;
            }
            catch { /* The accessible name preserves identification without showing a broken image. */ }
        };
        return image;
    }

    static TextBlock Label(string text, double size = 14, bool bold = false, Brush? color = null) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = bold ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
        Foreground = color ?? Ink,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Vertical stack with 14 spacing; H below lays children out horizontally with 18 spacing,
    /// centred vertically.
    /// </summary>
    static StackPanel V(params UIElement[] children)
    {
        var stack = new StackPanel { Spacing = 14 };
        foreach (var child in children) stack.Children.Add(child);
        return stack;
    }

    static StackPanel H(params UIElement[] children)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18, VerticalAlignment = VerticalAlignment.Center };
        foreach (var child in children) stack.Children.Add(child);
        return stack;
    }

    /// <summary>
    /// White rounded panel with a light border and 24 padding, used for page sections, Empty and
    /// Metric.
    /// </summary>
    static Border Card(UIElement child) => new()
    {
        Child = child,
        Padding = new(24),
        CornerRadius = new(14),
        Background = new SolidColorBrush(Colors.White),
        BorderBrush = new SolidColorBrush(Color.FromArgb(255, 229, 229, 226)),
        BorderThickness = new(1)
    };

    static Border Badge(string text, Brush? color = null) => new()
    {
        Child = Label(text, 11, bold: true, color: color ?? Green),
        Background = new SolidColorBrush(Color.FromArgb(255, 239, 244, 240)),
        CornerRadius = new(12),
        Padding = new(10, 5, 10, 5),
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Widths are star weights relative to one another, so (a, 2) and (b, 1) give a two-thirds of
    /// the width left after spacing and b one third.
    /// </summary>
    static Grid Columns(params (FrameworkElement element, double width)[] children)
    {
        var grid = new Grid { ColumnSpacing = 20 };
        for (var index = 0; index < children.Length; index++)
        {
            grid.ColumnDefinitions.Add(new() { Width = new(children[index].width, GridUnitType.Star) });
            Grid.SetColumn(children[index].element, index);
            grid.Children.Add(children[index].element);
        }
        return grid;
    }

            /// <summary>
            /// Wraps a synchronous action as a completed task so every button shares the click
            /// handling below.
            /// </summary>
            Button Button(string title, Action action, bool primary = false, bool enabled = true) =>
        Button(title, () => { action(); return Task.CompletedTask; }, primary, enabled);

    Button Button(string title, Func<Task> action, bool primary = false, bool enabled = true)
    {
        var button = new Button { Content = title, IsEnabled = enabled, Padding = new(15, 9, 15, 9), CornerRadius = new(7) };
        if (primary)
        {
            button.Background = Accent;
            button.Foreground = new SolidColorBrush(Colors.White);
        }
        button.Click += async (_, _) =>
        {
            // The button stays disabled while the action runs, which blocks repeat clicks, and
            // then returns to the enabled value it was built with rather than to true.
            button.IsEnabled = false;
            try { await action(); } catch (Exception exception) { store.Fail(exception); } finally { button.IsEnabled = enabled; }
        };
        return button;
    }

    static Border Avatar(Person p, double size = 42) => Portrait(p.PhotoData, p.Initials, p.Name, size);

    /// <summary>
    /// A round picture, or the initials on a tint when there is none; screen readers hear the name.
    /// </summary>
    static Border Portrait(byte[]? data, string initials, string name, double size)
    {
        // A corner radius of half the size makes the border a circle; the tint is Accent at alpha
        // 40.
        var portrait = new Border { Width = size, Height = size, CornerRadius = new(size / 2), Background = new SolidColorBrush(Color.FromArgb(40, 23, 168, 145)), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(portrait, name);
        // A null or empty photo shows initials at 0.38 of the size, about 16 for the default 42.
        if (data is { Length: > 0 })
        {
            var image = new Image { Width = size, Height = size, Stretch = Stretch.UniformToFill };
            ShowImage(image, data);
            portrait.Child = image;
        }
        else portrait.Child = new TextBlock { Text = initials, FontSize = size * .38, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Accent, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        return portrait;
    }

    /// <summary>
    /// Null or unparsable values show a dash; parsed times are converted to local time, such as
    /// "2:05 PM".
    /// </summary>
    static string Clock(string? value) => DateTimeOffset.TryParse(value, out var parsed)
        ? parsed.ToLocalTime().ToString("h:mm tt") : "—";

    /// <summary>
    /// Values not in yyyy-MM-dd form are returned unchanged rather than dropped.
    /// </summary>
    static string CalendarLabel(string value) => DateOnly.TryParseExact(value, "yyyy-MM-dd", out var date)
        ? date.ToString("ddd, MMM d") : value;

    /// <summary>
    /// 75 seconds gives "01:15".
    /// </summary>
    static string Duration(double seconds) => TimeSpan.FromSeconds(seconds).ToString(@"mm\:ss");

    static UIElement Empty(string title, string detail) => Card(V(Label(title, 23, bold: true), Label(detail, color: Muted)));
    /// <summary>
    /// Label text chooses the icon and colour; any label not listed gets the video icon in purple,
    /// and the icon sits on the same colour at alpha 28.
    /// </summary>
    static FrameworkElement Metric(string label, string value, string detail)
    {
        var (symbol, color) = label switch
        {
            "Scheduled" => (Symbol.Calendar, Color.FromArgb(255, 64, 102, 166)),
            "Waiting" => (Symbol.People, Color.FromArgb(255, 184, 77, 41)),
            "Completed" or "Auditions finished" => (Symbol.Accept, Color.FromArgb(255, 43, 107, 89)),
            _ => (Symbol.Video, Color.FromArgb(255, 128, 89, 148))
        };
        var paint = new SolidColorBrush(color);
        var icon = new Border
        {
            Child = new SymbolIcon(symbol) { Foreground = paint },
            Width = 36,
            Height = 36,
            CornerRadius = new(10),
            Background = new SolidColorBrush(Color.FromArgb(28, color.R, color.G, color.B))
        };
        return Card(V(H(icon, Label(label, 13, bold: true, color: Muted)), Label(value, 36, bold: true, color: paint), Label(detail, 12, color: Muted)));
    }
}
