/*
 * Builds the main window's script, lobby and kiosk page content, a separate reader window for a
 * talent's sides, and the sign-in screen. The page builders add controls to a StackPanel passed in
 * by the caller and read the shared store. Selection changes write back to the store and call
 * Render, which rebuilds the page. The reader window and its ReaderContext are held in fields:
 * OpenReader sets them, CheckReader compares them with the store's current workspace, production
 * and talent, and CloseReader clears them before closing. The sign-in screen shows first-factor
 * choices until store.Challenge is set, then shows only the authenticator-code step.
 */
using System;
using System.Linq;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using EvraNex.Core;
namespace EvraNex;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Picking a talent only writes its Id to store.PersonId and calls Render, so the sides text
    /// and document cards are rebuilt from the new store.Person rather than updated in place.
    /// </summary>
    private void Script(StackPanel page)
    {
        var talent = new ComboBox { Header = "Talent / role", ItemsSource = store.People, DisplayMemberPath = "Name", SelectedItem = store.Person, MinWidth = 260 };
        var size = new Slider { Minimum = 16, Maximum = 36, Value = 21, Width = 170, Header = "Text size" };
        // When Person is null, the lifted comparison null > 0 is false, so the prompt shows both
        // when no talent is chosen and when the sides are empty.
        var text = Label(store.Person?.Sides.Length > 0 ? store.Person.Sides : "Choose a talent whose sides were saved with the session.", 21);
        text.IsTextSelectionEnabled = true;
        talent.SelectionChanged += (_, _) => { if (talent.SelectedItem is Person person) { store.PersonId = person.Id; Render(); } };
        // Text size changes only the existing label's font; the slider starts at 21, the same size
        // the label is created with.
        size.ValueChanged += (_, _) => text.FontSize = size.Value;
        // The reader button is disabled while no talent is selected.
        page.Children.Add(H(talent, size, Button("Open reader window", OpenReader, false, store.Person != null)));
        page.Children.Add(Card(text));
        if (store.Person is { } current)
            foreach (var attachment in current.Documents)
                page.Children.Add(Card(Document(attachment, current)));
    }
    private void Lobby(StackPanel page)
    {
        page.Children.Add(Label("Welcome to the room", 43, true, Ink));
        page.Children.Add(Label(store.Production?.Name ?? "Casting session", 22, false, Muted));
        // The start button is offered only while no public display is running.
        if (store.Workspace?.PublicDisplay == null) page.Children.Add(Button("Start locked public display", () => StartPublicDisplay("lobby"), true, true));
        // Lists roster people whose Arrival exactly equals status, earliest check-in first. Id
        // breaks ties so that equal times keep the same order on every render.
        StackPanel Column(string title, string status)
        {
            var panel = V(Label(title, 12, true, Accent));
            foreach (var person in store.People.Where(p => p.IsOnRoster && p.Arrival == status).OrderBy(p => p.CheckinTime).ThenBy(p => p.Id)) panel.Children.Add(Label(person.PublicName, 30, true));
            return panel;
        }
        page.Children.Add(Columns((Card(Column("IN THE ROOM", "In room")), 1), (Card(Column("CHECKED IN", "Checked in")), 1)));
        page.Children.Add(Label("Please wait until a member of the casting team calls you.", 20, false, Muted));
    }
    private void Kiosk(StackPanel page)
    {
        // The scan button and every name button are enabled only when the store allows editing and
        // the day has a PreparedAt value.
        page.Children.Add(Button("Scan my QR code", ScanCheckIn, true, store.CanEdit && store.Day is { PreparedAt: not null }));
        page.Children.Add(Label("You’re in the right place.", 40, true));
        page.Children.Add(Label("Find your name to check in for your audition.", 20, false, Muted));
        var search = new TextBox { PlaceholderText = "Search your first and last name", MaxWidth = 500, HorizontalAlignment = HorizontalAlignment.Left };
        var matches = V();
        page.Children.Add(search); page.Children.Add(matches);
        search.TextChanged += (_, _) =>
        {
            matches.Children.Clear();
            // Fewer than two non-blank characters leaves the list empty; for example "a " trims to
            // "a" and shows nothing. The match itself uses the untrimmed text.
            if (search.Text.Trim().Length < 2) return;
            // Offers at most 8 roster people not yet checked in, matching PublicName
            // case-insensitively. The welcome dialog appears only when store.Act reports success.
            foreach (var person in store.People.Where(p => p.IsOnRoster && p.Arrival != "Checked in" && p.PublicName.Contains(search.Text, StringComparison.OrdinalIgnoreCase)).Take(8))
                matches.Children.Add(Button(person.PublicName, async () => { if (store.Act("checkIn", person)) await new ContentDialog { XamlRoot = root.XamlRoot, Title = $"Welcome, {person.PublicName}.", Content = "You’re checked in. Please wait until a member of the casting team calls you.", CloseButtonText = "Done" }.ShowAsync(); }, false, store.CanEdit && store.Day is { PreparedAt: not null }));
        };
        page.Children.Add(Label("Your private details, evaluations, and recordings are not shown here.", 13, false, Muted));
        if (store.Workspace?.PublicDisplay == null) page.Children.Add(Button("Start locked self check-in", () => StartPublicDisplay("kiosk"), true, true));
    }
    /// <summary>
    /// What the reader window was opened for; sides are private to that owner, production and
    /// talent.
    /// </summary>
    sealed record ReaderContext(string OwnerId, string ProductionId, string PersonId);

    private void OpenReader()
    {
        // Does nothing without a workspace and a selected talent.
        if (store.Workspace is null || store.Person is not { } person) return;
        var sides = V(Label(person.Name, 30, true), Label(person.Role, 18, false, Muted), Label(person.Sides.Length > 0 ? person.Sides : "No sides were saved for this talent.", 34));
        sides.Margin = new Thickness(56);
        // The context is recorded on every open, so CheckReader compares against the talent now
        // shown.
        readerContext = new(store.Workspace.OwnerId, store.ProductionId, person.Id);
        // A second press reuses the open reader and brings it forward with the current talent.
        if (readerWindow is null)
        {
            var window = readerWindow = new Window { Title = "Script reader · LANNETEC Casting" };
            // The handler compares the field with the window it captured. A closing window that
            // was already replaced or cleared by CloseReader therefore leaves the newer reader's
            // state alone.
            window.Closed += (_, _) => { if (readerWindow == window) { readerWindow = null; readerContext = null; } };
        }
        // The content is replaced on each call and forced to a light theme on white, whatever the
        // main window's theme.
        readerWindow.Content = new ScrollViewer { Content = sides, Background = new SolidColorBrush(Colors.White), RequestedTheme = ElementTheme.Light };
        readerWindow.Activate();
    }

    /// <summary>
    /// Sides leave the screen as soon as the workspace, a public display or the open talent no
    /// longer matches the reader.
    /// </summary>
    private void CheckReader()
    {
        // Closes when there is no workspace, when the workspace has a public display, or when
        // owner, production or talent differ. The record compares the three strings by value.
        // Example: choosing another talent in Script changes PersonId, the contexts no longer
        // match, and the reader closes.
        if (readerWindow is not null && (store.Workspace is not { PublicDisplay: null } workspace || readerContext != new ReaderContext(workspace.OwnerId, store.ProductionId, store.PersonId)))
            CloseReader();
    }

    private void CloseReader()
    {
        var window = readerWindow;
        // The fields are cleared before Close, so the Closed handler finds readerWindow no longer
        // equal to its window and changes nothing.
        readerWindow = null; readerContext = null;
        window?.Close();
    }

    private Grid SignInArtwork()
    {
        var mark = CastingMark(150);
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        var copy = V(mark, Label("Every audition, ready before you walk in the room.", 26, true, new SolidColorBrush(Colors.White)));
        copy.MaxWidth = 420; copy.VerticalAlignment = VerticalAlignment.Center;
        var panel = new Grid { Background = Ink, Children = { copy } };
        // The mark breathes slowly, and stops when Windows asks for fewer animations.
        var breathe = new DoubleAnimation { From = .55, To = 1, Duration = TimeSpan.FromSeconds(3), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
        Storyboard.SetTarget(breathe, mark); Storyboard.SetTargetProperty(breathe, "Opacity");
        AnimateWhileAllowed(panel, new Storyboard { Children = { breathe } });
        return panel;
    }

    private Microsoft.UI.Xaml.UIElement SignIn()
    {
        var layout = new Grid();
        layout.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        // The form column is fixed at 470 wide; the artwork takes the remaining star width.
        layout.ColumnDefinitions.Add(new() { Width = new GridLength(470) });
        var artwork = SignInArtwork(); layout.Children.Add(artwork);
        var panel = V(); panel.Spacing = 20; panel.MaxWidth = 374; panel.HorizontalAlignment = HorizontalAlignment.Center; panel.VerticalAlignment = VerticalAlignment.Center; panel.Margin = new Thickness(38);
        panel.Children.Add(H(CastingMark(48), V(Label("LANNETEC Casting", 18, true), Label("YOUR CASTING WORKSPACE", 10, false, Muted))));
        panel.Children.Add(V(Label(store.Challenge == null ? "Welcome back." : "Verify it’s you.", 34, true, Ink), Label(store.Challenge == null ? "Bring your next casting day into focus." : "Enter the code from your authenticator app.", 14, false, Muted)));
        var email = new TextBox { Header = "Email address", PlaceholderText = "you@example.com", Text = signInEmail, IsEnabled = !store.Busy };
        var password = new PasswordBox { Header = "Password", IsEnabled = !store.Busy };
        var code = new TextBox { Header = "Authenticator code", IsEnabled = !store.Busy };
        var submit = Button(store.Busy ? "Signing in…" : store.Challenge == null ? "Continue with email" : "Verify and sign in", async () =>
        {
            // While no code is pending and the email form is hidden, the first press only switches
            // to email and focuses the box instead of submitting.
            if (!useEmail && store.Challenge == null) { useEmail = true; email.Focus(FocusState.Programmatic); return; }
            signInEmail = email.Text.Trim();
            // The first factor sends the password with an empty code. The challenge step sends the
            // saved email with an empty password and the code.
            if (store.Challenge == null) await store.SignIn(signInEmail, password.Password, "");
            else await store.SignIn(signInEmail, "", code.Text);
        }, true, !store.Busy);
        // Picks the button label: during a challenge it shows verifying or verify; otherwise it
        // shows busy, the email sign-in label, or the continue label.
        Action updateAction = () =>
        {
            if (store.Challenge != null) submit.Content = store.Busy ? "Verifying…" : "Verify and sign in";
            else submit.Content = store.Busy ? "Signing in…" : useEmail ? "Sign in with email" : "Continue with email";
        };
        email.TextChanged += (_, _) => { signInEmail = email.Text; updateAction(); };
        submit.HorizontalAlignment = HorizontalAlignment.Stretch; submit.MinHeight = 46;
        email.TextChanged += (_, _) => updateAction();
        password.PasswordChanged += (_, _) => updateAction();
        code.TextChanged += (_, _) => updateAction(); updateAction();
        // Enter anywhere in the panel presses the submit button through its automation peer, only
        // while that button is enabled, and marks the key handled.
        panel.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter && submit.IsEnabled) { e.Handled = true; new Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer(submit).Invoke(); } };
        if (store.Challenge == null)
        {
            var methods = V(); methods.Spacing = 10;
            methods.Children.Add(ProviderButton("Continue with Google", async () => await store.SignInWithBrowser("google")));
            // The passkey prompt receives this window's native handle so the system dialog is tied
            // to it.
            methods.Children.Add(Columns((ProviderButton("Passkey", async () => await store.SignInWithPasskey(proof => NativePasskey.Open(WinRT.Interop.WindowNative.GetWindowHandle(this), proof)), Symbol.Permissions, false), 1), (ProviderButton("Email", async () => { useEmail = true; Render(); email.Focus(FocusState.Programmatic); }, Symbol.Mail, false), 1)));
            panel.Children.Add(methods);
            // Cancel stops both the store's wait and the native prompt.
            if (store.PasskeyWaiting) panel.Children.Add(Card(V(Label("Complete sign-in in Windows Security", 14, true), Label("Use Windows Hello, a security key, or another device offered by the system prompt.", 12, false, Muted), Button("Cancel passkey", () => { store.CancelPasskey(); NativePasskey.Cancel(); }, false, true))));
            if (store.BrowserMethod != null)
            {
                var waiting = V(Label("Complete sign-in in your browser", 14, true), Label("Allow the browser to open LANNETEC Casting when prompted. Keep sign-in in Windows when using Parallels.", 12, false, Muted), Button("Cancel sign-in", store.CancelBrowserSignIn, false, true));
                panel.Children.Add(Card(waiting));
            }
            if (useEmail)
            {
                panel.Children.Add(email); panel.Children.Add(password);
                // The reset link is built from CastingEnvironment.WebOrigin.
                var forgot = new HyperlinkButton { Content = "Forgot password?", NavigateUri = new Uri(CastingEnvironment.WebOrigin + "/forgot-password"), HorizontalAlignment = HorizontalAlignment.Right, IsEnabled = !store.Busy, Padding = new Thickness(0) };
                panel.Children.Add(forgot); panel.Children.Add(submit);
                // Focus is deferred to Loaded so the box is in the visual tree when it takes
                // focus.
                email.Loaded += (_, _) => email.Focus(FocusState.Programmatic);
            }
            var divider = H(new Border { Height = 1, Width = 34, Background = Muted }, Label("MORE WAYS TO CONNECT", 10, false, Muted), new Border { Height = 1, Width = 34, Background = Muted }); divider.HorizontalAlignment = HorizontalAlignment.Center; panel.Children.Add(divider);
            panel.Children.Add(ProviderButton("Organization SSO", async () => await store.SignInWithBrowser("sso"), Symbol.People, false));
            var passkeyBrowser = new HyperlinkButton { Content = "Passkey in browser", IsEnabled = !store.Busy, Padding = new Thickness(0) };
            passkeyBrowser.Click += async (_, _) => await store.SignInWithBrowser("passkey");
            panel.Children.Add(passkeyBrowser);
        }
        else { panel.Children.Add(code); panel.Children.Add(submit); panel.Children.Add(Button("Use another sign-in method", store.RestartSignIn, false, !store.Busy)); }
        // The status appears only while busy with a message. A polite live setting lets screen
        // readers announce changes without interrupting.
        if (store.Busy && store.SignInStatus is { } signInStatus) { var status = Label(signInStatus, 14, true); AutomationProperties.SetLiveSetting(status, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite); panel.Children.Add(H(new ProgressRing { IsActive = true, Width = 20, Height = 20 }, status)); }
        // The local rehearsal link is disabled while busy or while recording.
        var trial = V(Label("Prepare online. Cast anywhere.", 14, true), Label("Save your sessions while connected, then record and review your prepared day offline.", 12, false, Muted)); var local = new HyperlinkButton { Content = "Explore a local rehearsal  →", Padding = new Thickness(0), IsEnabled = !store.Busy && !store.Recording }; local.Click += async (_, _) => await store.OpenRehearsal(); trial.Children.Add(local); trial.Children.Add(Label("Fictional data · stays on this PC", 11, false, Muted)); panel.Children.Add(trial);
        panel.Children.Add(Label("LANNETEC", 10, false, Muted));
        // At 940 or wider the artwork fills column 0 only. From 680 to 939 it spans both columns
        // behind the form; for example at 800 the span is 2 and the artwork is visible. Below 680
        // it is collapsed.
        layout.SizeChanged += (_, e) => { Grid.SetColumn(artwork, 0); Grid.SetColumnSpan(artwork, e.NewSize.Width >= 940 ? 1 : 2); artwork.Visibility = e.NewSize.Width >= 680 ? Visibility.Visible : Visibility.Collapsed; };
        // The form scrolls vertically only and sits in the fixed right column over an off-white
        // background.
        var scroll = new ScrollViewer { Content = panel, VerticalContentAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Stretch, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Background = new SolidColorBrush(Color.FromArgb(255, 250, 249, 246)) };
        Grid.SetColumn(scroll, 1); layout.Children.Add(scroll);
        return layout;
    }
}
