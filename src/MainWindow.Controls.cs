/*
 * Builds the main window's production rows, sessions screen, session-room roster and single or
 * side-by-side recording review out of WinUI controls created in code. Most handlers change the
 * selection held on the shared store and then call Render, so each screen is rebuilt from store
 * state rather than updated in place. Review panes load their playback asynchronously and hand the
 * resulting ReviewPlayback to a callback. The control strips built for them poll that playback on
 * 250 ms timers and keep their buttons disabled until it reports Ready.
 */
using System;
using System.IO;
using System.Linq;
using Windows.Storage;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using EvraNex.Core;
namespace EvraNex;

public partial class MainWindow
{
    const Symbol IconOpen = Symbol.OpenFile, IconFlag = Symbol.Flag, IconSave = Symbol.Save, IconExport = Symbol.Share, IconList = Symbol.List;

    /// <summary>
    /// Puts a size-23 bold title above the body and wraps both in a card, giving each screen the
    /// same frame.
    /// </summary>
    static UIElement Shell(string title, UIElement body) => Card(V(Label(title, 23, bold: true), body));

    /// <summary>
    /// Sets the grid column and returns the same element, so it can be placed inline inside
    /// Children.Add or a collection initializer.
    /// </summary>
    static T Set<T>(T element, int column) where T : FrameworkElement
    {
        Grid.SetColumn(element, column);
        return element;
    }

    /// <summary>
    /// Adapts a synchronous handler to the async overload by running it and returning an already
    /// completed task.
    /// </summary>
    Button Action(string label, Symbol icon, Action action) =>
        Action(label, icon, () => { action(); return Task.CompletedTask; });

