/*
 * Checks the room roster for one day and how attendance reaches the server. Workspace.ApplyAction
 * moves each person through arrival states and queues one Operation per accepted action.
 * RoomAttendance merges live attendance and decides on check-in confirmations. CastingApi.Deliver
 * sends those operations to a FakeLannetec stub. Check-in codes, reminders and CheckInContext rest
 * on the same roster. Room builds a workspace with production p1 and one prepared day. P builds
 * people scheduled at the current time, which keeps them inside the kiosk window unless a test
 * moves ScheduledTime.
 */
using System.Text.Json.Nodes;

namespace EvraNex.Tests;

public class RoomTests
{
    const string Day = "2025-05-01";

    static Workspace Room(params Person[] people)
    {
        var ws = new Workspace { OwnerId = "owner-1", Productions = [new("p1", "Show", "Org", true)] };
        // PreparedAt is set because CheckInContext refuses a day that has not been prepared.
        ws.Days.Add(new() { ProductionId = "p1", Date = Day, PreparedAt = Workspace.Now, People = [.. people] });
        return ws;
    }

    /// <summary>
    /// absent becomes true or null, never false, so the default leaves RosterAbsent unset.
    /// </summary>
    static Person P(string id, string status = "SCHEDULED", string checkin = "", string checkout = "", string? token = null, bool absent = false) =>
        new() { Id = id, Status = status, CheckinTime = checkin, CheckoutTime = checkout, CheckinToken = token, RosterAbsent = absent ? true : null, ScheduledTime = DateTimeOffset.UtcNow.ToString("o") };

    /// <summary>
    /// Gives an ISO 8601 time the given number of hours from now; At(-2) is two hours ago.
    /// </summary>
    static string At(double hours) => DateTimeOffset.UtcNow.AddHours(hours).ToString("o");

    [Fact]
    public void ArrivalsMoveOnlyThroughTheirOwnNextActions()
    {
        Person a = P("a"), b = P("b"), c = P("c");
        var ws = Room(a, b, c);
        // Person a walks the full path: checkIn gives "Checked in", start gives "In room" and done
        // gives "Done".
        foreach (var (kind, arrival) in new[] { ("checkIn", "Checked in"), ("start", "In room"), ("done", "Done") })
        {
            ws.ApplyAction(kind, "p1", "a");
            Assert.Equal(arrival, a.Arrival);
        }
        ws.ApplyAction("checkIn", "p1", "b");
        // signOut straight after checkIn also ends in "Done", and noShow from scheduled gives
        // "No-show".
        ws.ApplyAction("signOut", "p1", "b");
        ws.ApplyAction("noShow", "p1", "c");
        Assert.Equal(("Done", "No-show"), (b.Arrival, c.Arrival));
        // Each accepted action adds exactly one operation, in the order the actions were applied.
        Assert.Equal(["checkIn", "start", "done", "checkIn", "signOut", "noShow"], ws.Operations.Select(o => o.Kind));
        Assert.True(ws.Operations[0].ConfirmCheckIn);

        Person s = P("s"), i = P("i", checkin: At(0));
        ws = Room(s, i);
        // Start before check-in, done for someone checked in but never started, and a repeated
        // checkIn are all refused. None of them queues an operation.
        Assert.Throws<InvalidOperationException>(() => ws.ApplyAction("start", "p1", "s"));
        Assert.Throws<InvalidOperationException>(() => ws.ApplyAction("done", "p1", "i"));
        ws.ApplyAction("checkIn", "p1", "s");
        Assert.Throws<InvalidOperationException>(() => ws.ApplyAction("checkIn", "p1", "s"));
        Assert.Single(ws.Operations);
    }

    [Fact]
    public void KioskChecksInOnlyWithinAnHourAndRefusalsChangeNothing()
    {
        Person now = P("now"), late = P("late"), inside = P("in", checkin: At(0));
        // Moves late's scheduled time two hours into the past, outside the hour the kiosk accepts.
        late.ScheduledTime = At(-2);
        var ws = Room(now, late, inside);
        ws.PublicDisplay = new("kiosk", "p1", Day);
        ws.ApplyAction("checkIn", "p1", "now");
        Assert.Equal("Checked in", now.Arrival);
        Assert.Throws<InvalidOperationException>(() => ws.ApplyAction("checkIn", "p1", "late"));
        // On a kiosk even a person who has already checked in cannot be started.
        Assert.Throws<InvalidOperationException>(() => ws.ApplyAction("start", "p1", "in"));
        Assert.Equal(("Scheduled", "Checked in"), (late.Arrival, inside.Arrival));
        Assert.Single(ws.Operations);

        Person fresh = P("f"), off = P("off", absent: true);
        ws = Room(fresh, off);
        // A display mode of "lobby" refuses check-in altogether. After clearing it, a
        // roster-absent person and an operation for another owner are still refused.
        ws.PublicDisplay = new("lobby", "p1", Day);
        Assert.Throws<InvalidOperationException>(() => ws.ApplyAction("checkIn", "p1", "f"));
        ws.PublicDisplay = null;
        Assert.Throws<InvalidOperationException>(() => ws.ApplyAction("checkIn", "p1", "off"));
        Assert.Throws<InvalidOperationException>(() => ws.Enqueue(new() { OwnerId = "owner-2", ProductionId = "p1", AuditionId = "f", Kind = "checkIn" }));
        Assert.Equal(("Scheduled", 0), (fresh.Arrival, ws.Operations.Count));
    }

