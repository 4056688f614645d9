/*
 * Builds the review pages of the main window: the take list, the full-window recording screen, the
 * side-by-side comparison, the shortlist, the wrap-up checklist, reports, sync activity and the
 * profile editor. Most page methods fill a StackPanel they are given; the recording screen returns
 * its own element instead. Each page reads the shared store and wires buttons that change the
 * store or call Navigate or Render. The recording screen keeps its refresh routine in
 * updateRecording so outside code can update it in place. The comparison page keeps its chosen
 * pair in compareLeft and compareRight between renders, and DisposePlayers empties the shared
 * players list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using EvraNex.Core;

namespace EvraNex;

public sealed partial class MainWindow
{
    /// <summary>
    /// Shows the selected take's player first, then one card per take with the newest first; with
    /// no takes it shows only a prompt that leads to the recording workspace.
    /// </summary>
    void Recordings(StackPanel page)
    {
        if (store.Takes.Count == 0)
        {
            page.Children.Add(Empty("The first take is yours", "Record a performance in the room. It will be saved here for offline playback and comparison."));
            page.Children.Add(Button("Open recording workspace", () => Navigate("Record"), true));
            return;
        }

        // If store.TakeId matches no take, the player card is left out and only the list is shown.
        var current = store.Takes.FirstOrDefault(t => t.Id == store.TakeId);
        if (current is not null)
            page.Children.Add(Card(Player(current)));

        // AsEnumerable makes this the LINQ Reverse, which yields a reversed sequence without
        // reordering the store's own collection.
        foreach (var take in store.Takes.AsEnumerable().Reverse())
        {
            // The tick reflects store.Comparison at render time; ticking and unticking change that
            // set directly without re-rendering.
            var compare = new CheckBox { Content = "Compare this take", IsChecked = store.Comparison.Contains(take.Id) };
            compare.Click += delegate
            {
                if (compare.IsChecked == true)
                {
                    // The set holds at most two takes. With takes A and B ticked, ticking C
                    // unticks C again, reports through store.Fail and leaves the set as {A, B}.
                    // Unticking only removes the id and leaves compareLeft and compareRight
                    // unchanged.
                    if (store.Comparison.Count >= 2)
                    {
                        compare.IsChecked = false;
                        store.Fail(new InvalidOperationException("Choose up to two takes for comparison."));
                    }
                    else
                    {
                        // A second tick makes the two ticked takes the compared pair, the first on the left.
                        if (store.Comparison.Count == 1) (compareLeft, compareRight) = (store.Comparison.First(), take.Id);
                        store.Comparison.Add(take.Id);
                    }
                }
                else
                    store.Comparison.Remove(take.Id);
            };

            // The badge is chosen in order: a download reference wins, then a missing server id
            // means local only, and anything else counts as accepted.
            var details = V(Label(take.TalentName, 20, true),
                Label($"{take.Role} · Take {take.Number} · {Duration(take.Duration)}", 12, false, Muted),
                Badge(take.DownloadReference is not null ? "Downloaded · available offline" : take.ServerId is null ? "Saved on this PC" : "Accepted by LANNETEC"));

            // Playing only sets store.TakeId and re-renders, so this take's player card takes the
            // top of the page.
            var actions = V(
                H(Button("▶ Play take", () => { store.TakeId = take.Id; Render(); }, true), Button("Save a copy…", () => ExportTake(take), false)),
                H(Button(take.Favorite ? "★ Favorite" : "☆ Favorite", () => store.Favorite(take.Id), false), compare));

            page.Children.Add(Card(Columns((Thumbnail(take), .8), (details, 1.5), (actions, 2))));
        }

        page.Children.Add(Button("Open side-by-side comparison", () => Navigate("Compare"), false));
    }

    /// <summary>
    /// The image has a fixed 160 by 90 size and is cropped to fill it; ShowThumbnail supplies the
    /// picture.
    /// </summary>
    Image Thumbnail(Take take)
    {
        var image = new Image { Width = 160, Height = 90, Stretch = Stretch.UniformToFill };
        ShowThumbnail(image, take);
        return image;
    }

    /// <summary>
    /// Releases every registered player and deletes its decrypted copy.
    /// </summary>
    void DisposePlayers()
    {
        // Each element is detached from its player before that player is disposed.
        foreach (var (playback, element, source) in players)
        {
            element.SetMediaPlayer(null);
            playback.Dispose();
            // Only IOException is ignored, so a file that cannot be deleted does not stop the loop
            // from releasing the remaining players.
            try { System.IO.File.Delete(source); } catch (System.IO.IOException) { }
        }
        // The list is cleared only after the loop, so a later call does not dispose the same
        // players again.
        players.Clear();
    }

    /// <summary>
    /// The full-window recording screen. updateRecording refreshes it in place while the same
    /// owner, production and talent stay open, so the camera and a running take are never rebuilt.
    /// </summary>
    UIElement RecordingWorkspace()
    {
        // With no talent chosen, the screen is just a prompt that links to the session roster.
        var person = store.Person;
        if (person is null)
        {
            var empty = V(Empty("Choose a talent to record", "Open a talent from the session roster, then record their take here."),
                Button("Open session roster", () => Navigate("Session room"), true));
            empty.Margin = new(30);
            return empty;
        }
        var preview = new MediaPlayerElement { AreTransportControlsEnabled = false, Stretch = Stretch.Uniform, Height = 420 };
        var elapsed = Label("Ready", 28, true);
        var notice = Label(store.Notice, 13, false, Muted);
        var back = Button("Back to talent", () => Navigate("Talent"));
        // After the camera starts, the handler calls updateRecording so the Record button is
        // replaced by Stop without rebuilding the screen.
        var record = Button("● Record take", async () => { await camera.Start(person); updateRecording?.Invoke(); }, true, store.CanEdit);
        var stop = Button("■ Stop and save", () => camera.Stop(), true);
        var slates = new ToggleSwitch { Header = "Opening and closing slates", IsOn = store.IncludeRecordingSlates };
        slates.Toggled += (_, _) => store.IncludeRecordingSlates = slates.IsOn;
        var upload = Button("Add a take from a file…", () => UploadTakes(person), false, store.CanEdit);
        var takes = V();
        string shown = "";
        // While the camera runs, this is the time since StartedAt; for example, 75 seconds in it
        // shows Duration(75). Once the camera has stopped but store.Recording is still set, it
        // shows "Saving…", and otherwise "Ready".
        string Elapsed() => camera.StartedAt is { } started ? Duration((DateTimeOffset.UtcNow - started).TotalSeconds) : store.Recording ? "Saving…" : "Ready";
        void Update()
        {
            bool running = camera.StartedAt is not null;
            record.Visibility = running ? Visibility.Collapsed : Visibility.Visible;
            stop.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
            // While a take is being saved, recording, uploading, leaving and changing slates are
            // all disabled.
            record.IsEnabled = upload.IsEnabled = store.CanEdit && !store.Recording;
            back.IsEnabled = slates.IsEnabled = !store.Recording;
            elapsed.Text = Elapsed();
            notice.Text = store.Notice;
            // The list and its thumbnails are rebuilt only when the talent's takes change.
            var mine = store.Takes.Where(t => t.AuditionId == person.Id).Reverse().ToArray();
            // The ids are joined into a key such as "7,5". The list is rebuilt only when the key
            // changes or the list is still empty.
            string ids = string.Join(",", mine.Select(t => t.Id));
            if (ids == shown && takes.Children.Count > 0) return;
            shown = ids;
            takes.Children.Clear();
            foreach (var take in mine)
                takes.Children.Add(H(Thumbnail(take), V(Label($"Take {take.Number}", 15, true), Label(Duration(take.Duration), 12, false, Muted))));
            // With no takes the key is "", the same as the initial value of shown. The empty list
            // lets the first call through, and this placeholder then stops later calls from
            // rebuilding it.
            if (takes.Children.Count == 0) takes.Children.Add(Label("No takes yet for this talent.", 13, false, Muted));
        }
        // Update is published here so the record handler and outside code can refresh this screen
        // without rebuilding it.
        updateRecording = Update;
        // The clock ticks while the screen is shown; the camera opens with the view and is
        // released with it, though NativeCamera keeps a running take.
        var clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Each tick only refreshes the clock text; buttons and the list change only through
        // Update.
        clock.Tick += (_, _) => elapsed.Text = Elapsed();
        preview.Loaded += async (_, _) =>
        {
            clock.Start();
            // A failure to open the camera is passed to store.Fail instead of escaping the async
            // event handler.
            try { await camera.Enable(preview); } catch (Exception exception) { store.Fail(exception); }
        };
        // Leaving the view stops the clock and releases the camera.
        preview.Unloaded += (_, _) => { clock.Stop(); camera.Dispose(); };
        Update();
        var page = V(H(back, Avatar(person, 48), V(Label(person.Name, 24, true), Label(person.Role, 14, false, Muted))),
            Columns((V(Card(preview), Card(V(elapsed, H(record, stop), notice, slates, upload))), 2), (Card(V(Label("Takes", 19, true), takes)), 1)));
        page.Margin = new(30);
        return new ScrollViewer { Content = page };
    }

    /// <summary>
    /// Shows two takes side by side with shared audio and speed controls, or a prompt when fewer
    /// than two takes exist.
    /// </summary>
    void Compare(StackPanel page)
    {
        if (store.Takes.Count < 2)
        {
            page.Children.Add(Empty("Save two takes to compare", "Record or import two performances in this production. Both players work with your saved copies offline."));
            page.Children.Add(Button("Open recordings", () => Navigate("Recordings"), true));
            return;
        }

        // The stored pair is resolved against the current takes. If exactly two match, they are
        // put in left-then-right order: with takes [A, B, C], left C and right A, the result is
        // [C, A]. If the pair no longer matches two takes, the last two takes are used and their
        // ids are stored back for the next render.
        var selected = store.Takes.Where(t => t.Id == compareLeft || t.Id == compareRight).ToArray();
        if (selected.Length != 2) selected = store.Takes.TakeLast(2).ToArray();
        if (selected.Any(t => t.Id == compareLeft) && selected.Any(t => t.Id == compareRight))
            selected = new[] { selected.First(t => t.Id == compareLeft), selected.First(t => t.Id == compareRight) };
        compareLeft = selected[0].Id;
        compareRight = selected[1].Id;

        // Each side stays null until its Player callback hands back its ReviewPlayback.
        ReviewPlayback? left = null, right = null;
        string audio = "Left";
        double speed = 1;
        // The audio side and speed are held only in locals of this render, so they start again at
        // "Left" and 1 each time the page is rebuilt.
        // Takes open muted: the chosen side is heard at the chosen speed, also a side that opens later.
        void SetAudio(string choice) { audio = choice; if (left is not null) left.Player.IsMuted = audio != "Left"; if (right is not null) right.Player.IsMuted = audio != "Right"; }
        // The speed is applied to whichever sides exist so far; a side that opens later picks it
        // up in its callback.
        void SetSpeed(double value) { speed = value; left?.SetSpeed(value); right?.SetSpeed(value); }
        // The lambdas read left and right when they are called, so the controls reach players that
        // are assigned after this line.
        page.Children.Add(Card(ComparisonControls(() => left!, () => right!, SetAudio, SetSpeed)));
        page.Children.Add(TakeComparison(selected[0], selected[1], store.Takes));
        page.Children.Add(Columns(
            (Card(Player(selected[0], media => { left = media; SetAudio(audio); media.SetSpeed(speed); })), 1),
            (Card(Player(selected[1], media => { right = media; SetAudio(audio); media.SetSpeed(speed); })), 1)));
        page.Children.Add(Label("Choose either take above. Each player has its own playback and sound controls.", 12, false, Muted));
    }

    /// <summary>
    /// A person is shortlisted when their latest evaluation for the current production has four or
    /// more stars, or a Callback or Hold recommendation. Only the last matching evaluation counts,
    /// so a later two-star "No" removes an earlier five-star choice.
    /// </summary>
    void Selects(StackPanel page)
    {
        var shortlist = V(Label("Your shortlist", 23, true));
        int shortlisted = 0;
        foreach (var person in store.People)
        {
            var latest = store.Workspace.Evaluations.LastOrDefault(e => e.ProductionId == store.ProductionId && e.AuditionId == person.Id);
            if (latest is not null && (latest.Rating >= 4 || latest.Recommendation is "Callback" or "Hold"))
            {
                shortlist.Children.Add(PersonRow(person));
                shortlisted++;
            }
        }
        if (shortlisted == 0)
            shortlist.Children.Add(Empty("Standout performances live here", "Save an evaluation with four or five stars, Callback, or Hold. These choices remain local to this device."));
        page.Children.Add(Card(shortlist));

        // Favorite takes follow as separate cards; reviewing one selects the take and opens the
        // recordings page.
        foreach (var take in store.Takes.Where(t => t.Favorite))
            page.Children.Add(Card(H(Label($"★  {take.TalentName} · Take {take.Number}", 18, true, Accent), Button("Review favorite", () => { store.TakeId = take.Id; Navigate("Recordings"); }, false))));
    }

    /// <summary>
    /// Sums up the saved roster, the takes and the pending work, then lists the checks to finish
    /// before leaving the room.
    /// </summary>
    void Wrap(StackPanel page)
    {
        page.Children.Add(Columns(
            (Metric("Auditions finished", $"{store.People.Count(p => p.Arrival == "Done")}/{store.People.Count}", "from the saved roster"), 1),
            (Metric("Takes on device", store.Takes.Count.ToString(), "local originals retained"), 1),
            (Metric("Awaiting LANNETEC", store.PendingCount.ToString(), "saved work still to reconcile"), 1)));

        page.Children.Add(Card(V(
            Label("Before you leave the room", 23, true),
            H(V(Label("Account for every arrival", 17, true), Label($"{store.People.Count(p => p.Arrival is "Checked in" or "In room")} people still checked in or in the room", 13, false, Muted)), Button("Review roster", () => Navigate("Session room"), false)),
            H(V(Label("Review the day’s takes", 17, true), Label("Play each take and confirm sound before leaving.", 13, false, Muted)), Button("Review recordings", () => Navigate("Recordings"), false)),
            H(V(Label("Reconcile saved work", 17, true), Label(store.Rehearsal ? "Rehearsal work stays on this device." : "Connect to confirm which items LANNETEC accepted.", 13, false, Muted)), Button("Review sync", () => Navigate("Sync & storage"), false)),
            Button("Export session report…", ExportReport, false))));
    }

    /// <summary>
    /// Counts arrivals for the five listed statuses, and talent grouped by role in order of first
    /// appearance.
    /// </summary>
    void Reports(StackPanel page)
    {
        var arrivals = V(Label("Arrival breakdown", 23, true));
        foreach (var status in new[] { "Scheduled", "Checked in", "In room", "Done", "No-show" })
        {
            int count = store.People.Count(p => p.Arrival == status);
            arrivals.Children.Add(H(Label(status, 15, true), Label(count.ToString(), 15, true, Accent)));
            // The bar maximum is at least 1, so an empty roster gives an empty bar rather than a
            // zero range. Statuses outside the five listed are not shown.
            arrivals.Children.Add(new ProgressBar { Value = count, Maximum = Math.Max(1, store.People.Count), Foreground = Green });
        }
        arrivals.Children.Add(Button("Export CSV report…", ExportReport, false));
        var roles = V(Label("By role", 23, true));
        foreach (var group in store.People.GroupBy(p => p.Role))
            roles.Children.Add(H(Label(group.Key, 17, true), Label($"{group.Count()} talent", 14, false, Muted)));
        roles.Children.Add(Label("This report reflects this device’s saved session. It may include attendance changes that LANNETEC has not accepted yet.", 13, false, Muted));
        page.Children.Add(Columns((Card(arrivals), 1), (Card(roles), 1)));
    }

    /// <summary>
    /// Shows the sync controls and each visible operation with its state; without a workspace the
    /// page stays empty.
    /// </summary>
    void Sync(StackPanel page)
    {
        if (store.Workspace is not { } workspace) return;
        var pause = new ToggleSwitch { Header = "Pause sync", IsOn = store.PauseSync };
        pause.Toggled += delegate { store.PauseSync = pause.IsOn; };
        // The sync button is disabled while syncing, while busy and in rehearsal mode.
        page.Children.Add(Card(H(
            V(Label("Your work is saved here", 25, true), Label("Session data and completed takes are encrypted on this PC.", 14, false, Muted)),
            pause,
            Button(store.Syncing ? "Reconciling…" : "Sync with LANNETEC", store.Sync, true, !store.Syncing && !store.Busy && !store.Rehearsal))));
        if (store.Workspace?.ProfileDraft is not null)
            page.Children.Add(Card(H(Label("A profile draft is saved locally", 17, true), Button("Review draft", () => Navigate("My profile"), false))));

        var activity = V(Label("Activity on this device", 23, true));
        // Operations are listed newest first.
        foreach (var op in store.VisibleOperations.AsEnumerable().Reverse())
        {
            // The talent is found among the days of the operation's production; when none matches,
            // the row reads "Talent".
            var person = workspace.Days.Where(d => d.ProductionId == op.ProductionId).SelectMany(d => d.People).FirstOrDefault(p => p.Id == op.AuditionId);
            // Kinds missing from the table are shown by their raw kind string.
            string label = new Dictionary<string, string> { ["checkIn"] = "Check-in", ["start"] = "Start audition", ["done"] = "Finish audition", ["signOut"] = "Sign out", ["noShow"] = "No-show", ["feedback"] = "Evaluation", ["take"] = "Recording" }.GetValueOrDefault(op.Kind, op.Kind);
            // Any state other than "accepted" or "attention" is shown as still on this device.
            var row = H(V(Label((person?.Name ?? "Talent") + " · " + label, 17, true), Label(op.Message, 12, false, Muted)), Badge(op.State == "accepted" ? "Accepted by LANNETEC" : op.State == "attention" ? "Needs attention" : "On this device"));
            if (op.State == "attention")
                row.Children.Add(Button("Verify again", () => store.Retry(op.Id), false, !store.Syncing));
            // Resolve is offered only for "feedback" or "take" operations that need attention and
            // whose WriteStarted is true; a null WriteStarted counts as not started.
            if (op.State == "attention" && op.WriteStarted == true && op.Kind is "feedback" or "take")
                row.Children.Add(Button("Resolve…", () => Resolve(op), false, !store.Syncing));
            activity.Children.Add(Card(row));
        }
        // The placeholder depends on all of the workspace's operations, not only the visible ones.
        if (workspace.Operations.Count == 0)
            activity.Children.Add(Empty("Nothing waiting to sync", "Check-ins, evaluations, and takes appear here as soon as they are saved."));
        page.Children.Add(activity);
        page.Children.Add(Label("LANNETEC can refuse old attendance events or changed permissions. Refused items stay here for review. Keep Casting open until syncing finishes.", 12, false, Muted));
    }

    /// <summary>
    /// Edits a profile draft that is saved only through the Save profile button.
    /// </summary>
    void Profile(StackPanel page)
    {
        // Every keystroke writes through the update callback into the draft, so the draft always
        // holds the current field text.
        TextBox Field(string title, string? value, Action<string> update)
        {
            var box = new TextBox { Header = title, Text = value, MinWidth = 210 };
            box.TextChanged += delegate { update(box.Text); };
            return box;
        }

        // Editing starts from the locally saved draft when one exists, and otherwise from the
        // accepted profile.
        var draft = store.Editors.Profile(store.Workspace!.OwnerId, store.Workspace.ProfileDraft ?? store.Workspace.Profile);

        // The portrait uses the accepted profile's photo, while its initials and name come from
        // the draft and follow unsaved edits.
        page.Children.Add(Columns(
            (Card(V(
                Portrait(store.Workspace.Profile.PhotoData, new string(new[] { draft.FirstName.FirstOrDefault(), draft.LastName.FirstOrDefault() }), draft.Name, 94),
                Label(draft.Name, 27, true),
                Label(draft.Email, 14, false, Muted),
                Badge(store.Rehearsal ? "Local rehearsal" : "LANNETEC"),
                Label("Your profile", 16, true),
                Label("Changes to your name may require review. LANNETEC’s response is shown before the saved profile is updated.", 13, false, Muted),
                Button("Sign out of this device", store.SignOut, false, !store.Busy && !store.Syncing))), 1),
            (Card(V(Label("Personal details", 23, true),
                Columns((Field("First name", draft.FirstName, v => draft.FirstName = v), 1), (Field("Last name", draft.LastName, v => draft.LastName = v), 1)),
                Columns((Field("Phone", draft.Phone, v => draft.Phone = v), 1), (Field("Alternate phone", draft.AlternatePhone, v => draft.AlternatePhone = v), 1)),
                Columns((Field("Position", draft.Position, v => draft.Position = v), 1), (Field("Department", draft.Department, v => draft.Department = v), 1)),
                Label("Emergency contact", 23, true),
                Columns((Field("Full name", draft.EmergencyContactName, v => draft.EmergencyContactName = v), 1), (Field("Relationship", draft.EmergencyContactRelation, v => draft.EmergencyContactRelation = v), 1)),
                Columns((Field("Phone", draft.EmergencyContactPhone, v => draft.EmergencyContactPhone = v), 1), (Field("Email", draft.EmergencyContactEmail, v => draft.EmergencyContactEmail = v), 1)),
                Label(store.Workspace.ProfileDraft is null ? "Only changed fields are sent." : "Draft saved locally · not yet accepted by LANNETEC", 12, false, Muted),
                Button("Save profile", () => store.SaveProfile(draft), true, !store.Busy))), 2.2)));
    }
}