    /// <summary>
    /// A Button with its icon beside the label; the label stays its accessible name.
    /// </summary>
    Button Action(string label, Symbol icon, Func<Task> action)
    {
        // Button(label, action) supplies the click wiring; the content is then replaced with an
        // icon and label row.
        var button = Button(label, action);
        button.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { new SymbolIcon(icon), Label(label, 13) } };
        // Once the content is a panel instead of plain text, the accessible name is set explicitly
        // to the label.
        AutomationProperties.SetName(button, label);
        return button;
    }

    /// <summary>
    /// "#RRGGBB", "#AARRGGBB" or a named colour such as "White".
    /// </summary>
    static SolidColorBrush Solid(string text)
    {
        // A name is looked up as a static property of Microsoft.UI.Colors. If no property has that
        // name, GetProperty returns null and the call throws.
        if (!text.StartsWith('#')) return new((Windows.UI.Color)typeof(Microsoft.UI.Colors).GetProperty(text)!.GetValue(null)!);
        // A 7-character value has no alpha, so 0xFF000000 is ORed in to make it opaque. For
        // example, "#17A891" becomes 0xFF17A891. "#22313177" keeps its own alpha, 0x22.
        uint value = Convert.ToUInt32(text[1..], 16) | (text.Length == 7 ? 0xFF000000 : 0);
        // The shifts split the 32-bit value into bytes. For 0xFF17A891 this gives A=255, R=0x17,
        // G=0xA8, B=0x91.
        return new(Windows.UI.Color.FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value));
    }

    UIElement ProductionRow(Production production)
    {
        // The count covers every workspace day whose ProductionId matches, whether prepared or
        // not.
        var sessions = store.Workspace.Days.Count(d => d.ProductionId == production.Id);
        var open = Action("Open", IconOpen, async () =>
        {
            // Switching production clears the person, take and comparison selections, because they
            // belong to the previous production.
            store.ProductionId = production.Id;
            store.PersonId = null;
            store.TakeId = null;
            store.Comparison.Clear();
            // Picks the first stored day of this production, or falls back to Workspace.DateKey
            // when it has none.
            store.Date = store.Workspace.Days.FirstOrDefault(d => d.ProductionId == production.Id)?.Date ?? Workspace.DateKey;
            store.Screen = "Sessions";
            // Renders the Sessions screen before awaiting LoadDates, so navigation shows at once
            // while dates load.
            Render();
            await store.LoadDates();
        });
        var row = new Grid { ColumnSpacing = 18, ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } } };
        row.Children.Add(new StackPanel { Spacing = 4, Children = { Label(production.Name, 14, true, null), Label(sessions + " sessions", 11, false, Muted) } });
        row.Children.Add(Set(open, 1));
        return row;
    }

    UIElement Sessions()
    {
        // Changing the date also drops the person, take and comparison selections, matching what
        // opening a production does.
        void Select(string key) { store.Date = key; store.PersonId = null; store.TakeId = null; store.Comparison.Clear(); }
        var date = new CalendarDatePicker { Width = 200, DateFormat = "{year.full}-{month.integer(2)}-{day.integer(2)}" };
        // Parses the stored yyyy-MM-dd key as UTC midnight. If it does not parse, the picker is
        // left without a date.
        if (DateTimeOffset.TryParse(store.Date + "T00:00:00Z", out var parsed)) date.Date = parsed;
        // Only a non-null selection changes the date; clearing the picker leaves the store alone.
        date.DateChanged += (a, b) => { if (date.Date is { } selected) { Select(selected.ToString("yyyy-MM-dd")); Render(); } };
        // The prepared state is read once per render. The button's label and behaviour stay fixed
        // until the next Render.
        var prepared = store.Day?.PreparedAt is not null;
        var prepare = Action(prepared ? "Go to session" : "Save session", prepared ? IconFlag : IconSave, async () =>
        {
            if (prepared) Navigate("Session room");
            else await store.Prepare();
        });
        var list = new StackPanel { Spacing = 8 };
        // Lists only days of the current production, in workspace order.
        foreach (var day in store.Workspace.Days.Where(d => d.ProductionId == store.ProductionId))
        {
            var row = new Grid { ColumnSpacing = 18, ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } } };
            row.Children.Add(Label(day.Date, 14, true, null));
            row.Children.Add(Set(Action(day.PreparedAt is null ? "Save session" : "Go to session", day.PreparedAt is null ? IconSave : IconFlag, async () =>
            {
                // Selecting the row's date first makes it the store's date before Navigate or
                // Prepare runs.
                Select(day.Date);
                if (day.PreparedAt is not null) Navigate("Session room");
                else await store.Prepare();
            }), 1));
            list.Children.Add(row);
        }
        // Shown when the current production has no days, including when no production is selected.
        if (list.Children.Count == 0) list.Children.Add(Empty("No sessions yet", "Add one to save sync metadata, archive manifests and talent arrival times."));
        var selector = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { Label("Session date", 12, false, Muted), date, prepare } };
        return Shell("Sessions", new StackPanel { Spacing = 16, Children = { selector, list } });
    }

    UIElement SessionRoom()
    {
        var rows = new StackPanel { Spacing = 6 };
        var search = new TextBox { Width = 260, PlaceholderText = "Search talent" };
        var status = new ComboBox { Width = 180, ItemsSource = new[] { "All", "New", "Ready", "Recording", "Complete", "Editor Approved" }, SelectedIndex = 0 };
        // Rebuilds the whole roster on every call, header included, from store.People and the
        // current filter values.
        void LoadPeople()
        {
            rows.Children.Clear();
            rows.Children.Add(Label("TALENT / ROLE                         CALL TIME         ARRIVAL          ROOM ACTION",11,true,Muted));
            var visible = store.People.Where(PassesFilter).ToArray();
            foreach (var person in visible) rows.Children.Add(PersonRow(person));
            // The empty message depends on whether the day is prepared, because an unsaved session
            // has no roster loaded.
            if (visible.Length == 0) rows.Children.Add(Empty("No talent to show", store.Day?.PreparedAt is null ? "Save this session while connected to load its roster." : "Try another search or status filter."));
        }
        // Empty search matches everyone; otherwise a case-insensitive substring of "Name Role".
        // Status index 0 ("All") matches everyone; any other choice must equal the person's
        // Arrival text exactly.
        bool PassesFilter(Person p)=>(search.Text.Length==0||(p.Name+" "+p.Role).Contains(search.Text,StringComparison.OrdinalIgnoreCase))&&(status.SelectedIndex==0||p.Arrival==(string)status.SelectedItem);
        // Both filters re-run LoadPeople on every keystroke or selection change.
        search.TextChanged += (_, _) => LoadPeople();
        status.SelectionChanged += (_, _) => LoadPeople();
        LoadPeople();
        var filters = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { search, status } };
        return Shell("Session room", new StackPanel { Spacing = 16, Children = { filters, rows } });
    }

    UIElement ReviewPane(Take take, Action<ReviewPlayback>? loaded)
    {
        ReviewPlayback? playback = null;
        var started = false;
        // Captures the render generation. If renderEpoch has moved on after an await, this pane
        // belongs to a discarded render.
        var epoch = renderEpoch;
        var video = new MediaPlayerElement { AreTransportControlsEnabled = false, MinHeight = 240 };
        video.Loaded += async (_, _) =>
        {
            // The started flag ensures playback is prepared at most once, even if Loaded is raised
            // again.
            if (started) return;
            started = true;
            try
            {
                var playableFile = await store.Playback(take);
                // A stale pane deletes the file it produced and stops, so nothing is attached to a
                // control that is no longer shown. The check is repeated after each await.
                if (epoch != renderEpoch) { File.Delete(playableFile); return; }
                var storageFile = await StorageFile.GetFileFromPathAsync(playableFile);
                if (epoch != renderEpoch) { File.Delete(playableFile); return; }
                playback = new ReviewPlayback(storageFile);
                // Failure is reported through the window's dispatcher queue, and only while the
                // render that created this pane is still current.
                playback.Player.MediaFailed += (_, error) => DispatcherQueue.TryEnqueue(() =>
                {
                    if (epoch != renderEpoch) return;
                    problem.Message = "This recording could not be played: " + error.ErrorMessage;
                    problem.IsOpen = true;
                });
                // Records the playback, its element and its file path in the window's players
                // list.
                players.Add((playback, video, playableFile));
                video.SetMediaPlayer(playback.Player);
                // Called only after the player is attached, so the callback can immediately apply
                // mute and speed.
                loaded?.Invoke(playback);
            }
            catch (Exception error) { store.Fail(error); }
        };
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { Action("Favorite", IconFlag, () => store.Favorite(take.Id)), Action("Export", IconExport, () => ExportTake(take)) } };
        // The delegate returns null until loading finishes, despite the null-forgiving operator.
        // ReviewControls checks with null-conditional calls.
        return new StackPanel { Spacing = 12, Children = { Label($"{take.TalentName} · Take {take.Number}", 14, true, null), video, ReviewControls(() => playback!), tools } };
    }

    UIElement CompareReview()
    {
        var audio = "Left";
        ReviewPlayback? left = null, right = null;
        var speed = 1.0;
        // Only takes marked for comparison are considered, and both compareLeft and compareRight
        // must be among them.
        var takes = store.Takes.Where(t => store.Comparison.Contains(t.Id)).ToArray();
        if (!takes.Any(t => t.Id == compareLeft) || !takes.Any(t => t.Id == compareRight)) return Empty("Nothing to compare", "Select two recordings to compare them side by side.");
        var leftTake = takes.First(t => t.Id == compareLeft);
        var rightTake = takes.First(t => t.Id == compareRight);
        ComboBox Picker(string label, Take selected, Take other)
        {
            var picker = new ComboBox { Header = label, HorizontalAlignment = HorizontalAlignment.Stretch };
            // Each side lists every take except the one on the other side, so the same take cannot
            // fill both columns.
            foreach (var candidate in store.Takes.Where(t => t.Id != other.Id))
                picker.Items.Add(new ComboBoxItem { Content = $"{candidate.TalentName} · Take {candidate.Number}", Tag = candidate.Id });
            // Selection is set before the handler is attached, so the initial choice does not fire
            // it.
            picker.SelectedItem = picker.Items.Cast<ComboBoxItem>().First(i => (string)i.Tag == selected.Id);
            picker.SelectionChanged += (_, _) =>
            {
                // Ignores a cleared selection and reselection of the current take. Otherwise the
                // old id is swapped for the new one in Comparison and the screen is rebuilt.
                if (picker.SelectedItem is not ComboBoxItem { Tag: string id } || id == selected.Id) return;
                store.Comparison.Remove(selected.Id);
                store.Comparison.Add(id);
                Render();
            };
            return picker;
        }
        void SetAudio(string value)
        {
            // Only the chosen side is heard. "Left" unmutes the left player and mutes the right
            // one.
            audio = value;
            if (left is not null) left.Player.IsMuted = audio != "Left";
            if (right is not null) right.Player.IsMuted = audio != "Right";
        }
        void SetSpeed(double value)
        {
            speed = value;
            left?.SetSpeed(value);
            right?.SetSpeed(value);
        }
        var audioPicker = new ComboBox { Header = "Audio", ItemsSource = new[] { "Left", "Right" }, SelectedIndex = 0 };
        var speedPicker = new ComboBox { Header = "Speed", ItemsSource = new[] { 0.5, 0.75, 1.0, 1.25, 1.5 }, SelectedIndex = 2 };
        var columns = new Grid { ColumnSpacing = 18, ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition() } };
        // Each pane's loaded callback reapplies the current audio side and speed, so a player that
        // finishes loading after the user changed them still matches.
        columns.Children.Add(new StackPanel { Spacing = 12, Children = { Picker("Left recording", leftTake, rightTake), ReviewPane(leftTake, p => { left = p; SetAudio(audio); p.SetSpeed(speed); }) } });
        columns.Children.Add(Set(new StackPanel { Spacing = 12, Children = { Picker("Right recording", rightTake, leftTake), ReviewPane(rightTake, p => { right = p; SetAudio(audio); p.SetSpeed(speed); }) } }, 1));
        return Shell("Compare recordings", new StackPanel { Spacing = 16, Children = { Action("Back", IconList, () => Navigate("Recordings")), columns, PlaybackControls(() => left!, () => right!, audioPicker, speedPicker, SetAudio, SetSpeed) } });
    }

    Button ControlButton(string glyph, string label, Action action)
    {
        // Starts disabled. The owning control strip's Refresh enables it once playback is Ready.
        var button = new Button { MinWidth = 48, Height = 48, Content = glyph, IsEnabled = false, CornerRadius = new CornerRadius(4), BorderBrush = Solid("#17A891"), BorderThickness = new Thickness(1.5), Foreground = Solid("White"), Background = Solid("#22313177") };
        ToolTipService.SetToolTip(button, label);
        // Content is a glyph, so the label is supplied as both the tooltip and the accessible
        // name.
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => action();
        return button;
    }

    StackPanel ReviewControls(Func<ReviewPlayback> current)
    {
        var speed = new ComboBox { Width = 90, Height = 40, Foreground = Solid("White"), Background = Solid("#22313177"), BorderBrush = Solid("#17A891"), BorderThickness = new(1) };
        // Each option's Tag holds the numeric speed; index 2 is 1.0x.
        foreach (var value in new[] { 0.5, 0.75, 1.0, 1.25, 1.5 }) speed.Items.Add(new ComboBoxItem { Content = value + "x", Tag = value });
        speed.SelectedIndex = 2;
        var mute = new CheckBox { Content = "Muted", Height = 40, Foreground = Solid("White"), Background = Solid("#22313177"), BorderBrush = Solid("#17A891"), BorderThickness = new(1), MinWidth = 80 };
        var loop = new CheckBox { Content = "Loop", Height = 40, Foreground = Solid("White"), Background = Solid("#22313177"), BorderBrush = Solid("#17A891"), BorderThickness = new(1), MinWidth = 80 };
        var actions = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Bottom };
        var play = ControlButton("Play", "Play video", () =>
        {
            var p = current();
            // One button toggles: it pauses while playing and plays otherwise.
            if (p?.Playing == true) { p.Pause(); return; }
            p?.Play();
        });
        var next = ControlButton("›I", "Next frame", () => current()?.NextFrame());
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        speed.SelectionChanged += (_, _) => { if (speed.SelectedItem is ComboBoxItem item) current()?.SetSpeed((double)item.Tag); };
        mute.Click += (_, _) => { var p = current(); if (p is not null) p.Player.IsMuted = mute.IsChecked == true; };
        loop.Click += (_, _) => { var p = current(); if (p is not null) p.Player.IsLoopingEnabled = loop.IsChecked == true; };
        actions.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { ControlButton("«", "Jump back 5 seconds", () => current()?.Skip(-5)), play, ControlButton("»", "Jump ahead 5 seconds", () => current()?.Skip(5)), next } });
        actions.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { speed, mute, loop } });
        void Refresh()
        {
            var p = current();
            // Enables every control in both rows only when the playback is Ready.
            foreach (var control in actions.Children.OfType<StackPanel>().SelectMany(row => row.Children).OfType<Control>()) control.IsEnabled = p?.Ready == true;
            play.Content = p?.Playing == true ? "Pause" : "Play";
            if (p?.Ready != true) return;
            // Copies mute, loop and speed back from the player, so changes made elsewhere (such as
            // the compare audio picker) appear here.
            mute.IsChecked = p.Player.IsMuted;
            loop.IsChecked = p.Player.IsLoopingEnabled;
            // Selection changes only when it differs, so the SelectionChanged it fires does not
            // reapply the same speed on every tick.
            if (speed.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (double)i.Tag == p.Speed) is { } match && speed.SelectedItem != (object)match) speed.SelectedItem = match;
        }
        timer.Tick += (_, _) => Refresh();
        // The timer runs only while the strip is loaded and is stopped on Unloaded.
        actions.Loaded += (_, _) => { Refresh(); timer.Start(); };
        actions.Unloaded += (_, _) => timer.Stop();
        return actions;
    }

    StackPanel PlaybackControls(Func<ReviewPlayback> left, Func<ReviewPlayback> right, ComboBox audio, ComboBox speed, Action<string> setAudio, Action<double> setSpeed)
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Bottom };
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // Does nothing unless both players are Ready, so the two sides are always acted on
        // together.
        void ForBoth(Action<ReviewPlayback> action) { if (left() is { Ready: true } first && right() is { Ready: true } second) { action(first); action(second); } }
        audio.SelectionChanged += (_, _) => setAudio((string)audio.SelectedItem);
        // The speed picker's items are boxed doubles, so the selection casts straight to double.
        speed.SelectionChanged += (_, _) => setSpeed((double)speed.SelectedItem);
        actions.Children.Add(ControlButton("▶", "Play both", () => ForBoth(p => p.Play())));
        actions.Children.Add(ControlButton("II", "Pause both", () => ForBoth(p => p.Pause())));
        // Stop pauses and seeks both players to 0.
        actions.Children.Add(ControlButton("■", "Stop", () => ForBoth(p => { p.Pause(); p.Seek(0); })));
        actions.Children.Add(ControlButton("«", "Jump back 5 seconds", () => ForBoth(p => p.Skip(-5))));
        actions.Children.Add(ControlButton("»", "Jump ahead 5 seconds", () => ForBoth(p => p.Skip(5))));
        actions.Children.Add(audio);
        actions.Children.Add(speed);
        void Refresh()
        {
            // The shared audio and speed pickers are included here, so they are disabled until
            // both sides are Ready.
            foreach (var control in actions.Children.OfType<Control>()) control.IsEnabled = left()?.Ready == true && right()?.Ready == true;
        }
        timer.Tick += (_, _) => Refresh();
        actions.Loaded += (_, _) => { Refresh(); timer.Start(); };
        actions.Unloaded += (_, _) => timer.Stop();
        return actions;
    }
}