    [Fact]
    public void LiveAttendanceFillsTheRoomExceptUnsentLocalChanges()
    {
        Person live = P("live"), local = P("local", checkin: "L"), gone = P("gone"), cancelled = P("cx"), back = P("back", absent: true);
        var ws = Room(live, local, gone, cancelled, back);
        // Live has an accepted checkIn and a pending feedback, and local has a pending checkIn.
        // Only local's unsent attendance change keeps its own value in the merge.
        ws.Operations.Add(new() { ProductionId = "p1", AuditionId = "live", Kind = "checkIn", State = "accepted" });
        ws.Operations.Add(new() { ProductionId = "p1", AuditionId = "live", Kind = "feedback" });
        ws.Operations.Add(new() { ProductionId = "p1", AuditionId = "local", Kind = "checkIn" });
        // Gone is missing from the live list and cx comes back CANCELLED, so both leave the
        // roster. Back, marked absent locally, returns completed with check-in and check-out
        // times.
        RoomAttendance.ApplyAttendance(ws, "p1", Day, [P("live", "IN_PROGRESS", "C1"), P("local", "SCHEDULED"), P("cx", "CANCELLED"), P("back", "COMPLETED", "C2", "O2")]);
        Assert.Equal(("IN_PROGRESS", "C1"), (live.Status, live.CheckinTime));
        Assert.Equal("L", local.CheckinTime);
        Assert.Equal([true, true, false, false, true], new[] { live, local, gone, cancelled, back }.Select(p => p.IsOnRoster));
        Assert.Equal(("Done", "O2"), (back.Arrival, back.CheckoutTime));
    }

    [Fact]
    public void ConfirmationGoesOnlyToCheckInsOfTalentStillExpected()
    {
        var ws = Room(P("a"), P("gone", absent: true), P("out", checkin: "x", checkout: "y"));
        // Confirm defaults to true, so each case below changes one condition from the one positive
        // case.
        Operation Op(string who, string kind = "checkIn", bool? confirm = true) => new() { ProductionId = "p1", AuditionId = who, Kind = kind, ConfirmCheckIn = confirm };
        Assert.True(RoomAttendance.ShouldConfirm(Op("a"), ws));
        Assert.False(RoomAttendance.ShouldConfirm(Op("a", confirm: null), ws));
        Assert.False(RoomAttendance.ShouldConfirm(Op("a", "start"), ws));
        Assert.False(RoomAttendance.ShouldConfirm(Op("gone"), ws));
        // A person with both a check-in and a check-out time no longer gets a confirmation.
        Assert.False(RoomAttendance.ShouldConfirm(Op("out"), ws));
    }

    static (CastingApi, FakeLannetec) Api(object audition)
    {
        var fake = new FakeLannetec().On("GET /api/auditions/a1", new { data = audition });
        // Stubs the audition lookup, the staff check-in POST and the castings PUT that noShow
        // uses.
        fake.On("POST /api/session-sheets/staff-checkin/a1", new { }).On("PUT /api/castings/c1/auditions/a1", new { });
        return (new CastingApi(fake, accessToken: "token", owner: "owner-1"), fake);
    }

    /// <summary>
    /// Only checkIn asks for a confirmation. CreatedAt is Workspace.Now minus age, in seconds, as
    /// the checkinTime comparison below confirms.
    /// </summary>
    static Operation Op(string kind, double age = 0) => new() { OwnerId = "owner-1", ProductionId = "p1", AuditionId = "a1", Kind = kind, ConfirmCheckIn = kind == "checkIn", CreatedAt = Workspace.Now - age };

    [Fact]
    public async Task CheckInIsPostedWithConfirmationAndLateEventsCarryTheirTime()
    {
        var (api, fake) = Api(new { id = "a1", status = "SCHEDULED", castingId = "c1" });
        int writes = 0;
        await api.Deliver(Op("checkIn"), Room(P("a1")), null, () => writes++);
        var old = Op("checkIn", 300);
        // This operation is 300 seconds old and is sent as a late, offline-synced event.
        await api.Deliver(old, Room(P("a1")), null, () => writes++);
        var sent = fake.To("POST", "/api/session-sheets/staff-checkin/a1").Select(r => JsonNode.Parse(r.Body)!).ToList();
        Assert.Equal(2, writes);
        Assert.Equal("p1", fake.Requests[^1].Headers.GetValues("x-production-id").Single());
        Assert.True((bool)sent[0]["sendConfirmation"]!);
        Assert.Null(sent[0]["offlineSync"]);
        Assert.True((bool)sent[1]["offlineSync"]!);
        // checkinTime is parsed and turned into Unix milliseconds / 1000.0. It must match the
        // operation's CreatedAt within 0.01 seconds.
        Assert.Equal(old.CreatedAt, DateTimeOffset.Parse((string)sent[1]["checkinTime"]!).ToUnixTimeMilliseconds() / 1000.0, 0.01);
    }

