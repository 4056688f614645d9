/*
 * Builds the window's page content for each screen from the shared `store` state, reading its
 * roster, takes, workspace and session flags. `BuildPage` picks a builder from `store.Screen`, and
 * each builder appends cards and rows to the given panel. Buttons call `store` actions, mostly
 * awaiting them before `Navigate` moves to another screen. The comparison strip drives two review
 * playbacks through getter functions, and `Player` opens a take's media asynchronously once its
 * element loads, using `renderEpoch` and `players` to handle playbacks that finish opening after a
 * redraw.
 */
using Microsoft.UI.Xaml.Controls;
namespace EvraNex;
public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
{
    /// <summary>
    /// Builds the shared control strip for two side-by-side playbacks; `left` and `right` are
    /// re-read on every click and tick, so a side that has not loaded yet (null) is skipped rather
    /// than failing.
    /// </summary>
    Microsoft.UI.Xaml.FrameworkElement ComparisonControls(
        Func<ReviewPlayback?> left, Func<ReviewPlayback?> right,
        Action<string> setAudio, Action<double> setSpeed)
    {
        // Starts on "Left"; the chosen text is handed unchanged to `setAudio`.
        ComboBox audio = new()
        {
            Header = "Audio",
            ItemsSource = new[] { "Left", "Right", "Muted" },
            SelectedIndex = 0,
            Width = 140
        };
        // Index 2 selects 1.0, so both players start at normal speed.
        ComboBox speed = new()
        {
            Header = "Speed",
            ItemsSource = new[] { 0.5, 0.75, 1.0, 1.25, 1.5, 2.0 },
            SelectedIndex = 2,
            Width = 110
        };
        // A cleared selection falls back to "Left".
        audio.SelectionChanged += (_, _) => setAudio(audio.SelectedItem as string ?? "Left");
        // The items are boxed doubles, so the cast unboxes directly; picking index 4 passes 1.5,
        // and a cleared selection passes 1.0.
        speed.SelectionChanged += (_, _) => setSpeed((double)(speed.SelectedItem ?? 1.0));
        // Each button applies the same call to both sides in turn, left first.
        StackPanel actions = H(
            Button("Play both", () =>
            { left()?.Player.Play(); right()?.Player.Play(); }, primary: true),
            Button("Pause both", () => { left()?.Player.Pause(); right()?.Player.Pause(); }),
            Button("Restart both", () => { left()?.Seek(0); right()?.Seek(0); left()?.Play(); right()?.Play(); }),
            Button("−5 sec", () => { left()?.Skip(-5); right()?.Skip(-5); }),
            Button("+5 sec", () => { left()?.Skip(5); right()?.Skip(5); }));
        StackPanel panel = V(
            H(Label("Review together", 19, true), audio, speed),
            actions,
            Label("Line up each player’s starting point, then play both. Each take keeps its own timeline.",
                12, false, Muted));
        // Starts at 200 ms; each tick reads both positions, using zero for a missing side, and
        // lets `PlaybackCadence` choose the next interval.
        Microsoft.UI.Xaml.DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
        timer.Tick += (_, _) =>
        {
            TimeSpan leftAt = left()?.Player.Position ?? TimeSpan.Zero;
            TimeSpan rightAt = right()?.Player.Position ?? TimeSpan.Zero;
            timer.Interval = ComparisonWindow.PlaybackCadence(leftAt, rightAt);
        };
        // The timer runs only while the panel is in the visual tree; on unload it stops and both
        // playbacks are disposed, so the panel ends their lifetime.
        panel.Loaded += (_, _) => timer.Start();
        panel.Unloaded += (_, _) =>
        {
            timer.Stop();
            left()?.Dispose();
            right()?.Dispose();
        };
        return panel;
    }
    /// <summary>
    /// Two screen names share the roster builder; a name not listed adds nothing to the page here.
    /// </summary>
    void BuildPage(StackPanel page)
    {
        switch (store.Screen)
        {
            case "Today": Today(page); break;
            case "Productions": Productions(page); break;
            case "Sessions": Sessions(page); break;
            case "Session room":
            case "Check-in sheet": Roster(page); break;
            case "Talent": Talent(page); break;
            case "Recordings": Recordings(page); break;
            case "Compare": Compare(page); break;
            case "Selects": Selects(page); break;
            case "Wrap": Wrap(page); break;
            case "Reports": Reports(page); break;
            case "Sync & storage": Sync(page); break;
            case "My profile": Profile(page); break;
            case "Script reader": Script(page); break;
            case "Lobby board": Lobby(page); break;
            case "Self check-in": Kiosk(page); break;
        }
    }
    /// <summary>
    /// Counts come from exact `Arrival` strings; with five people, two of them "Checked in",
    /// Waiting shows 2 and Scheduled shows 5.
    /// </summary>
    void Today(StackPanel page)
    {
        page.Children.Add(Columns(
            (Metric("Scheduled", store.People.Count.ToString(), "on the saved roster"), 1),
            (Metric("Waiting", store.People.Count(p => p.Arrival == "Checked in").ToString(), "checked in for the room"), 1),
            (Metric("Completed", store.People.Count(p => p.Arrival == "Done").ToString(), "auditions wrapped"), 1),
            (Metric("Local takes", store.Takes.Count.ToString(), "saved on this PC"), 1)));

        StackPanel schedule = V(H(Label("The room, at a glance", 21, true),
            Button("View roster", () => Navigate("Session room"))));
        // Only the first six roster entries are listed.
        foreach (var person in store.People.Take(6)) schedule.Children.Add(PersonRow(person));
        if (store.People.Count == 0) schedule.Children.Add(Empty("Your next session starts here", "Choose a production and save its session before going offsite."));

        StackPanel room = V(Label("IN THE ROOM", 11, true, Accent));
        // Only the first person marked "In room" is shown, even if several are.
        var current = store.People.FirstOrDefault(p => p.Arrival == "In room");
        if (current is not null)
        {
            room.Children.Add(Avatar(current, 74));
            room.Children.Add(Label(current.Name, 23, true));
            room.Children.Add(Label(current.Role, 15, false, Muted));
            room.Children.Add(Button("Open recording workspace", () =>
            {
                // The selected id is stored before navigating so the next screen opens on this
                // talent.
                store.PersonId = current.Id;
                Navigate("Record");
            }, primary: true, enabled: store.CanEdit));
        }
        else
        {
            room.Children.Add(Label("Ready for the next performance", 21, true));
            room.Children.Add(Label("Call in a checked-in talent from the roster.", 14, false, Muted));
        }

        // The details line needs a non-empty roster, because `All` on an empty list would return
        // true; the local-recording line is always shown as ready.
        var offline = V(
            Label("Offsite preparation", 19, true),
            Label(store.Day?.PreparedAt is not null ? "✓ Roster saved locally" : "○ Prepare the session", 14, false, Green),
            Label(store.People.Count > 0 && store.People.All(p => p.DetailsSaved) ? "✓ Talent details saved" : "○ Save talent details", 14, false, Green),
            Label("✓ Local recording available", 14, false, Green),
            Label("Preparing a session saves its text sides, PDF scripts, and supported recordings for offline review.", 12, false, Muted),
            Button("Review device storage", () => Navigate("Sync & storage")));
        // The schedule column gets 2.3 parts of width against 1 part for the stacked room and
        // offline cards.
        page.Children.Add(Columns((Card(schedule), 2.3), (V(Card(room), Card(offline)), 1)));
    }
    void Productions(StackPanel page)
    {
        // One card per production; the button navigates only when `OpenProduction` reports
        // success.
        foreach (var production in store.Workspace.Productions)
        {
            StackPanel row = H(
                V(Label(production.Name, 25, true), Label(production.Organization, 14, false, Muted)),
                Badge(production.CanEdit ? "Casting team" : "View casting"),
                Button("Open production", async () =>
                {
                    if (await store.OpenProduction(production.Id)) Navigate("Sessions");
                }, primary: true));
            page.Children.Add(Card(row));
        }
        // An empty production list shows the no-access message instead of cards.
        if (store.Workspace.Productions.Count == 0)
            page.Children.Add(Empty("No casting access", "This account has no confirmed casting productions. Your administrator can grant casting access."));
    }
    void Sessions(StackPanel page)
    {
        // `store.Date` must be exact "yyyy-MM-dd" text; anything else, including empty text, shows
        // today's date in the picker.
        bool parsed = DateOnly.TryParseExact(store.Date, "yyyy-MM-dd", out var parsedDate);
        CalendarDatePicker date = new()
        {
            Date = parsed ? new DateTimeOffset(parsedDate.ToDateTime(TimeOnly.MinValue)) : DateTimeOffset.Now,
            PlaceholderText = "Session date",
            IsEnabled = !store.Busy
        };
        // Picking a date loads that session; clearing the picker (null date) does nothing.
        date.DateChanged += (_, e) =>
        {
            if (e.NewDate is { } selected) store.LoadSession(DateOnly.FromDateTime(selected.Date));
        };
        // A saved session opens through `PrepareSession(refresh: false)` and navigates on success,
        // while an unsaved one is prepared and the page stays put.
        bool prepared = store.Day?.PreparedAt is not null;
        StackPanel current = V(
            H(date, Button("Refresh schedule", store.LoadDates, enabled: !store.Rehearsal && !store.Busy)),
            Label(CalendarLabel(store.Date), 24, true),
            Label(prepared ? $"{store.People.Count} talent · roster and sides available offline" : "Save this session while connected to use it offsite.", 14, false, Muted),
            Button(prepared ? "Open saved session" : "Prepare for offline", async () =>
            {
                if (prepared)
                {
                    if (await store.PrepareSession(refresh: false)) Navigate("Session room");
                }
                else
                {
                    await store.PrepareSession();
                }
            }, primary: true, enabled: !store.Busy && store.ProductionId.Length > 0 && (!store.Rehearsal || prepared)));
        // While busy, a progress bar and the current `store.Notice` text are shown under the card.
        if (store.Busy)
        {
            current.Children.Add(new ProgressBar { IsIndeterminate = true });
            current.Children.Add(Label(store.Notice, 12, false, Muted));
        }
        page.Children.Add(Card(current));

        // Other sessions of the same production, excluding the one shown above, sorted by their
        // date text.
        var days = store.Workspace.Days.Where(d => d.ProductionId == store.ProductionId && d.Date != store.Date).OrderBy(d => d.Date).ToArray();
        if (days.Length != 0) page.Children.Add(Label("Session schedule", 20, true));
        foreach (var day in days)
        {
            StackPanel row = V(
                Label(CalendarLabel(day.Date), 20, true),
                Label($"{(day.PreparedAt is not null ? day.People.Count : day.ExpectedCount)} talent", 13, false, Muted));
            StackPanel action = V(
                Badge(day.PreparedAt is null ? "Online preparation needed" : "Available offline"),
                Button(day.PreparedAt is null ? "Prepare" : "Open session", async () =>
                {
                    // A saved day is loaded locally and opened; an unsaved day is prepared for its
                    // date without navigating.
                    if (day.PreparedAt is not null)
                    {
                        store.LoadSession(DateOnly.Parse(day.Date));
                        Navigate("Session room");
                    }
                    else
                    {
                        await store.PrepareSession(DateOnly.Parse(day.Date));
                    }
                }, enabled: !store.Busy && (!store.Rehearsal || day.PreparedAt is not null)));
            page.Children.Add(Card(Columns((row, 2), (action, 1))));
        }
        if (days.Length == 0)
            page.Children.Add(Empty("No sessions loaded", "Refresh the schedule while connected, or choose a session date above."));
    }
    void Roster(StackPanel page)
    {
        // Scanning needs edit rights and a saved session; reminders are enabled only when
        // `CheckInReminder.Candidates` returns at least one person.
        page.Children.Add(H(
            Button("Scan QR code", ScanCheckIn, primary: true, enabled: store.CanEdit && store.Day?.PreparedAt is not null),
            Button("Remind unchecked talent", CheckInReminders,
                enabled: store.CanEdit && Core.CheckInReminder.Candidates(store.People).Length > 0)));
        page.Children.Add(Label(store.Rehearsal ? "Local rehearsal · changes stay here" : store.RoomConnection, 12, false, Muted));
        TextBox search = new() { PlaceholderText = "Search talent or role", Width = 320 };
        ComboBox status = new()
        {
            ItemsSource = new[] { "All talent", "Scheduled", "Checked in", "In room", "Done", "No-show" },
            SelectedIndex = 0,
            MinWidth = 180
        };
        StackPanel rows = V();
        // Rebuilds the rows from `store.People` on every search or filter change; both filters
        // apply together and "All talent" skips the status filter.
        void draw()
        {
            rows.Children.Clear();
            IEnumerable<Core.Person> people = store.People;
            string text = search.Text.Trim();
            // Trimmed, case-insensitive match on name or role, so "ann" finds "Anna".
            if (text.Length > 0) people = people.Where(p => p.Name.Contains(text, StringComparison.OrdinalIgnoreCase) || p.Role.Contains(text, StringComparison.OrdinalIgnoreCase));
            if (status.SelectedItem is string value && value != "All talent") people = people.Where(p => p.Arrival == value);
            foreach (var person in people) rows.Children.Add(PersonRow(person));
        }
        search.TextChanged += (_, _) => draw();
        status.SelectionChanged += (_, _) => draw();
        page.Children.Add(H(search, status));
        // Drawn once before the card is added; later redraws refill the same `rows` panel inside
        // the card.
        draw();
        page.Children.Add(Card(rows));
        // The note appears below the roster whenever edit rights are missing.
        if (!store.CanEdit) page.Children.Add(Label("View access only. Edit Casting permission is required for room actions.", 13, false, Muted));
    }
    /// <summary>
    /// One roster row: who, when, the arrival, and the next room action, which needs edit rights
    /// and a talent still on the roster.
    /// </summary>
    Microsoft.UI.Xaml.UIElement PersonRow(Core.Person person)
    {
        // People no longer on the roster keep only the Open button active.
        bool canAct = store.CanEdit && person.IsOnRoster;
        StackPanel actions = H(Button("Open", () => { store.PersonId = person.Id; Navigate("Talent"); }),
            Button("Check-in code", () => ShowPersonCodeAsync(person), enabled: canAct && store.Workspace?.PublicDisplay is null));
        // The next-step button goes first in the row and passes `next` to `store.Act`.
        if (person.Next is { } next) actions.Children.Insert(0, Button(person.ActionLabel, () => store.Act(next, person), primary: true, enabled: canAct));
        return Columns(
            (H(Avatar(person), V(Label(person.Name, 16, true), Label(person.Role, 12, false, Muted))), 2.2),
            (Label(Clock(person.ScheduledTime), 14), .8),
            (person.IsOnRoster ? Badge(person.Arrival) : Badge("Not on the current roster", Muted), 1.1),
            (actions, 2.4));
    }
    void Talent(StackPanel page)
    {
        var person = store.Person;
        // Without a selected talent the page shows a prompt and a roster link, then stops.
        if (person is null)
        {
            page.Children.Add(Empty("Choose a talent", "Open a talent from the session roster to review details, take notes, and record."));
            page.Children.Add(Button("Open session roster", () => Navigate("Session room")));
            return;
        }
        StackPanel profile = V(
            Avatar(person, 94),
            Label(person.Name, 26, true),
            Label(person.Role, 19, false, Muted),
            Badge(person.Arrival),
            Label(Clock(person.ScheduledTime) + " · " + person.Location, 14),
            Label(person.Bio.Length > 0 ? person.Bio : "No biography was included with this audition.", 14, false, Muted),
            Button("Record a take", () => Navigate("Record"), primary: true, enabled: store.CanEdit),
            Button("Read saved sides", () => Navigate("Script reader")));
        // Extra room actions depend on the exact `Arrival` text and all need edit rights.
        if (person.Next is { } action) profile.Children.Add(Button(person.ActionLabel, () => store.Act(action, person), enabled: store.CanEdit));
        if (person.Arrival == "Scheduled") profile.Children.Add(Button("Mark no-show", () => store.Act("noShow", person), enabled: store.CanEdit));
        if (person.Arrival == "Checked in") profile.Children.Add(Button("Sign out of session", () => store.Act("signOut", person), enabled: store.CanEdit));
        // The draft is keyed by owner, production and talent; each control change below writes
        // straight into it.
        var draft = store.Editors.Evaluation(store.Workspace.OwnerId, store.ProductionId, person.Id);
        // A stored rating of 0 shows as -1, the control's unset value.
        RatingControl rating = new() { MaxRating = 5, Caption = "Overall performance", Value = draft.Rating > 0 ? draft.Rating : -1 };
        // An unset control writes -1 back to the draft.
        rating.ValueChanged += (_, _) => draft.Rating = (int)rating.Value;
        TextBox notes = new() { Header = "Performance notes", AcceptsReturn = true, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, MinHeight = 170, MaxLength = 5000, Text = draft.Notes };
        notes.TextChanged += (_, _) => draft.Notes = notes.Text;
        ComboBox recommendation = new() { Header = "Local shortlist", ItemsSource = new[] { "Consider", "Callback", "Hold", "Pass" }, SelectedItem = draft.Recommendation, MinWidth = 200 };
        recommendation.SelectionChanged += (_, _) => draft.Recommendation = recommendation.SelectedItem as string;
        CheckBox[] tags = new[] { "Great delivery", "Strong presence", "Natural timing" }.Select(t =>
            new CheckBox { Content = t, IsChecked = draft.Strengths.Contains(t) }).ToArray();
        // Each click rebuilds `Strengths` from every checked box, in the fixed tag order.
        foreach (var tag in tags) tag.Click += (_, _) => draft.Strengths = [.. tags.Where(t => t.IsChecked == true).Select(t => (string)t.Content)];
        StackPanel review = V(
            H(Label("Your evaluation", 22, true), Badge("Private to the casting team")),
            rating,
            notes,
            recommendation,
            H(tags),
            Button("Save evaluation on this device", () => store.SaveEvaluation(person, (int)rating.Value, notes.Text,
                recommendation.SelectedItem as string, [.. tags.Where(t => t.IsChecked == true).Select(t => (string)t.Content)]), primary: true, enabled: store.CanEdit),
            Label("Shortlist choices remain local. Ratings and notes queue for LANNETEC.", 12, false, Muted));
        StackPanel saved = V(Label("Saved evaluations", 20, true));
        // Reversed so the last stored evaluation appears first; a rating of 3 shows as three
        // stars.
        foreach (var item in store.Workspace.Evaluations.Where(e => e.ProductionId == store.ProductionId && e.AuditionId == person.Id).Reverse())
            saved.Children.Add(V(Label(new string('★', item.Rating) + " · " + item.Recommendation, 14, true, Accent),
                Label(item.Notes.Length == 0 ? "No written notes" : item.Notes, 14),
                Label(item.ServerId is null ? "Saved locally" : "Accepted by LANNETEC", 11, false, Muted)));
        page.Children.Add(Columns((Card(profile), 1), (V(Card(review), Card(saved)), 2.2)));
    }
    Microsoft.UI.Xaml.UIElement Player(Core.Take take, Action<ReviewPlayback>? loaded = null)
    {
        // Captures the render count at build time so a load that finishes after a redraw can be
        // discarded.
        var epoch = renderEpoch;
        ReviewPlayback? playback = null;
        MediaPlayerElement video = new() { Height = 320, AreTransportControlsEnabled = true, AutoPlay = false };
        bool started = false;
        var panel = V(
            video,
            ReviewControls(() => playback),
            H(V(Label(take.TalentName, 20, true), Label($"{take.Role} · Take {take.Number} · {Duration(take.Duration)}", 12, false, Muted)),
                Button(take.Favorite ? "★ Favorite" : "☆ Favorite", () => store.Favorite(take.Id)),
                Button("Save a copy…", () => ExportTake(take))));
        video.Loaded += async (_, _) =>
        {
            try
            {
                // `started` stops a second open if the element loads again.
                if (started) return;
                started = true;
                // The player reads a decrypted copy; registering it in players deletes that copy.
                var path = await store.Playback(take);
                var opened = new ReviewPlayback(await Windows.Storage.StorageFile.GetFileFromPathAsync(path));
                // The opened playback is registered together with its element and path before any
                // of the checks below.
                players.Add((opened, video, path));
                // If a playback is already attached, the newly opened one is disposed instead.
                if (playback is not null)
                {
                    opened.Dispose();
                    return;
                }
                playback = opened;
                video.SetMediaPlayer(playback.Player);
                // If `renderEpoch` changed during the awaits, the playback is disposed and
                // detached from the element.
                if (epoch != renderEpoch)
                {
                    playback.Dispose();
                    playback = null;
                    video.SetMediaPlayer(null);
                    return;
                }
                // Starts muted; callers such as the comparison view receive the playback through
                // `loaded`.
                playback.Player.IsMuted = true;
                loaded?.Invoke(playback);
            }
            catch (Exception ex)
            {
                // Any failure while opening is reported through `store.Notice` with the exception
                // message, and no playback is attached.
                store.Notice = "Playback could not open: " + ex.Message;
            }
        };
        return panel;
    }
}
