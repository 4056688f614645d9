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
  bool rendering;
  Action? updateRecording;
  string? recordingContext;
  readonly DispatcherTimer leaseTimer = new() { Interval = TimeSpan.FromSeconds(5) };
  ComboBox? productionPicker;
  Window? readerWindow;
  ReaderContext? readerContext;
  string? compareLeft, compareRight;
  string signInEmail = "";
  bool useEmail, showingUpdates;

  public MainWindow()
  {
    AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Casting.ico"));
    Title = "LANNETEC Casting"; AppWindow.Resize(new(1440, 940));
    root.Loaded += (_, _) =>
    {
      var scale = root.XamlRoot.RasterizationScale;
      var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary);
      // The first resize uses raw pixels before the scale is known; once loaded, the window is
      // resized to 1240×860 logical pixels times the display scale, clamped to the work area. At
      // 150% scale that asks for 1860×1290, then caps it at the screen's usable size.
      AppWindow.Resize(new((int)Math.Min(1240 * scale, area.WorkArea.Width), (int)Math.Min(860 * scale, area.WorkArea.Height)));
    };
    camera = new(store, DispatcherQueue);
    root.RequestedTheme = ElementTheme.Light;
    // Every 5 seconds the lease is checked and the live room is polled; the timer runs for the
    // window's lifetime and is stopped only in the close cleanup.
    leaseTimer.Tick += async (_, _) => { store.CheckLease(); await store.LiveRoomTick(); };
    leaseTimer.Start();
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
    // Store events may be raised off the UI thread, so rendering and the error bar are always
    // marshalled through the dispatcher queue.
    store.Changed += () => DispatcherQueue.TryEnqueue(Render);
    store.Failed += message => DispatcherQueue.TryEnqueue(() =>
    {
      // When a public display is active the raw failure text is replaced with a generic message,
      // so internal error details are not shown on that screen.
      problem.Message = store.Workspace?.PublicDisplay is null ? message : "Please ask the casting team for help. Your change has not been confirmed.";
      problem.IsOpen = true;
    });
    navigation.SelectionChanged += (_, e) =>
    {
      // Selection changes caused by Render itself set rendering, and navigation is blocked while
      // recording, so only a user pick reaches Navigate.
      if (!rendering && !store.Recording && e.SelectedItem is NavigationViewItem item)
        Navigate(item.Tag.ToString()!);
    };
    AppWindow.Closing += async (_, args) =>
    {
      if (store.Recording)
      {
        args.Cancel = true;
        await camera.Stop(false);
        while (store.Recording) await Task.Delay(100);
        Close();
      }
      else
      {
        // Teardown runs only when no recording is active, so the players, camera and playback
        // files are released once, after recording has finished.
        store.CancelPasskey();
        NativePasskey.Cancel();
        CloseReader();
        leaseTimer.Stop(); DisposePlayers(); camera.Dispose(); store.CleanPlayback();
      }
    };
    Render();
    store.Restore();
  }

  async Task ScanCheckIn()
  {
    var request = new CodeCaptureRequest(CodeCaptureKind.Qr, "Scan a dancer's check-in QR code.");
    while (true)
    {
      CodeCaptureResult result;
      try { result = await CodeCapture.CaptureAsync(XamlRoot.ContentIslandEnvironment.AppWindowId, request); }
      catch (OperationCanceledException) { return; }
      var code = result.Payload?.Trim() ?? "";
      // A check-in code must be 8 to 80 characters of ASCII letters, digits, '-' or '_' after
      // trimming; anything else, including an empty or null payload, shows an error and the
      // scanner reopens. Cancelling the scanner returns without a message.
      if (code.Length is < 8 or > 80 || !code.All(value => value is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_'))
      {
        problem.Message = "This QR code is not a valid dancer check-in."; problem.IsOpen = true; continue;
      }
      await ShowCheckInCode(await store.OpenPendingCheckIn(code));
      return;
    }
  }

  async Task ShowCheckInCode(Person person)
  {
    var qr = new Image { Width = 320, Height = 320 };
    DialogInformation.Content = V(
      Label("Show this screen while the casting team confirms your check-in.", 15, false, Muted),
      Panel(qr),
      Label(IdentityRules.Complete(person) ? "Your profile details are complete. The team will ask which production you chose." : "Please complete your required profile pages before entering the show.", 14, true),
      person.LikenessStatuses.Any(status => status is not "signed" and not "not_needed") ? Label("A required likeness document is still unsigned. Please ask the casting team for help before check-in.", 14, true) : null!);
    DialogInformation.PrimaryButtonText = "Back"; DialogInformation.PrimaryButtonCommand = null;
    DialogInformation.PrimaryButtonStyle = new Style(typeof(Button));
    try
    {
      // The QR image is redrawn each time the pending check-in changes, until the dialog closes.
      // Closing is intercepted and cancelled so the loop can exit on its own, and the finally
      // block hides the dialog.
      while (DialogInformation.XamlRoot is not null)
      {
        qr.Source = await QrImage.Create(store.PendingQrCheckInUrl);
        var changed = store.WaitForPendingCheckInUpdate();
        var closed = new TaskCompletionSource<ContentDialogResult>();
        // The handler is attached for one wait only and removed right after, so handlers never
        // pile up across loop passes.
        void Closed(ContentDialog _, ContentDialogClosingEventArgs closingArgs) { closingArgs.Cancel = true; closed.TrySetResult(ContentDialogResult.Primary); }
        DialogInformation.Closing += Closed;
        var finished = await Task.WhenAny(changed, closed.Task);
        DialogInformation.Closing -= Closed;
        if (finished == closed.Task) break;
      }
    }
    catch (Exception error) { problem.Message = error.Message; problem.IsOpen = true; }
    finally { DialogInformation.Hide(); }
  }

  async Task CheckInReminders()
  {
    var session = store.Session;
    if (session is null) return;
    var productions = session.Productions.OrderBy(value => value.StartsAt).ToList();
    var currentContact = await ContactVerification.CurrentContact();
    var number = ContactVerification.DigitsOnly(currentContact?.PhoneNumber ?? "");
    var email = ContactVerification.NormalizedEmail(currentContact?.Email ?? "");
    // A channel is offered only when the current contact matches the verified value: the phone
    // needs at least 7 digits and the email needs an '@'. With no productions or no usable
    // channel, the dialog is never shown.
    var canSendPhone = number.Length >= 7 && ContactVerification.IsVerified(session.User.PhoneVerifiedAt, session.User.PhoneVerifiedNumber, number);
    var canSendEmail = email.Contains('@') && ContactVerification.IsVerified(session.User.EmailVerifiedAt, session.User.EmailVerifiedAddress, email);
    if (productions.Count == 0 || (!canSendPhone && !canSendEmail)) return;
    var productionPicker = new ComboBox { DisplayMemberPath = "Name", SelectedIndex = 0 };
    foreach (var production in productions) productionPicker.Items.Add(production);
    CheckBox phoneOption = null!, emailOption = null!;
    if (canSendPhone)
    {
      // Only the last four digits stay visible; for example 5551234567 becomes ••••••4567. Numbers
      // of four digits or fewer are shown in full.
      var masked = number.Length <= 4 ? number : new string('•', number.Length - 4) + number[^4..];
      phoneOption = new CheckBox { Content = $"Text {masked}", IsChecked = canSendPhone, Style = (Style)Application.Current.Resources["Toggle"] };
    }
    if (canSendEmail)
    {
      var masked = email.Split('@') is [var name, var domain] && name.Length > 2 ? $"{name[0]}•••{name[^1]}@{domain}" : "your verified email";
      emailOption = new CheckBox { Content = $"Email {masked}", IsChecked = canSendEmail, Style = (Style)Application.Current.Resources["Toggle"] };
    }
    string? clientCode = null;
    var qr = new Image { Width = 260, Height = 260 };
    void UpdateCheckInLink()
    {
      var production = productionPicker.SelectedItem as Production ?? productions[0];
      // A fresh code is minted each time the production changes, and the send action uses
      // whichever code was drawn last, so the sent link matches the QR on screen.
      clientCode = PramanaClaims.NewCheckInCode(session!.Person, session.User);
      // If the configured check-in URL is not an absolute URI, the site's own /check-in page is
      // used. The code and show name go in the fragment, each escaped separately.
      var intakeUrl = Uri.TryCreate(session.AppConfiguration.CheckInUrl, UriKind.Absolute, out var configured) ? configured : new Uri(Constants.Website + "/check-in");
      var link = intakeUrl.WithFragment($"code={Uri.EscapeDataString(clientCode)}&show={Uri.EscapeDataString(production.Name)}");
      qr.Source = QrImage.Draw(link.AbsoluteUri);
    }
    productionPicker.SelectionChanged += (_, _) => UpdateCheckInLink();
    UpdateCheckInLink();
    DialogInformation.Content = V(
      Label("Check-in details", 20, true),
      Label("Choose the production, then send the check-in link by text, email, or both.", 15, false, Muted),
      productionPicker,
      H(new[] { phoneOption, emailOption }.Where(option => option is not null).Cast<UIElement>().ToArray()),
      Panel(qr),
      Label("Verified dancers who already have an account can also use Redo check-in in the Checker.", 13, false, Muted));
    DialogInformation.PrimaryButtonText = "Send"; DialogInformation.CloseButtonText = "Not now";
    DialogInformation.PrimaryButtonCommand = new Command(async () =>
    {
      if (session is null || productionPicker.SelectedItem is not Production production) return;
      var selected = new[] { phoneOption?.IsChecked == true ? "sms" : null, emailOption?.IsChecked == true ? "email" : null }.Where(channel => channel is not null).Cast<string>().ToArray();
      if (selected.Length == 0) return;
      var accepted = new List<string>(); var failures = new List<string>();
      if (selected.Contains("sms"))
      {
        if (await ContactVerification.SendHostedSms(session, production, number, clientCode!)) accepted.Add("text");
        else failures.Add("text");
      }
      if (selected.Contains("email"))
      {
        if (await ContactVerification.SendHostedEmail(session, production, email, clientCode!)) accepted.Add("email");
        else failures.Add("email");
      }
      problem.Severity = InfoBarSeverity.Informational;
      // A mixed result names both groups, for example "Sent by text; could not send by email." The
      // bar is switched to informational even when every send failed.
      problem.Message = failures.Count == 0 ? $"Check-in {string.Join(" and ", accepted)} {(accepted.Count == 1 ? "was" : "were")} sent." :
        accepted.Count == 0 ? $"Could not send check-in {string.Join(" and ", failures)}." : $"Sent by {string.Join(" and ", accepted)}; could not send by {string.Join(" and ", failures)}.";
      problem.IsOpen = true;
    }, () => true);
  }

  async Task ImportTake(Person person)
  {
    NewTake take;
    try { take = await TakeImport.Prepare(store); }
    catch (OperationCanceledException) { return; }
    catch (Exception error) { problem.Message = error.Message; problem.IsOpen = true; return; }
    var description = new TextBox { PlaceholderText = "What does this clip show?", AcceptsReturn = true, Height = 140 };
    // Start can go no later than one 0.04 s step before the end of the clip, so there is always at
    // least one step left before the end.
    var start = new NumberBox { Value = 0, Minimum = 0, Maximum = Math.Max(0, take.Duration - 0.04), SmallChange = 0.04, LargeChange = 1, Header = "Start" };
    var end = new NumberBox { Value = take.Duration, Minimum = 0, Maximum = take.Duration, SmallChange = 0.04, LargeChange = 1, Header = "End" };
    var slow = new NumberBox { Value = 1, Minimum = 1, Maximum = 4, SmallChange = 1, LargeChange = 1, Header = "Slow factor" };
    var reverse = new CheckBox { Content = "Reverse this clip for review", Style = (Style)Application.Current.Resources["Toggle"], Margin = new Thickness(0, 18, 0, 0) };
    DialogInformation.Content = V(
      Label("Add an imported clip", 22, true),
      Label("The clip has been checked locally: H.264 MP4, no audible audio, and one fixed frame rate. It can play audio before being finished.", 14, false, Muted),
      Label($"Source: {take.DisplayName} · {take.Duration:0.##} seconds", 14, false, Muted),
      description, H(start, end, slow), reverse);
    DialogInformation.PrimaryButtonText = "Save imported clip"; DialogInformation.CloseButtonText = "Cancel";
    DialogInformation.PrimaryButtonCommand = new Command(async () =>
    {
      // The values are compared as decimals, matching the precision they are saved with, so start
      // and end must differ by a real amount.
      if ((decimal)start.Value >= (decimal)end.Value)
      { problem.Severity = InfoBarSeverity.Error; problem.Message = "The ending point must be after the starting point."; problem.IsOpen = true; return; }
      string media;
      try { media = await TakeImport.Copy(take); }
      catch (Exception error) { problem.Severity = InfoBarSeverity.Error; problem.Message = error.Message; problem.IsOpen = true; return; }
      // The saved take points at the copied file, records that file's hash, and is marked as mp4
      // with no audio codec.
      NewTake savedTake = take with { SourcePath = media, SourceSha256 = Hashes.File(media), Container = "mp4", AudioCodec = null, Width = take.Width, Height = take.Height, Duration = take.Duration };
      var production = store.Workspace!.ActiveProductions.First(value => value.Id == person.ProductionId);
      await Run(() => store.SaveImportedTake(person, production, savedTake, description.Text, (decimal)start.Value, (decimal)end.Value, (decimal)slow.Value, reverse.IsChecked == true));
    }, () => true);
  }

  UIElement Document(SavedDocument saved, Person person)
  {
    var image = new Image { MaxWidth = 1100, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
    var label = Label("Opening saved PDF…", 13, false, Muted);
    uint pageIndex = 0; Windows.Data.Pdf.PdfDocument? document = null; string? path = null;
    bool active = true; int generation = 0;
    async Task Show(uint next)
    {
      try
      {
        // The PDF path and document are resolved once and cached, so later page turns reuse them.
        document ??= await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(await Windows.Storage.StorageFile.GetFileFromPathAsync(path ?? (path = await store.SavedDocumentForDevice(saved, person))));
        // Next past the last page is ignored and leaves the current page as it is.
        if (!active || next >= document.PageCount) return;
        // Each render takes a new generation number. Results from an older request, or from one
        // that finishes after the view unloads, are dropped, so fast page turns cannot show a
        // stale page.
        pageIndex = next; var local = ++generation;
        using var output = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        using var page = document.GetPage(next);
        await page.RenderToStreamAsync(output);
        if (!active || local != generation) return;
        var bitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(); await bitmap.SetSourceAsync(output);
        if (!active || local != generation) return;
        image.Source = bitmap; label.Text = $"Page {next + 1} of {document.PageCount} · {saved.FileSizeBytes / 1_048_576d:0.#} MB";
      }
      catch (Exception error) { problem.Message = error is WinRTException ? "Could not display this PDF. The saved copy is unchanged." : error.Message; problem.IsOpen = true; }
    }
    // On the first page, Previous re-renders page 0 rather than wrapping around.
    var previous = Button("Previous page", async () => await Show(pageIndex > 0 ? pageIndex - 1 : pageIndex), false, true);
    var next = Button("Next page", async () => await Show(pageIndex + 1), false, true);
    var layout = V(Label(saved.Title, 21, true), H(previous, next, label), image);
    layout.Loaded += async (_, _) => await Show(0);
    // Unloading clears the active flag, so renders still in flight stop updating the view and the
    // document reference is released.
    layout.Unloaded += (_, _) => { active = false; document = null; };
    return layout;
  }

  async Task ExportTake(Take take)
  {
    try { var destination = await DocumentSaver.Warn(XamlRoot, $"Export “{take.Title}”?", "This copies the recording and its details to a folder you choose on this device."); await store.ExportTake(take, destination); problem.Severity = InfoBarSeverity.Informational; problem.Message = "Recording export completed."; problem.IsOpen = true; }
    catch (OperationCanceledException) { }
    catch (Exception error) { problem.Message = error.Message; problem.IsOpen = true; }
  }

  void Navigate(string route)
  {
    // While recording, screen changes are ignored here as well as in the selection handler.
    if (store.Recording) return;
    store.Screen = route;
    Render();
  }
}