    [Fact]
    public async Task EventAlreadyOnLannetecSendsNothing()
    {
        // The audition already has a check-in time, so Deliver only makes the GET. It never calls
        // the write callback.
        var (api, fake) = Api(new { id = "a1", status = "SCHEDULED", checkinTime = "t" });
        await api.Deliver(Op("checkIn"), Room(P("a1")), null, () => Assert.Fail("written"));
        Assert.Single(fake.Requests);
    }

    [Theory]
    [InlineData("checkIn", "WITHDRAWN", "")]
    [InlineData("start", "SCHEDULED", "")]
    [InlineData("noShow", "SCHEDULED", "t")]
    public async Task ChangedAuditionIsRefused(string kind, string status, string checkin)
    {
        var (api, fake) = Api(new { id = "a1", status, checkinTime = checkin, castingId = "c1" });
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.Deliver(Op(kind), Room(P("a1")), null, () => { }));
        Assert.Single(fake.Requests);
    }

    [Fact]
    public async Task NoShowGoesToTheCastingsAudition()
    {
        var (api, fake) = Api(new { id = "a1", status = "SCHEDULED", castingId = "c1" });
        await api.Deliver(Op("noShow"), Room(P("a1")), null, () => { });
        // The PUT path uses the castingId read from the audition, here c1.
        Assert.Equal("NO_SHOW", (string)JsonNode.Parse(fake.To("PUT", "/api/castings/c1/auditions/a1").Single().Body)!["status"]!);
    }

    [Fact]
    public void ScannedCodesFindTheirPerson()
    {
        // The id with a space and the token with a slash check that codes carry such characters
        // intact.
        Person a = P("a b", token: "tok/1"), plain = P("plain"), off = P("off", token: "t2", absent: true);
        Person[] people = [plain, a, off];
        // The desk code makes a full round trip through QR pixels before lookup.
        var qr = QrCodec.Encode(CheckInCode.Desk("p1", a.Id));
        Assert.Same(a, CheckInCode.Find(QrCodec.Decode(qr.Pixels, qr.Width, qr.Height)!, "p1", people));
        Assert.Same(a, CheckInCode.Find(CheckInCode.Phone(a)!, "p1", people));
        Assert.Null(CheckInCode.Phone(plain));
        // A desk code for p2 finds nobody in p1, and a roster-absent person's phone code finds
        // nobody.
        Assert.Null(CheckInCode.Find(CheckInCode.Desk("p2", a.Id), "p1", people));
        Assert.Null(CheckInCode.Find(CheckInCode.Phone(off)!, "p1", people));
    }

    [Fact]
    public void RemindersGoOnlyToExpectedTalentWithALink()
    {
        var keep = P("keep", token: "t");
        // Only keep has a link token, no check-in, a place on the roster and a status other than
        // NO_SHOW.
        Person[] people = [keep, P("none"), P("in", checkin: "x", token: "t"), P("off", token: "t", absent: true), P("ns", "NO_SHOW", token: "t")];
        Assert.Equal([keep], CheckInReminder.Candidates(people));
    }

    [Fact]
    public void CheckInContextRefusesAChangedOrLapsedSession()
    {
        var ws = Room(P("a"));
        // The captured context must keep matching the same owner, production, date and prepared
        // state.
        var context = CheckInContext.Capture(ws, "p1", Day);
        context.Validate(ws, "p1", Day);
        Assert.Throws<InvalidOperationException>(() => context.Validate(new Workspace { OwnerId = "owner-2" }, "p1", Day));
        Assert.Throws<InvalidOperationException>(() => context.Validate(ws, "p2", Day));
        Assert.Throws<InvalidOperationException>(() => context.Validate(ws, "p1", "2025-05-02"));
        ws.Days[0].PreparedAt = null;
        Assert.Throws<InvalidOperationException>(() => context.Validate(ws, "p1", Day));
        ws.Days[0].PreparedAt = Workspace.Now;
        // VerifiedAt four days (4 * 24 * 3600 seconds) in the past makes validation fail.
        ws.VerifiedAt = Workspace.Now - 4 * 24 * 3600;
        Assert.Throws<InvalidOperationException>(() => context.Validate(ws, "p1", Day));
    }
}
