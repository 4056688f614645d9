/*
 * Builds the main window entirely in code: a four-row grid with a sign-out and updates strip plus
 * an account button, an error bar, a content host and a footer, all driven by one shared casting
 * store. Store change events are queued onto the UI dispatcher to re-render, and store failures
 * open the error bar. A five-second timer polls the store's lease and live-room state. Navigation
 * only sets the store's screen and re-renders, and it is blocked while recording. Closing waits
 * for any recording to stop before tearing down readers, players and the camera.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using EvraNex.Core;

namespace EvraNex;

public sealed partial class MainWindow : Window
{
  readonly CastingStore store = new();
  readonly NavigationView navigation = new() { IsSettingsVisible = false, IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed, OpenPaneLength = 230, PaneDisplayMode = NavigationViewPaneDisplayMode.Left, IsPaneToggleButtonVisible = true };
  readonly Grid root = new(), host = new();
  readonly Button signOut = new() { Content = "Sign out", Margin = new Thickness(18, 8, 0, 8), HorizontalAlignment = HorizontalAlignment.Left, MinHeight = 36 };
  readonly Button updates = new() { Content = "Check for Updates", Margin = new Thickness(16, 8, 0, 8), MinHeight = 36 };
  readonly Button accountButton = new() { Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0), Margin = new Thickness(0, 6, 18, 6), HorizontalAlignment = HorizontalAlignment.Right };
  readonly InfoBar problem = new() { IsClosable = true, Severity = InfoBarSeverity.Error, Margin = new Thickness(24, 10, 24, 0) };
  readonly TextBlock footer = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(26, 14, 26, 14) };
  readonly NativeCamera camera;
  readonly List<(ReviewPlayback Playback, MediaPlayerElement Element, string Source)> players = [];
  int renderEpoch;
  /// <summary>
  /// While this is true, SelectionChanged ignores selection changes, so selections made during a
  /// render do not trigger navigation.
  /// </summary>
  bool rendering;
  Action? updateRecording;
  string? recordingContext;
  readonly DispatcherTimer leaseTimer = new() { Interval = TimeSpan.FromSeconds(5) };
  ComboBox? productionPicker;
  Window? readerWindow;
  ReaderContext? readerContext;
  string? compareLeft, compareRight;
  string signInEmail = "";
  bool useEmail;

  public MainWindow()
  {
    AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Casting.ico"));
    Title = "LANNETEC Casting"; AppWindow.Resize(new(1440, 940));
    // Once XamlRoot exists, the window is resized to 1240x860 scaled by the display's
    // rasterization scale and clamped to the work area. For example, a scale of 1.5 asks for
    // 1860x1290 and is then cut to the screen's usable size.
    root.Loaded += (_, _) =>
    {
      var scale = root.XamlRoot.RasterizationScale;
      var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary);
      AppWindow.Resize(new((int)Math.Min(1240 * scale, area.WorkArea.Width), (int)Math.Min(860 * scale, area.WorkArea.Height)));
    };
    camera = new(store, DispatcherQueue);
    root.RequestedTheme = ElementTheme.Light;
    // Each tick checks the lease first and then awaits the live-room tick.
    leaseTimer.Tick += async (_, _) => { store.CheckLease(); await store.LiveRoomTick(); };
    leaseTimer.Start();
    // Row 0 holds the left-aligned button strip and the right-aligned account button, row 1 the
    // error bar, row 2 the content host and row 3 the footer.
    root.RowDefinitions.Add(new() { Height = GridLength.Auto });
    root.RowDefinitions.Add(new() { Height = GridLength.Auto });
    root.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
    root.RowDefinitions.Add(new() { Height = GridLength.Auto });
    signOut.Click += (_, _) => store.SignOut();
    updates.Click += async (_, _) => await CheckForUpdates();
    accountButton.Click += (_, _) => Navigate("My profile");
    ToolTipService.SetToolTip(signOut, "Sign out of Casting. Saved recordings stay on this PC.");
    root.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Children = { signOut, updates } });
    root.Children.Add(accountButton);
    Grid.SetRow(problem, 1);
    root.Children.Add(problem);
    Grid.SetRow(host, 2);
    root.Children.Add(host);
    Grid.SetRow(footer, 3);
    root.Children.Add(footer);
    Content = root;
    // Store events are queued onto the window's dispatcher so that Render and the error bar are
    // only touched on the UI thread.
    store.Changed += () => DispatcherQueue.TryEnqueue(Render);
    store.Failed += message => DispatcherQueue.TryEnqueue(() =>
    {
      // When the workspace has a public display, the raw failure text is replaced by a generic
      // request for help.
      problem.Message = store.Workspace?.PublicDisplay is null ? message : "Please ask the casting team for help. Your change has not been confirmed.";
      problem.IsOpen = true;
    });
    navigation.SelectionChanged += (_, e) =>
    {
      if (!rendering && !store.Recording && e.SelectedItem is NavigationViewItem item)
        Navigate(item.Tag.ToString()!);
    };
    AppWindow.Closing += async (_, args) =>
    {
      // The first close is cancelled. The camera is stopped, and the store is polled every 100 ms
      // until recording ends. Close then raises Closing again, and this time the else branch runs.
      if (store.Recording)
      {
        args.Cancel = true;
        await camera.Stop(false);
        while (store.Recording) await Task.Delay(100);
        Close();
      }
      else
      {
        store.CancelPasskey();
        NativePasskey.Cancel();
        CloseReader();
        leaseTimer.Stop(); DisposePlayers(); camera.Dispose(); store.CleanPlayback();
      }
    };
    Render();
    store.Restore();
  }

  UIElement Document(SavedDocument saved, Person person)
  {
    var image = new Image { MaxWidth = 1100, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
    var label = Label("Opening saved PDF…", 13, false, Muted);
    uint pageIndex = 0; Windows.Data.Pdf.PdfDocument? document = null; string? path = null;
    bool active = true; int generation = 0;
    // Each call bumps generation and checks it again after every await. Only the most recent
    // request updates the image, so clicking Next twice quickly discards the first render.
    async Task Show(uint next)
    {
      try
      {
        // The file path is fetched from the store once and cached. The document is reloaded only
        // after an Unloaded event clears it.
        document ??= await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(await Windows.Storage.StorageFile.GetFileFromPathAsync(path ?? (path = await store.Document(saved, person))));
        // A page past the end is ignored, so Next on the last page leaves the view unchanged.
        if (!active || next >= document.PageCount) return;
        pageIndex = next; var local = ++generation;
        using var output = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        using var page = document.GetPage(next);
        await page.RenderToStreamAsync(output);
        if (!active || local != generation) return;
        var bitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(); await bitmap.SetSourceAsync(output);
        if (!active || local != generation) return;
        // The size is bytes divided by 1,048,576, shown to one decimal place: 2,621,440 bytes
        // becomes 2.5 MB.
        image.Source = bitmap; label.Text = $"Page {next + 1} of {document.PageCount} · {new FileInfo(path).Length / 1_048_576d:0.#} MB";
      }
      catch (Exception error) { problem.Message = error is System.Runtime.InteropServices.COMException ? "Could not display this PDF. The saved copy is unchanged." : error.Message; problem.IsOpen = true; }
    }
    // On the first page, Previous re-renders page 0.
    var previous = Button("Previous page", async () => await Show(pageIndex > 0 ? pageIndex - 1 : pageIndex), false, true);
    var next = Button("Next page", async () => await Show(pageIndex + 1), false, true);
    var layout = V(Label(saved.Title, 21, true), H(previous, next, label), image);
    layout.Loaded += async (_, _) => await Show(0);
    // Clearing active makes any pending render drop its result. The cached path is kept for the
    // next load.
    layout.Unloaded += (_, _) => { active = false; document = null; };
    return layout;
  }

  void Navigate(string route)
  {
    if (store.Recording) return;
    store.Screen = route;
    Render();
  }
}
