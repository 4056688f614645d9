/*
 * Holds one device session of a casting workspace: the unlocked Workspace and its Vault, the
 * current selection of production, day, person and take, and flags that keep long operations from
 * overlapping. Every local edit goes through Transaction, which changes a clone, saves it and only
 * then replaces Workspace. The password, second-factor, browser and passkey sign-ins all end in
 * CompleteSignIn, which admits the account, opens that owner's vault, loads dates and recovers
 * interrupted captures. Network methods record Api.Epoch before awaiting and discard or abort
 * their results when it has changed. Sync delivers queued operations in order, and LiveRoomTick
 * pushes pending attendance and pulls the room's attendance. A capture writes a receipt first and
 * ends by encrypting the media and queuing it for upload.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using EvraNex.Core;

namespace EvraNex;

/// <summary>Owns one signed-in casting workspace and every local edit.</summary>
sealed class CastingStore
{
    public Workspace Workspace { get; private set; }
    public Vault Vault { get; private set; }
    /// <summary>
    /// The three nulls are passed as they stand; this class's static ValidateFile and
    /// SaveThumbnail, plus NativeMedia.Portrait, are handed over as callbacks.
    /// </summary>
    public CastingApi Api { get; } = new(null, null, null, ValidateFile, SaveThumbnail, NativeMedia.Portrait);
    public string ProductionId { get; set; } = "";
    /// <summary>
    /// A day key in yyyy-MM-dd form, the same form LoadSession writes, and the value Day compares
    /// with SessionDay.Date.
    /// </summary>
    public string Date { get; set; } = Workspace.DateKey;
    public string Screen { get; set; } = "Today";
    public string PersonId { get; set; }
    public string TakeId { get; set; }
    /// <summary>
    /// Cleared together with PersonId and TakeId whenever the production, day or account changes.
    /// </summary>
    public HashSet<string> Comparison { get; } = [];
    public bool IncludeRecordingSlates { get; set; } = true;
    /// <summary>
    /// Busy covers restore, rehearsal, sign-in, prepare and profile saves, and Syncing covers Sync.
    /// Most entry points return early while either of these, or Recording, is set.
    /// </summary>
    public bool Busy { get; private set; }
    public bool Syncing { get; private set; }
    public bool Recording { get; set; }
    public bool PauseSync { get; set; }
    /// <summary>
    /// Set while RecoverCaptures runs, so each FinishCapture it calls leaves Recording on until the
    /// whole batch is done.
    /// </summary>
    bool recovering;
    /// <summary>
    /// Set by CancelPasskey, so whatever exception follows the API reset is reported as a
    /// cancellation and not as a failure.
    /// </summary>
    bool passkeyCancelled;
    /// <summary>
    /// Stops a second LiveRoomTick from starting while one is still awaiting the network.
    /// </summary>
    bool refreshingAttendance;
    public Core.EditorDrafts Editors { get; } = new();
    public string Notice { get; set; } = "";
    public string RoomConnection { get; private set; } = "Saved session";
    /// <summary>
    /// A pending second-factor challenge. While it is non-null, the next SignIn posts the code to
    /// the verify endpoint instead of logging in again.
    /// </summary>
    public JsonObject Challenge { get; private set; }
    public string BrowserMethod { get; private set; }
    public bool PasskeyWaiting { get; private set; }
    public string SignInStatus { get; private set; }
    public event Action Changed;
    public event Action<string> Failed;

    public Production Production => Workspace?.Productions.FirstOrDefault(p => p.Id == ProductionId);
    /// <summary>
    /// Yields null when the selected production is no longer in the workspace's list, even if a
    /// saved day for it still exists.
    /// </summary>
    public SessionDay Day => Production == null ? null : Workspace?.Days.FirstOrDefault(d => d.ProductionId == ProductionId && d.Date == Date);
    /// <summary>
    /// Hides queued operations whose production is no longer in the account's list; they stay in
    /// the workspace.
    /// </summary>
    public List<Operation> VisibleOperations => Workspace?.Operations.Where(op => Workspace.Productions.Any(p => p.Id == op.ProductionId)).ToList() ?? [];
    public List<Person> People => Production == null ? [] : Day?.People ?? [];
    public Person Person => People.FirstOrDefault(p => p.Id == PersonId);
    public List<Take> Takes => Production == null ? [] : Workspace?.Takes.Where(t => t.ProductionId == ProductionId).ToList() ?? [];
    public bool Rehearsal => Workspace?.Rehearsal == true;
    public bool CanEdit => Production?.CanEdit == true && !Busy;
    /// <summary>
    /// Counts every state except accepted, so items in sending or attention still count as
    /// remaining after a sync.
    /// </summary>
    public int PendingCount => Workspace?.Operations.Count(o => o.State != "accepted") ?? 0;

    public void Notify() => Changed?.Invoke();
    public void Fail(Exception e)
    {
        // A 401 or 403 means the account lost access, so local access is revoked before the
        // message is raised.
        if (e is ApiException { Status: 401 or 403 }) RevokeAccess();
        Failed?.Invoke(e.Message);
    }
    public void RevokeAccess()
    {
        // The revoked flag is persisted so Restore refuses this vault later. A locked workspace
        // makes Transaction throw, and that is ignored so the rest of the teardown still runs.
        try { Transaction(w => w.AccessRevoked = true); } catch { }
        Api.Reset();
        // With active-owner gone, Restore finds no owner and returns without opening anything.
        Secrets.Remove("refresh"); Secrets.Remove("active-owner");
        CleanPlayback();
        Editors.Clear();
        Workspace = null; PersonId = null; TakeId = null; Comparison.Clear(); Challenge = null; Notify();
    }
    /// <summary>
    /// Applies the offline lease, in seconds, to an open non-rehearsal workspace. Access is revoked
    /// when the clock reads more than 120 s before VerifiedAt or LastOpenedAt, or more than 72 h
    /// (259200 s) after VerifiedAt. For example, VerifiedAt 1000 and now 850 revokes because 850
    /// &lt; 880.
    /// </summary>
    public void CheckLease()
    {
        var w = Workspace;
        if (w == null || w.Rehearsal) return;
        double now = Workspace.Now;
        if (w.AccessRevoked == true || now < w.VerifiedAt - 120 || now < w.LastOpenedAt - 120 || now - w.VerifiedAt > 72 * 3600)
            RevokeAccess();
    }
    public void Transaction(Action<Workspace> update)
    {
        if (Workspace == null || Vault == null) throw new InvalidOperationException("Unlock the workspace before changing it.");
        // When update or Vault.Save throws, Workspace still refers to the previous object, so
        // memory and disk never disagree. LastOpenedAt is stamped on each commit and is later
        // checked against backward clock moves.
        var copy = Json.Clone(Workspace); update(copy); copy.LastOpenedAt = Workspace.Now; Vault.Save(copy); Workspace = copy;
    }

    /// <summary>
    /// Reopens the last active owner's vault without the network. It applies the same lease rules
    /// as CheckLease, refuses a revoked or expired vault with an error, and stamps LastOpenedAt
    /// before exposing it.
    /// </summary>
    public async Task Restore()
    {
        if (Busy || Recording) return;
        Busy = true; Notify();
        try
        {
            var stored = await Secrets.Read("active-owner");
            // An early return here still reaches finally, which clears Busy.
            if (stored == null) return;
            var owner = Encoding.UTF8.GetString(stored);
            var vault = await Secrets.OpenVault(owner);
            var saved = vault.Load(); if (saved == null) return;
            if (saved.AccessRevoked == true ||
                (!saved.Rehearsal && (Workspace.Now < saved.VerifiedAt - 120 || Workspace.Now - saved.VerifiedAt > 72 * 3600 || Workspace.Now < saved.LastOpenedAt - 120)))
                throw new InvalidOperationException("Connect and sign in again to unlock your saved workspace.");
            saved.LastOpenedAt = Workspace.Now; vault.Save(saved);
            Workspace = saved; Vault = vault; Api.Owner = owner;
            // Defaults to the first production and its first saved day. A saved public display
            // then overrides both.
            ProductionId = saved.Productions.FirstOrDefault()?.Id ?? "";
            Date = saved.Days.FirstOrDefault(d => d.ProductionId == ProductionId)?.Date ?? Workspace.DateKey;
            if (saved.PublicDisplay is { } restored)
            {
                ProductionId = restored.ProductionId;
                Date = restored.Date;
            }
            CleanPlayback();
            Notice = Rehearsal ? "Local rehearsal · fictional data · nothing is sent to LANNETEC" : "Opened the saved workspace. Connect when you are ready to sync.";
            Notify();
            // Interrupted captures are finished before the portrait refresh starts. The refresh is
            // not awaited, and its errors are absorbed inside it.
            await RecoverCaptures();
            _ = RefreshPortrait();
        }
        catch (Exception e) { Fail(e); }
        finally { Busy = false; Notify(); }
    }

    /// <summary>
    /// Uses a separate vault keyed "local-rehearsal". It builds fresh rehearsal data only when none
    /// is saved, and writes active-owner so Restore reopens the rehearsal next time.
    /// </summary>
    public async Task OpenRehearsal()
    {
        if (Busy || Recording || Syncing) return;
        Busy = true;
        try
        {
            Api.Reset();
            var vault = await Secrets.OpenVault("local-rehearsal");
            var saved = vault.Load() ?? Workspace.RehearsalDay();
            vault.Save(saved);
            await Secrets.Write("active-owner", Encoding.UTF8.GetBytes(saved.OwnerId));
            // Indexing the first production and day throws on an empty rehearsal set; the catch
            // below reports that through Fail.
            Workspace = saved; Vault = vault; ProductionId = saved.Productions[0].Id; Date = saved.Days[0].Date;
            Screen = "Today"; Notice = "Local rehearsal · fictional data · nothing is sent to LANNETEC";
            Notify(); await RecoverCaptures();
        }
        catch (Exception e) { Fail(e); }
        finally { Busy = false; Notify(); }
    }

    public async Task SignIn(string email, string password, string code)
    {
        if (Busy || Recording) return;
        Busy = true; SignInStatus = "Verifying sign-in…"; Notify();
        try
        {
            JsonNode result;
            // The challenge is deep-cloned, so adding the code does not change the stored
            // challenge if verification fails and the user tries again.
            if (Challenge != null)
            {
                var request = (JsonObject)Challenge.DeepClone();
                request["code"] = code; request["client"] = "mobile";
                result = await Api.Anonymous("/auth/2fa/verify", request);
            }
            else
            {
                Api.Reset();
                // Only the email is trimmed; the password is sent as typed.
                result = await Api.Anonymous("/auth/login", new { email = email.Trim(), password, client = "mobile" });
            }
            await CompleteSignIn(result);
        }
        catch (Exception e)
        {
            SignInFailed(e);
        }
        finally { Busy = false; SignInStatus = null; Notify(); }
    }

    public async Task SignInWithBrowser(string method)
    {
        if (Busy || Recording) return;
        Busy = true; BrowserMethod = method; Challenge = null; Notify();
        try
        {
            Api.Reset(); // Browser authentication also starts with an unsaved visitor.
            // The epoch is read after the reset. If it has moved by the time the browser returns,
            // the exchanged values belong to a stale attempt and are rejected.
            int epoch = Api.Epoch;
            var values = await BrowserSignIn.Open(method);
            if (epoch != Api.Epoch) throw new InvalidOperationException("The signed-in account changed.");
            BrowserMethod = null;
            SignInStatus = "Verifying sign-in…"; Notify();
            var result = await Api.Anonymous("/auth/mobile/exchange", values);
            await CompleteSignIn(result);
        }
        catch (OperationCanceledException)
        {
            Notice = "Sign-in cancelled. Choose a method when you’re ready.";
        }
        catch (TimeoutException)
        {
            Failed?.Invoke("Browser sign-in expired. Please try again.");
        }
        catch (Exception e)
        {
            SignInFailed(e);
        }
        finally { Busy = false; BrowserMethod = null; SignInStatus = null; Notify(); }
    }

    public void CancelBrowserSignIn() => BrowserSignIn.Cancel();

    public async Task SignInWithPasskey(Func<PasskeyProof, Task<object>> authorize)
    {
        if (Busy || Recording) return;
        Busy = true; PasskeyWaiting = true; passkeyCancelled = false; Challenge = null; Notify();
        try
        {
            Api.Reset(); // Passkey doesn't verify the account until the server check completes.
            int epoch = Api.Epoch;
            // The epoch is checked after each await, the begin request and the user's
            // authenticator prompt, because either can outlast a reset.
            var proof = new PasskeyProof(await Api.Anonymous("/webauthn/authenticate/begin", new { }));
            if (epoch != Api.Epoch) throw new InvalidOperationException("The signed-in account changed.");
            var assertion = await authorize(proof);
            if (epoch != Api.Epoch) throw new InvalidOperationException("The signed-in account changed.");
            PasskeyWaiting = false;
            SignInStatus = "Verifying sign-in…"; Notify();
            var result = await Api.Anonymous("/webauthn/authenticate/complete", assertion);
            await CompleteSignIn(result);
        }
        catch (Exception) when (passkeyCancelled)
        {
            Notice = "Passkey sign-in cancelled. Choose a method when you’re ready.";
        }
        catch (OperationCanceledException)
        {
            Notice = "Passkey sign-in cancelled. Choose a method when you’re ready.";
        }
        catch (Exception e)
        {
            SignInFailed(e);
        }
        finally { Busy = false; PasskeyWaiting = false; SignInStatus = null; Notify(); }
    }

    public void CancelPasskey()
    {
        // Acts only while the authenticator prompt is outstanding. After that the server exchange
        // is already under way and cannot be cancelled here.
        if (!PasskeyWaiting) return;
        passkeyCancelled = true;
        Api.Reset();
    }

    public void RestartSignIn()
    {
        // Ignored while an operation is running. Otherwise it clears the challenge so the next
        // SignIn starts with a fresh login.
        if (Busy) return;
        Api.Reset(); Challenge = null; Notify();
    }

    void SignInFailed(Exception e)
    {
        // With a workspace open, Fail can revoke it on 401 or 403. Without one there is nothing to
        // revoke, so only the message is raised.
        if (Workspace != null) Fail(e); else Failed?.Invoke(e.Message);
    }

    async Task CompleteSignIn(JsonNode result)
    {
        // A response carrying a challenge stops here, and the user's code is sent later through
        // SignIn. Any other response opens the workspace.
        var challenge = SignInResponse.Challenge(result);
        if (challenge != null) { Challenge = challenge; return; }
        try { await OpenSignedInWorkspace(result); }
        catch
        {
            // A failure while opening clears the tokens and stored secrets, so nothing
            // half-signed-in is left, then rethrows to the caller's catch.
            Api.Reset();
            Secrets.Remove("refresh"); Secrets.Remove("active-owner");
            Challenge = null;
            throw;
        }
    }

    /// <summary>
    /// Keeps the owner's existing vault contents, such as queued operations and takes, but replaces
    /// the profile and productions with the server's. It clears revocation and starts a new lease.
    /// </summary>
    async Task OpenSignedInWorkspace(JsonNode result)
    {
        await Api.AcceptTokens(result);
        SignInStatus = "Loading your casting workspace…"; Notify();
        var (owner, profile, productions) = await Api.Admit();
        var vault = await Secrets.OpenVault(owner);
        var saved = vault.Load() ?? new Workspace { OwnerId = owner };
        // Keeps the locally stored photo when the server profile comes without one.
        if (profile.PhotoData == null) profile.PhotoData = saved.Profile.PhotoData;
        // Saved through the vault directly, because Transaction needs Workspace and Vault, which
        // are only set on the next lines.
        saved.Profile = profile; saved.Productions = productions; saved.AccessRevoked = false; saved.VerifiedAt = Workspace.Now; saved.LastOpenedAt = saved.VerifiedAt; vault.Save(saved);
        await Secrets.Write("active-owner", Encoding.UTF8.GetBytes(saved.OwnerId));
        Workspace = saved; Vault = vault; Challenge = null;
        ProductionId = productions.FirstOrDefault()?.Id ?? "";
        // Unlike Restore, which picks the first saved day, a fresh sign-in starts on today's date.
        Date = Workspace.DateKey; Screen = "Today";
        Notice = "Signed in to LANNETEC. Prepare a session before going offsite.";
        if (saved.PublicDisplay is { } restored) { ProductionId = restored.ProductionId; Date = restored.Date; }
        Notify(); await LoadDates();
        await RecoverCaptures();
    }

    public void SignOut()
    {
        // Refused while a recording, save or sync is in progress, because those would continue
        // against a cleared workspace.
        if (Recording || Busy || Syncing) { Failed?.Invoke("Finish the recording or sync before signing out."); return; }
        Api.Reset();
        // Only the stored secrets and in-memory state are cleared; the vault's files are not
        // deleted here.
        Secrets.Remove("active-owner"); Secrets.Remove("refresh");
        CleanPlayback();
        Editors.Clear();
        Workspace = null; Vault = null; Challenge = null; PersonId = null; TakeId = null; Comparison.Clear(); Notify();
    }

    async Task RefreshPortrait()
    {
        // Skipped in rehearsal and on a public display, which must not fetch the private profile.
        if (Workspace == null || Rehearsal || Workspace.PublicDisplay != null) return;
        int epoch = Api.Epoch; string owner = Workspace.OwnerId;
        try
        {
            var profile = Node.Unwrap(await Api.Request("/users/profile", null, "GET", null));
            var image = await Api.Photo(Node.Text(profile, "avatar"), null);
            // Dropped when there is no image or when the account changed during the two requests.
            // This check uses both the epoch and the owner id.
            if (image == null || epoch != Api.Epoch || Workspace?.OwnerId != owner) return;
            Transaction(w => w.Profile.PhotoData = image);
            Notify();
        }
        catch { }
    }

    /// <summary>
    /// Adds the server's session dates for the selected production as new saved days. Existing days
    /// are never replaced, and a row whose date is not a valid yyyy-MM-dd value is skipped.
    /// </summary>
    public async Task LoadDates()
    {
        if (Rehearsal || ProductionId.Length == 0) return;
        // The id is captured, so a production switch during the request still merges the dates
        // into the production they were fetched for.
        string id = ProductionId; int epoch = Api.Epoch;
        try
        {
            Workspace?.Authorize(id);
            var result = await Api.Request("/session-sheets/dates", id, "GET", null);
            if (Api.Epoch != epoch) throw new InvalidOperationException("The signed-in account changed.");
            Transaction(w =>
            {
                foreach (var row in Node.Rows(result["dates"]))
                {
                    string date = Node.Text(row, "date");
                    if (DateOnly.TryParseExact(date, "yyyy-MM-dd", out _) && w.Days.All(d => d.ProductionId != id || d.Date != date))
                        w.Days.Add(new() { ProductionId = id, Date = date, ExpectedCount = Node.Int(row, "auditionCount") });
                }
            });
        }
        catch (Exception e)
        {
            // Access errors go through Fail, which revokes access and notifies, so the method
            // returns. Other errors leave a notice, and the saved days stay in use.
            if (e is ApiException { Status: 401 or 403 }) { Fail(e); return; }
            Notice = "Working from saved sessions. " + e.Message;
        }
        Notify();
    }

    /// <summary>
    /// Selects a production with its first saved day, or today, and loads its dates. False when
    /// this account cannot open it.
    /// </summary>
    public async Task<bool> OpenProduction(string id)
    {
        // If Authorize throws, the selection is not changed at all.
        try { Workspace.Authorize(id); }
        catch (Exception e) { Fail(e); return false; }
        ProductionId = id; PersonId = null; TakeId = null; Comparison.Clear();
        Date = Workspace.Days.FirstOrDefault(d => d.ProductionId == id)?.Date ?? Workspace.DateKey;
        Notify(); await LoadDates();
        // LoadDates may have revoked access through Fail and cleared Workspace, so this reports
        // whether the workspace is still open.
        return Workspace != null;
    }

    public void LoadSession(DateOnly date)
    {
        Date = date.ToString("yyyy-MM-dd"); PersonId = null; TakeId = null; Comparison.Clear(); Notify();
    }

    /// <summary>
    /// Saves the selected (or given) day through Prepare, or with refresh off fetches nothing, and
    /// tells whether that day is prepared on this device.
    /// </summary>
    public async Task<bool> PrepareSession(DateOnly? date = null, bool refresh = true)
    {
        // Prepare can return early while busy, recording or syncing; the result then reflects the
        // day's stored PreparedAt, not a new download.
        if (date is { } day) LoadSession(day);
        if (refresh) await Prepare();
        return Day?.PreparedAt is not null;
    }

    public async Task Prepare()
    {
        if (Rehearsal) { Notice = "The rehearsal session is already saved locally."; Notify(); return; }
        if (Busy || Recording || Syncing || Vault == null) return;
        // The production, date, vault and epoch are captured before awaiting, so a later change of
        // selection cannot redirect the downloaded data.
        string productionId = ProductionId, date = Date; int epoch = Api.Epoch;
        var vault = Vault;
        Busy = true; Notice = "Saving roster, scripts, and recordings…"; Notify();
        try
        {
            Workspace?.Authorize(productionId);
            // The progress callback rewrites Notice on every step reported by the download.
            var saved = await Api.Prepare(productionId, date, vault, Takes, message => { Notice = message; Notify(); });
            // Tracks whether the merge was committed. Until it is, the media files this download
            // added would be orphans, so finally removes them when the epoch check or the
            // Transaction throws.
            bool committed = false;
            try
            {
                if (Api.Epoch != epoch) throw new InvalidOperationException("The signed-in account changed.");
                string[] obsolete = [];
                Transaction(w =>
                {
                    // The merge returns the media ids the new day no longer uses. These are
                    // deleted only after the commit, so a failed save still has its files.
                    obsolete = SessionRefresh.MergePreparedDay(w, saved.Day);
                    // Keep takes already on the device; only add downloaded ones that are new.
                    foreach (var take in saved.Takes.Where(t => w.Takes.All(old => old.Id != t.Id))) w.Takes.Add(take);
                });
                committed = true;
                foreach (string id in obsolete) vault.RemoveMedia(id);
                Notice = $"Ready offline · {saved.Day.People.Count} talent, PDF sides, and {saved.Takes.Count} downloaded recordings saved. Existing local work is preserved.";
            }
            finally { if (!committed) foreach (string id in saved.NewMediaIds) vault.RemoveMedia(id); }
        }
        catch (Exception e) { Fail(e); }
        finally { Busy = false; Notify(); }
    }

    public bool Act(string kind, Person person)
    {
        // After the local save, LiveRoomTick is started without awaiting it, so the attendance
        // change can be pushed while the room view updates.
        try { Transaction(w => w.ApplyAction(kind, ProductionId, person.Id, Date)); Notice = $"{person.Name} · saved on this device"; Notify(); _ = LiveRoomTick(); return true; }
        catch (Exception e) { Fail(e); return false; }
    }

    /// <summary>
    /// Attempted is false when validation fails, which reports every person as failed, or in
    /// rehearsal, which reports none. It is true after the send loop.
    /// </summary>
    public sealed record ReminderOutcome(bool Attempted, Person[] Failed);

    /// <summary>
    /// One request per talent, so one refusal does not stop the others; a rehearsal sends nothing.
    /// </summary>
    public async Task<ReminderOutcome> SendCheckInReminders(CheckInContext context, Person[] people, bool email, bool sms, Microsoft.UI.Xaml.Controls.TextBlock result)
    {
        try { context.Validate(Workspace, ProductionId, Date); }
        catch (Exception e) { result.Text = e.Message; return new(false, people); }
        if (Rehearsal) { result.Text = "Local rehearsal · no messages are sent."; return new(false, []); }
        var failed = new List<Person>();
        for (int i = 0; i < people.Length; i++)
        {
            // Requests go one at a time and in order. Any error other than 401 or 403 marks only
            // this talent and moves on.
            try { await Api.Request($"/session-sheets/checkin-reminder/{Uri.EscapeDataString(people[i].Id)}", context.ProductionId, "POST", new { email, sms }); }
            catch (Exception e)
            {
                failed.Add(people[i]);
                // Lapsed access stops the run: nobody after this talent can be reached either.
                if (e is ApiException { Status: 401 or 403 }) { Fail(e); failed.AddRange(people[(i + 1)..]); break; }
            }
        }
        result.Text = failed.Count == 0 ? $"Reminders sent to {people.Length} talent."
            : $"Sent to {people.Length - failed.Count} of {people.Length} talent. Not sent: {string.Join(", ", failed.Select(p => p.Name))}.";
        return new(true, [.. failed]);
    }

    public void SaveEvaluation(Person person, int rating, string notes, string recommendation, List<string> strengths)
    {
        // The editor draft is marked saved only after the Transaction succeeds; if it throws, the
        // draft stays open.
        try { Transaction(w => w.SaveEvaluation(new() { ProductionId = ProductionId, AuditionId = person.Id, Rating = rating, Notes = notes, Recommendation = recommendation, Strengths = strengths })); Editors.SavedEvaluation(ProductionId, person.Id); Notice = "Evaluation saved on this device"; Notify(); }
        catch (Exception e) { Fail(e); }
    }

    public void Favorite(string id)
    {
        // Single throws when the id is missing or belongs to another production, and Fail reports
        // it.
        try { Transaction(w => { var take = w.Takes.Single(t => t.Id == id && t.ProductionId == ProductionId); take.Favorite = !take.Favorite; }); Notify(); }
        catch (Exception e) { Fail(e); }
    }

    /// <summary>
    /// The draft is stored in the workspace before any network call, so it survives a failure. Only
    /// the changed fields are sent with PUT, and the profile is then read back with GET.
    /// </summary>
    public async Task SaveProfile(Profile draft)
    {
        if (Busy || Workspace == null) return;
        Busy = true;
        try
        {
            var changes = draft.Changes(Workspace.Profile);
            // This return still runs finally, so Busy is cleared and listeners are notified.
            if (changes.Count == 0) { Notice = "Your profile is up to date."; return; }
            Transaction(w => w.ProfileDraft = Json.Clone(draft));
            if (Rehearsal)
            {
                Transaction(w => { w.Profile = Json.Clone(draft); w.ProfileDraft = null; });
                Editors.SavedProfile(); Notice = "Rehearsal profile saved locally"; return;
            }
            int epoch = Api.Epoch;
            await Api.Request("/users/profile", null, "PUT", changes);
            var fresh = await Api.Request("/users/profile", null, "GET", null);
            var profile = CastingApi.ReadProfile(fresh);
            if (epoch != Api.Epoch) throw new InvalidOperationException("The signed-in account changed.");
            // The server profile carries no photo data here, so the local photo is kept.
            profile.PhotoData = Workspace?.Profile.PhotoData;
            Transaction(w => { w.Profile = profile; w.ProfileDraft = null; });
            Editors.SavedProfile(); Notice = "Profile saved to LANNETEC";
        }
        catch (Exception e) { Fail(e); Notice = "Your profile draft is saved on this device. Reconnect and save to send it to LANNETEC."; }
        finally { Busy = false; Notify(); }
    }

    public Task Sync() => Sync(false);
    /// <summary>
    /// Delivers pending operations. With attendanceOnly, only auto-sync attendance kinds are sent.
    /// Admission runs first and must return the same owner; it also refreshes the productions and
    /// VerifiedAt, which renews the offline lease.
    /// </summary>
    async Task Sync(bool attendanceOnly)
    {
        if (Busy || Syncing || PauseSync || Rehearsal || Recording) return;
        Syncing = true; Notify();
        int epoch = Api.Epoch;
        try
        {
            var admission = await Api.Admit();
            if (admission.owner != Workspace?.OwnerId || epoch != Api.Epoch)
                throw new InvalidOperationException("The signed-in account changed.");
            Transaction(w => { w.Productions = admission.productions; w.VerifiedAt = Workspace.Now; });
            // Non-take operations go before takes, each group by CreatedAt. For example, a take at
            // 1, a check-in at 5 and feedback at 3 are sent as feedback, check-in, take. The ids
            // are taken as a snapshot because each step replaces Workspace.
            string[] ids = Workspace.Operations.Where(o => o.State == "pending" && (!attendanceOnly || (o.AutoSync == true && RoomAttendance.Kinds.Contains(o.Kind))))
                .OrderBy(o => o.Kind == "take" ? 1 : 0).ThenBy(o => o.CreatedAt).Select(o => o.Id).ToArray();
            // Holds production:audition scopes that failed in this run. Later operations for the
            // same talent are skipped, so they are not sent out of order.
            var blocked = new HashSet<string>();
            foreach (string id in ids)
            {
                // Pausing or an account change stops the loop between items; items not yet sent
                // stay pending.
                if (PauseSync || epoch != Api.Epoch) break;
                var op = Workspace.Operations.Single(o => o.Id == id);
                string scope = op.ProductionId + ":" + op.AuditionId;
                if (blocked.Contains(scope) || Workspace.HasUnresolvedPredecessor(op)) continue;
                try
                {
                    // The item is marked sending and its attempt counted before delivery, so an
                    // interrupted send is visible in the stored queue.
                    Transaction(w => { var current = w.Operations.Single(o => o.Id == id); current.State = "sending"; current.Attempts++; current.Message = "Verifying with LANNETEC"; });
                    Notify();
                    // The callback records WriteStarted when Deliver reaches the write stage.
                    // Later failure handling uses it to tell whether the server may already have
                    // the item.
                    string serverId = await Api.Deliver(
                        Workspace.Operations.Single(o => o.Id == id), Workspace, Vault,
                        () => Transaction(w => { var current = w.Operations.Single(o => o.Id == id); current.WriteStarted = true; current.Message = "Sending to LANNETEC"; }));
                    if (epoch != Api.Epoch) throw new InvalidOperationException("The signed-in account changed.");
                    Transaction(w =>
                    {
                        var item = w.Operations.Single(o => o.Id == id); item.State = "accepted"; item.ServerId = serverId; item.Message = "Accepted by LANNETEC";
                        // The server id is copied onto the take or evaluation, so later operations
                        // can refer to the server's record.
                        if (item.Kind == "take") w.Takes.Single(t => t.Id == item.EntityId).ServerId = serverId;
                        if (item.Kind == "feedback") w.Evaluations.Single(e => e.Id == item.EntityId).ServerId = serverId;
                    });
                }
                catch (Exception e)
                {
                    // When the account changed, the item's state is left as it was and the error
                    // ends the whole run.
                    if (epoch != Api.Epoch) throw;
                    Transaction(w =>
                    {
                        var op = w.Operations.Single(o => o.Id == id);
                        // In attendance-only mode, a network error or timeout before the write
                        // started puts the item back to pending for the next tick. Every other
                        // failure needs attention.
                        op.State = attendanceOnly && op.WriteStarted != true && (e is HttpRequestException or TaskCanceledException) ? "pending" : "attention"; op.Message = e.Message;
                        // These 4xx statuses mean the server did not accept the request, so the
                        // write is treated as not started.
                        if (e is ApiException a && a.Status is 400 or 401 or 403 or 404 or 409 or 413 or 422 or 429) op.WriteStarted = false;
                    });
                    blocked.Add(scope);
                    // An access error ends the run and reaches Fail through the outer catch.
                    if (e is ApiException { Status: 401 or 403 }) throw;
                }
            }
            Notice = PendingCount == 0 ? "All queued work has been accepted by LANNETEC." : $"Sync finished. {PendingCount} items remain on this device.";
        }
        catch (Exception e)
        {
            // An attendance-only sync fails quietly apart from access errors. It marks the room as
            // offline, and finally still clears Syncing.
            if (attendanceOnly && e is not ApiException { Status: 401 or 403 }) { RoomConnection = "Offline · check-ins saved locally"; return; }
            Fail(e);
        }
        finally { Syncing = false; Notify(); }
    }

    /// <summary>
    /// Runs only for a prepared day when no other operation or pause is active. It first pushes
    /// pending auto-sync attendance through Sync(true), then pulls the room's attendance for the
    /// selected day.
    /// </summary>
    public async Task LiveRoomTick()
    {
        if (Workspace == null || Rehearsal || Busy || Syncing || Recording || PauseSync || refreshingAttendance) return;
        if (Day?.PreparedAt == null) return;
        refreshingAttendance = true;
        try
        {
            if (Workspace.Operations.Any(o => o.State == "pending" && o.AutoSync == true && RoomAttendance.Kinds.Contains(o.Kind))) await Sync(true);
            // The state is checked again because the awaited sync may have revoked access or
            // overlapped other work.
            if (Workspace == null || Busy || Syncing || Recording) return;
            string pid = ProductionId, date = Date; int epoch = Api.Epoch;
            var result = await Api.Request($"/session-sheets/attendance/{date}", pid, "GET", null);
            // The response is dropped when the selection or account changed during the request.
            if (pid != ProductionId || date != Date || epoch != Api.Epoch) return;
            if (result["auditions"] is not JsonArray) throw new InvalidDataException("The live attendance response could not be read.");
            var rows = Node.Rows(result["auditions"])
                .Select(r => new Person { Id = Node.Text(r, "id"), Status = Node.Text(r, "status"), CheckinTime = Node.Text(r, "checkinTime"), CheckoutTime = Node.Text(r, "checkoutTime") }).ToArray();
            // The rows are applied to a clone first, and the serialized results are compared. The
            // vault is written and listeners notified only when the attendance actually changed.
            var preview = Json.Clone(Workspace);
            RoomAttendance.ApplyAttendance(preview, pid, date, rows);
            bool changed = JsonSerializer.Serialize(preview, Json.Options) != JsonSerializer.Serialize(Workspace, Json.Options);
            if (changed) Transaction(w => RoomAttendance.ApplyAttendance(w, pid, date, rows));
            string next = "Live attendance · refreshes every 5 seconds";
            if (changed || RoomConnection != next) { RoomConnection = next; Notify(); }
        }
        catch (Exception e)
        {
            // Access errors revoke. Other errors only change the connection text, and only if it
            // differs, to avoid redundant notifications.
            if (e is ApiException { Status: 401 or 403 }) Fail(e);
            string unavailable = "Saved session · live attendance unavailable";
            if (RoomConnection != unavailable) { RoomConnection = unavailable; Notify(); }
        }
        finally { refreshingAttendance = false; }
    }

    public void Retry(string id)
    {
        // Puts the item back to pending. WriteStarted is left as it is, unlike Resolve with no
        // server id.
        try { Transaction(w => { var op = w.Operations.Single(o => o.Id == id); op.State = "pending"; op.Message = "Queued for verification"; }); Notify(); }
        catch (Exception e) { Fail(e); }
    }

    public async Task<List<CastingApi.ResolutionChoice>> ResolutionChoices(string id)
    {
        if (Workspace == null) throw new InvalidOperationException("Unlock the saved workspace.");
        try
        {
            // Single accepts only an operation in attention, so any other state throws. The error
            // is reported and also rethrown to the caller.
            return await Api.ResolutionChoices(
                Workspace.Operations.Single(o => o.Id == id && o.State == "attention"), Workspace);
        }
        catch (Exception e) { Fail(e); throw; }
    }

    public async Task Resolve(string id, string serverId)
    {
        // Refused during a sync, which could be changing the same operation.
        if (Syncing) throw new InvalidOperationException("Wait for sync to finish.");
        // A chosen server id must still be among freshly fetched choices; a null server id skips
        // this check.
        if (serverId != null &&
            !(await ResolutionChoices(id)).Any(c => c.Id == serverId))
            throw new InvalidOperationException("That evaluation changed. Refresh before matching it.");
        Transaction(w =>
        {
            var op = w.Operations.Single(o => o.Id == id && o.State == "attention");
            // A null server id means sending it as a separate item. WriteStarted is cleared so the
            // next sync sends it again.
            if (serverId == null)
            {
                op.WriteStarted = false;
                op.State = "pending"; op.Message = "You chose to send this as a separate item"; return;
            }
            op.State = "accepted"; op.ServerId = serverId;
            op.Message = "Matched to the LANNETEC evaluation you selected";
            // The operation's entity is looked up among evaluations, which receive the matched
            // server id.
            w.Evaluations.Single(e => e.Id == op.EntityId).ServerId = serverId;
        });
        Notify();
    }

    /// <summary>
    /// Checks the state and roster before starting and requires 1 GB free on the vault's drive. It
    /// returns the new take with the raw capture path, and saves a receipt so an interrupted
    /// recording can be recovered.
    /// </summary>
    public (Take take, string path) BeginCapture(Person person, bool addSlates = true)
    {
        if (Recording || Busy || Syncing || Vault == null || Workspace == null || Workspace.PublicDisplay != null)
            throw new InvalidOperationException("Finish the current save or unlock the private workspace before recording.");
        // The second argument true is passed only here, for recording; the other Authorize calls
        // pass only the production id.
        Workspace.Authorize(ProductionId, true);
        string id = Guid.NewGuid().ToString();
        if (!People.Any(p => p.Id == person.Id && p.IsOnRoster)) throw new InvalidOperationException("This talent is outside the current roster.");
        if (new DriveInfo(Path.GetPathRoot(Vault.Root)).AvailableFreeSpace < 1024L * 1024 * 1024)
            throw new IOException("Free up at least 1 GB before recording a take.");
        var take = new Take {
            Id = id, ProductionId = ProductionId, AuditionId = person.Id, TalentName = person.Name, Role = person.Role,
            Number = Takes.Where(t => t.AuditionId == person.Id).Select(t => t.Number).DefaultIfEmpty().Max() + 1,
            FileName = "casting-" + id + ".mp4", EncryptedName = id
        };
        if (addSlates && IncludeRecordingSlates && Production is { } production)
            take.Slate = new(production.Name, production.Organization, person.Location, Date, production.OrganizationLogo);
        // Recording stays set until FinishCapture's finally clears it.
        Vault.SaveReceipt(take); Recording = true;
        return (take, Vault.CapturePath(id));
    }

    /// <summary>
    /// Finishes a raw capture. It reads the duration, optionally renders slates into a temporary
    /// file, encrypts the result into the vault and makes a thumbnail. It then commits the take
    /// with an upload operation and deletes the receipt and raw file.
    /// </summary>
    public async Task FinishCapture(Take capture, string path, bool recovered = false)
    {
        // The vault and owner are captured first, so an account change during the awaits is
        // detected instead of writing into another vault.
        var vault = Vault;
        string owner = Workspace?.OwnerId;
        string finalPath = null;
        try
        {
            // With no open vault this returns early; finally still clears Recording.
            if (vault == null || owner == null) return;
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            var take = Json.Clone(capture); take.Duration = await NativeMedia.VideoDuration(file);
            string savedPath = path;
            if (take.Slate != null)
            {
                Notice = "Adding opening and closing slates…"; Notify();
                // The "playback-" prefix also lets CleanPlayback remove this file if the finally
                // below cannot.
                finalPath = Path.Combine(vault.Root, "playback-slate-" + Guid.NewGuid().ToString() + ".mp4");
                byte[] logo = await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Assets", "CastingMark.png"));
                await RecordingSlates.Render(path, take, finalPath, logo);
                var rendered = await Windows.Storage.StorageFile.GetFileFromPathAsync(finalPath);
                take.Duration = await NativeMedia.VideoDuration(rendered);
                // The duration comes from the rendered file, because the slates lengthen the
                // video.
                savedPath = finalPath; take.FileName = "casting-" + take.Id + ".mp4";
            }
            take.Recovered = recovered;
            await Task.Run(() => vault.EncryptMedia(savedPath, take.Id));
            // The thumbnail is taken from the raw capture without slates, and a failure is
            // ignored.
            try { await SaveThumbnail(path, take.Id, vault); }
            catch { }
            if (Workspace?.OwnerId != owner) throw new InvalidOperationException("The signed-in account changed.");
            // Adds the take and its operation only if the id is not stored yet, so re-running a
            // recovery after a committed take creates no duplicate.
            Transaction(w => { if (w.Takes.All(t => t.Id != take.Id)) { var op = new Operation { OwnerId = owner, ProductionId = take.ProductionId, AuditionId = take.AuditionId, Kind = "take", EntityId = take.Id };
                // Recovered takes start in attention with a message, so they wait for review
                // instead of uploading on the next sync.
                if (recovered) { op.State = "attention"; op.Message = "Recovered after interruption · review before uploading"; } w.Enqueue(op); w.Takes.Add(take); } });
            // The receipt and raw file are removed only after the commit; any earlier failure
            // leaves both for RecoverCaptures.
            vault.RemoveReceipt(take.Id); File.Delete(path);
            TakeId = take.Id; Notice = $"Take {take.Number} saved and encrypted on this device";
        }
        catch (Exception e) { Fail(e); }
        finally
        {
            if (finalPath != null) try { File.Delete(finalPath); } catch (IOException) { }
            // During recovery, Recording stays set until RecoverCaptures has finished every
            // receipt.
            if (!recovering) Recording = false;
            Notify();
        }
    }

    /// <summary>
    /// Finishes every receipt whose raw file still exists, marking those takes as recovered.
    /// Receipts without a file are left as they are.
    /// </summary>
    public async Task RecoverCaptures()
    {
        if (Recording || Vault == null || Workspace == null) return;
        recovering = true; Recording = true; Notify();
        try
        {
            // The receipts are copied to an array first, because FinishCapture removes them while
            // the loop runs.
            foreach (var capture in Vault.Receipts().ToArray())
            {
                string path = Vault.CapturePath(capture.Id);
                if (File.Exists(path)) await FinishCapture(capture, path, recovered: true);
            }
        }
        catch (Exception e) { Fail(e); }
        finally { recovering = false; Recording = false; Notify(); }
    }

    /// <summary>
    /// Decrypts a take of the open production into a uniquely named playback file in the vault
    /// root. The caller gets the path, and CleanPlayback later removes the file.
    /// </summary>
    public async Task<string> Playback(Take take)
    {
        if (Workspace == null || Vault == null || take.ProductionId != ProductionId) throw new InvalidOperationException("This take is outside the open production.");
        Workspace.Authorize(take.ProductionId);
        string path = Path.Combine(Vault.Root, "playback-" + Guid.NewGuid().ToString() + ".mp4");
        var vault = Vault; int epoch = Api.Epoch;
        await Task.Run(() => vault.DecryptMedia(take.Id, path));
        // If the account changed during decryption, the plaintext file is deleted before the error
        // is thrown.
        if (epoch != Api.Epoch || Workspace == null) { File.Delete(path); throw new InvalidOperationException("The signed-in account changed."); }
        return path;
    }

    public async Task<string> Document(SavedDocument document, Person person)
    {
        // Opens only a document attached to a person on the selected day, and decrypts it to a PDF
        // the same way Playback does.
        if (Workspace == null || Vault == null || !People.Any(p => p.Id == person.Id && p.Documents.Contains(document)))
            throw new InvalidOperationException("This document is outside the open audition.");
        Workspace.Authorize(ProductionId);
        string path = Path.Combine(Vault.Root, "playback-" + Guid.NewGuid().ToString() + ".pdf");
        var vault = Vault; int epoch = Api.Epoch;
        await Task.Run(() => vault.DecryptMedia(document.Id, path));
        if (epoch != Api.Epoch || Workspace == null) { File.Delete(path); throw new InvalidOperationException("The signed-in account changed."); }
        return path;
    }

    public void CleanPlayback()
    {
        if (Vault == null) return;
        // Deletes temporary files by prefix: playback, upload and download. A locked file raises
        // IOException, which is skipped, while other exceptions propagate.
        foreach (var path in Directory.EnumerateFiles(Vault.Root).Where(p =>
            Path.GetFileName(p).StartsWith("playback-") || Path.GetFileName(p).StartsWith("upload-") || Path.GetFileName(p).StartsWith("download-")))
            try { File.Delete(path); } catch (IOException) { }
    }

    /// <summary>
    /// Supplied to CastingApi as a callback. A video is checked only by reading its duration, and a
    /// PDF must load and have at least one page.
    /// </summary>
    static async Task ValidateFile(string path, bool video)
    {
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
        if (video) { await NativeMedia.VideoDuration(file); return; }
        var document = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
        if (document.PageCount == 0) throw new InvalidDataException("A saved script has no pages.");
    }

    static async Task SaveThumbnail(string path, string id, Vault vault)
    {
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
        using var thumb = await file.GetThumbnailAsync(Windows.Storage.FileProperties.ThumbnailMode.VideosView, 320);
        // The thumbnail is skipped when it is missing, empty or larger than 1 MiB.
        if (thumb == null || thumb.Size == 0 || thumb.Size > 1024 * 1024) return;
        using var stream = new MemoryStream();
        await thumb.AsStreamForRead().CopyToAsync(stream);
        vault.SaveThumbnail(stream.ToArray(), id);
    }
}
