/*
 * Checks the offline queue for evaluations and profile edits. Workspace.SaveEvaluation validates
 * an evaluation and queues a "feedback" operation before storing it. CastingApi.Deliver then POSTs
 * it once and PUTs later changes to the returned server id. ResolutionChoices offers only server
 * feedback identical to the local evaluation. HasUnresolvedPredecessor orders operations, and
 * RecoverQueue resets interrupted sends. Profile.Changes and EditorDrafts cover edits that are not
 * yet saved.
 */
using System.Text.Json.Nodes;

namespace EvraNex.Tests;

public class SyncTests
{
    /// <summary>
    /// There is one production and one day with only person a1, so an evaluation for any other
    /// audition is refused.
    /// </summary>
    static Workspace Roster() => new() { OwnerId = "owner-1", Productions = [new("p1", "Show", "Org", true)], Days = [new() { ProductionId = "p1", People = [new() { Id = "a1" }] }] };
    static Evaluation Rated(int rating, string notes = "Strong", string audition = "a1") => new() { ProductionId = "p1", AuditionId = audition, Rating = rating, Notes = notes, Strengths = ["voice", "timing"] };

    [Fact]
    public void EvaluationIsQueuedBeforeItIsStored()
    {
        var ws = Roster();
        // 5000 note characters are accepted; the loop below shows that 5001 are refused.
        var e = Rated(5, new string('n', 5000));
        ws.SaveEvaluation(e);
        var op = Assert.Single(ws.Operations);
        Assert.Equal(("feedback", e.Id, "owner-1", "a1"), (op.Kind, op.EntityId, op.OwnerId, op.AuditionId));
        Assert.Same(e, Assert.Single(ws.Evaluations));
        // Ratings 0 and 6 fall outside the accepted range, as do 5001 note characters and an
        // audition not on the roster. None of these may add an evaluation or an operation.
        foreach (var bad in new[] { Rated(0), Rated(6), Rated(3, new string('n', 5001)), Rated(3, audition: "a2") })
            Assert.Throws<InvalidOperationException>(() => ws.SaveEvaluation(bad));
        Assert.Single(ws.Evaluations);
        Assert.Single(ws.Operations);
    }

    static (Workspace, Evaluation, Operation, FakeLannetec, CastingApi) Feedback(object audition)
    {
        var ws = Roster();
        var e = Rated(4);
        ws.SaveEvaluation(e);
        var fake = new FakeLannetec().On("GET /api/auditions/a1", audition);
        return (ws, e, ws.Operations[0], fake, new CastingApi(fake, "token", "owner-1"));
    }

    [Fact]
    public async Task FeedbackIsPostedOnceThenReplaced()
    {
        // The audition response is wrapped in data, and the POST must return a data.id for Deliver
        // to return it.
        var (ws, e, op, fake, api) = Feedback(new { data = new { id = "a1" } });
        fake.On("POST /api/auditions/a1/feedback", new { data = new { id = "f1" } }).On("PUT /api/auditions/a1/feedback/f1", new { id = "f1" });
        Assert.Equal("f1", await api.Deliver(op, ws, null, () => { }));
        var body = JsonNode.Parse(Assert.Single(fake.To("POST", "/api/auditions/a1/feedback")).Body)!;
        Assert.Equal((4, "Strong", "PERFORMANCE", "[\"voice\",\"timing\"]"), ((int)body["rating"]!, (string)body["notes"]!, (string)body["category"]!, body["strengths"]!.ToJsonString()));

        // With a known server id, even an interrupted earlier write is resent as a PUT to that id
        // and not as a new POST.
        e.ServerId = "f1";
        op.WriteStarted = true;
        Assert.Equal("f1", await api.Deliver(op, ws, null, () => { }));
        Assert.Single(fake.To("PUT", "/api/auditions/a1/feedback/f1"));
        Assert.Single(fake.To("POST", "/api/auditions/a1/feedback"));
    }

    [Fact]
    public async Task FeedbackWithoutAProvenIdIsRefused()
    {
        var (ws, _, op, fake, api) = Feedback(new { id = "a1" });
        fake.On("POST /api/auditions/a1/feedback", new { data = new { saved = true } });
        // Write started but no server id known, so Deliver refuses rather than risk a duplicate
        // POST.
        op.WriteStarted = true;
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.Deliver(op, ws, null, () => { }));
        Assert.Empty(fake.To("POST", "/api/auditions/a1/feedback"));
        op.WriteStarted = null;
        // A POST response with no id cannot prove the save, so it is rejected as invalid data.
        await Assert.ThrowsAsync<InvalidDataException>(() => api.Deliver(op, ws, null, () => { }));
    }

    static object Server(string id, string userId = "owner-1", int rating = 4, string notes = "Strong", string category = "PERFORMANCE", string[]? strengths = null) =>
        new { id, userId, rating, notes, category, strengths = strengths ?? ["timing", "voice"], createdAt = "2025-01-01" };

    [Fact]
    public async Task OnlyAnIdenticalSavedEvaluationIsOfferedForResolution()
    {
        // x1 to x6 each differ in one field: another user, the rating, a trailing space in the
        // notes, the category, fewer strengths, or one extra strength.
        var (ws, _, op, _, api) = Feedback(new { data = new { id = "a1", feedback = new[] {
            Server("x1", userId: "owner-2"), Server("x2", rating: 5), Server("x3", notes: "Strong "), Server("x4", category: "TECHNICAL"),
            Server("x5", strengths: ["voice"]), Server("x6", strengths: ["voice", "timing", "range"]), Server("f1") } } });
        Assert.Equal([new("f1", "2025-01-01")], await api.ResolutionChoices(op, ws));
    }

    [Fact]
    public void OperationsWaitOnlyOnTheirUnacceptedPredecessors()
    {
        var ws = new Workspace();
        // Each operation is appended to ws.Operations, so list position also orders operations
        // with equal CreatedAt.
        Operation Op(string kind, double at, string audition = "a1") { var o = new Operation { ProductionId = "p1", AuditionId = audition, Kind = kind, CreatedAt = at }; ws.Operations.Add(o); return o; }
        var feedback = Op("feedback", 1);
        var checkIn = Op("checkIn", 2);
        var start = Op("start", 3);
        var later = Op("feedback", 4);
        Assert.False(ws.HasUnresolvedPredecessor(feedback));
        Assert.False(ws.HasUnresolvedPredecessor(checkIn));
        // Start must wait for the unaccepted checkIn of the same audition, while checkIn does not
        // wait for the earlier feedback.
        Assert.True(ws.HasUnresolvedPredecessor(start));
        Assert.True(ws.HasUnresolvedPredecessor(later));
        checkIn.State = "accepted";
        Assert.False(ws.HasUnresolvedPredecessor(start));
        // Both have CreatedAt 9, yet only the later-added start waits, so ties follow list order.
        var first = Op("checkIn", 9, "a2");
        var second = Op("start", 9, "a2");
        Assert.False(ws.HasUnresolvedPredecessor(first));
        Assert.True(ws.HasUnresolvedPredecessor(second));
    }

    [Fact]
    public void InterruptedSendReturnsToPending()
    {
        var ws = new Workspace { Operations = [new() { State = "sending" }, new() { State = "accepted" }] };
        // An operation caught in "sending" goes back to "pending" with an "Interrupted…" message,
        // and accepted operations stay as they are.
        ws.RecoverQueue();
        Assert.Equal(("pending", "accepted"), (ws.Operations[0].State, ws.Operations[1].State));
        Assert.StartsWith("Interrupted", ws.Operations[0].Message);
    }

    [Fact]
    public void ProfileChangesAreTrimmedAndValidated()
    {
        var original = new Profile { FirstName = "Ann", LastName = "Lee", Email = "a@x.io", Phone = "555 0100" };
        var edited = Json.Clone(original);
        (edited.FirstName, edited.Email, edited.Phone, edited.Department) = (" Anna ", "b@x.io", " 555 0100 ", "Casting");
        // Only trimmed values that actually changed appear, keyed in camelCase. The
        // whitespace-only phone edit is not a change, and the email edit does not appear either.
        Assert.Equal(new Dictionary<string, string> { ["firstName"] = "Anna", ["department"] = "Casting" }, edited.Changes(original));
        // Each edit must be refused: a blank last name, a phone with no digits, a malformed
        // emergency email, or a position over 200 characters.
        foreach (var change in new Action<Profile>[] { p => p.LastName = " ", p => p.Phone = "call me", p => p.EmergencyContactEmail = "nobody", p => p.Position = new string('x', 201) })
        {
            var p = Json.Clone(original);
            change(p);
            Assert.Throws<InvalidOperationException>(() => p.Changes(original));
        }
    }

    [Fact]
    public void DraftsBelongToOneAccountAndCopyTheSeedOnce()
    {
        var drafts = new EditorDrafts();
        var draft = drafts.Evaluation("owner-1", "p1", "a1");
        draft.Rating = 3;
        // Drafts are keyed by owner, production and audition, so the same object comes back with
        // its edits.
        Assert.Same(draft, drafts.Evaluation("owner-1", "p1", "a1"));
        var seed = new Profile { FirstName = "Ann" };
        var profile = drafts.Profile("owner-1", seed);
        profile.FirstName = "Edited";
        // The profile draft is a copy, so editing it leaves the seed unchanged. A later seed for
        // the same owner is ignored.
        Assert.Equal("Ann", seed.FirstName);
        Assert.Same(profile, drafts.Profile("owner-1", new Profile { FirstName = "Later" }));
        // Another owner gets a fresh evaluation draft with Rating 0 and a profile draft copied
        // from the seed.
        Assert.Equal(0, drafts.Evaluation("owner-2", "p1", "a1").Rating);
        Assert.Equal("Ann", drafts.Profile("owner-2", seed).FirstName);
    }
}
