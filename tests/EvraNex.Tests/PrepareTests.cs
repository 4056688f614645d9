/*
 * Checks how a session day is prepared and merged. Prepare runs against the fake service and must
 * save the roster, scripts and recordings encrypted in a vault under a per-test temp directory,
 * and a failed download must roll back only what that call saved. MergePreparedDay must keep
 * unsent attendance and people with local work. AssetPolicy must resolve addresses and decide
 * which ones get credentials. Dispose deletes each test's directory, and the fake handler's
 * request log backs the header and reuse asserts.
 */
using System.Net;

namespace EvraNex.Tests;

public class PrepareTests : IDisposable
{
    const string Cdn = "https://cdn.castingsuite.example/";
    readonly string root = Path.Combine(Path.GetTempPath(), "prepare-" + Guid.NewGuid());
    readonly Vault vault;
    readonly FakeLannetec lannetec = new();
    /// <summary>
    /// Each path and video flag the api hands to its file check, in call order.
    /// </summary>
    readonly List<(string, bool)> validated = [];
    readonly CastingApi api;

    public PrepareTests()
    {
        vault = new Vault("owner-1", root, new byte[32]);
        api = new CastingApi(lannetec, accessToken: "token", owner: "owner-1", validateFile: (path, video) => { validated.Add((path, video)); return Task.CompletedTask; });
    }

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Decrypts a vault entry through a temporary file and deletes that file once its bytes are
    /// read.
    /// </summary>
    byte[] Plain(string id)
    {
        string target = Path.GetTempFileName();
        vault.DecryptMedia(id, target);
        var bytes = File.ReadAllBytes(target);
        File.Delete(target);
        return bytes;
    }

    static object Roster(params object[] rows) => new { auditions = rows };
    static object Video(string id, string url) => new { id, url, duration = 12.5 };

    [Fact]
    public async Task PrepareSavesRosterScriptsAndRecordingsEncrypted()
    {
        byte[] pdf = [1, 2, 3], mp4 = [4, 5, 6, 7], mov = [8, 9];
        // Of the five rows, the cancelled, withdrawn and rescheduled ones must not reach the saved
        // day.
        lannetec.On("GET /api/session-sheets/by-date/2025-05-01", Roster(
                new { id = "a1", status = "SCHEDULED", role = "Lead", checkinToken = "tok1", talent = new { firstName = "Ada", lastName = "Lane" } },
                new { id = "x1", status = "CANCELLED" }, new { id = "x2", status = "WITHDRAWN" }, new { id = "x3", status = "RESCHEDULED" },
                new { id = "a5", status = "SCHEDULED", talent = new { firstName = "Bo", lastName = "Li" } }))
            .On("GET /api/auditions/a1", new { data = new {
                castingId = "c1",
                casting = new { id = "other", sides = "General", selfTapeRequirements = new object[] {
                    new { title = "Scene 1", sceneDetails = "Enter left", sidesUrl = Cdn + "x.pdf" },
                    new { title = "Old", sceneDetails = "Cut", isActive = false, sidesUrl = Cdn + "old.pdf" } } },
                selfTapeSubmissions = new[] { new { id = "s1", videos = new[] { Video("v1", "/uploads/v.mp4"), Video("v2", Cdn + "v2.mov") } } } } })
            .On("GET /api/auditions/a5", new { casting = new { id = "c5" }, selfTapeSubmissions = new[] { new { id = "s5", videos = new[] { Video("v9", Cdn + "reused.mp4") } } } })
            .On("GET " + Cdn + "x.pdf", _ => FakeLannetec.Bytes(pdf, "application/pdf"))
            .On("GET https://api.castingsuite.example/uploads/v.mp4", _ => FakeLannetec.Bytes(mp4, "video/mp4"))
            .On("GET " + Cdn + "v2.mov", _ => FakeLannetec.Bytes(mov, "video/quicktime"));
        // Already refers to submission s5 video v9, so that recording must not be fetched again.
        var existing = new Take { ProductionId = "p1", AuditionId = "a5", DownloadReference = "s5:v9" };

        var saved = (await api.Prepare("p1", "2025-05-01", vault, [existing], _ => { }))!;

        Assert.Equal(["a1", "a5"], saved.Day.People.Select(p => p.Id));
        var ada = saved.Day.People[0];
        // The casting's sides come first, then the active requirement's title and details; the
        // inactive one is left out.
        Assert.Equal("General\n\n————————\n\nScene 1\n\nEnter left", ada.Sides);
        // a1 has castingId, which wins over casting.id, while a5 has only casting.id.
        Assert.Equal(("c1", "c5", "tok1"), (ada.CastingId, saved.Day.People[1].CastingId, ada.CheckinToken));
        var document = Assert.Single(ada.Documents);
        Assert.EndsWith(".pdf", document.FileName);
        Assert.Equal(pdf, Plain(document.Id));
        var first = saved.Takes.Single(t => t.DownloadReference == "s1:v1");
        var second = saved.Takes.Single(t => t.DownloadReference == "s1:v2");
        Assert.EndsWith(".mp4", first.FileName);
        Assert.EndsWith(".mov", second.FileName);
        Assert.Equal(mp4, Plain(first.Id));
        Assert.Equal(mov, Plain(second.Id));

        Assert.Contains(existing, saved.Takes);
        // Only the three files this call wrote count as new; the reused take is not among them.
        Assert.Equal(new[] { document.Id, first.Id, second.Id }.Order(), saved.NewMediaIds.Order());
        Assert.Empty(lannetec.To("GET", "/reused.mp4"));

        // The relative upload resolves to the API origin and so carries the bearer token, while
        // storage-host requests carry none.
        Assert.Equal("Bearer token", lannetec.To("GET", "/uploads/v.mp4").Single().Headers.Authorization?.ToString());
        Assert.All(lannetec.Requests.Where(r => r.Uri.Host == "cdn.castingsuite.example"), r => Assert.Null(r.Headers.Authorization));
        // One check for the script, then one for each of the two videos.
        Assert.Equal([false, true, true], validated.Select(v => v.Item2));
        Assert.Empty(Directory.GetFiles(root, "download-*"));
    }

    [Fact]
    public async Task FailedDownloadRemovesOnlyTheMediaThisPrepareSaved()
    {
        // A take already in the vault before Prepare runs; the failure must not touch it.
        var existing = new Take { ProductionId = "p1", AuditionId = "a1", DownloadReference = "s1:v0" };
        string source = Path.Combine(root, "existing.bin");
        File.WriteAllBytes(source, [1]);
        vault.EncryptMedia(source, existing.Id);
        int before = 0;
        // The third video answers 500, and the handler counts take directories at that moment.
        lannetec.On("GET /api/session-sheets/by-date/2025-05-01", Roster(new { id = "a1", status = "SCHEDULED" }))
            .On("GET /api/auditions/a1", new {
                casting = new { selfTapeRequirements = new[] { new { title = "S", sidesUrl = Cdn + "x.pdf" } } },
                selfTapeSubmissions = new[] { new { id = "s1", videos = new[] { Video("v0", Cdn + "old.mp4"), Video("v1", Cdn + "ok.mp4"), Video("v2", Cdn + "bad.mp4") } } } })
            .On("GET " + Cdn + "x.pdf", _ => FakeLannetec.Bytes([1], "application/pdf"))
            .On("GET " + Cdn + "ok.mp4", _ => FakeLannetec.Bytes([2], "video/mp4"))
            .On("GET " + Cdn + "bad.mp4", _ => { before = Directory.GetDirectories(root, "take-*").Length; return new HttpResponseMessage(HttpStatusCode.InternalServerError); });

        var error = await Assert.ThrowsAsync<ApiException>(() => api.Prepare("p1", "2025-05-01", vault, [existing], _ => { }));

        Assert.Equal(500, error.Status);
        // Three take directories exist while the failing download is answered; after the throw
        // only the existing take's directory is left.
        Assert.Equal(3, before);
        Assert.Equal([Path.Combine(root, "take-" + existing.Id)], Directory.GetDirectories(root, "take-*"));
    }

    [Fact]
    public void MergeKeepsUnsentAttendanceAndPeopleWithLocalWork()
    {
        static Person P(string id, params string[] docs) => new() { Id = id, Status = "SCHEDULED", Documents = docs.Select(d => new SavedDocument(d, "", "")).ToList() };
        // p1 has an unsent checkIn below, so its arrival must survive the merge; p7's checkIn is
        // accepted, so the prepared roster wins for it.
        var arrived = P("p1", "keep", "gone1");
        arrived.CheckinTime = "09:00"; arrived.Status = "IN_PROGRESS";
        var sent = P("p7");
        sent.CheckinTime = "08:00";
        var workspace = new Workspace
        {
            Days = [new SessionDay { ProductionId = "prod", Date = "d", People = [arrived, sent, P("eval", "held"), P("take"), P("op"), P("none", "gone2")] }],
            Evaluations = [new Evaluation { ProductionId = "prod", AuditionId = "eval" }],
            Takes = [new Take { ProductionId = "prod", AuditionId = "take" }],
            Operations = [new Operation { ProductionId = "prod", AuditionId = "p1", Kind = "checkIn" },
                new Operation { ProductionId = "prod", AuditionId = "p7", Kind = "checkIn", State = "accepted" },
                new Operation { ProductionId = "prod", AuditionId = "op", Kind = "feedback" }],
        };

        // The new roster lists p1, p7 and new. Of the people it drops, eval, take and op each have
        // an evaluation, take or operation and are kept, appended after the new rows; none has no
        // work and is removed. op's feedback operation is not an attendance kind, yet it still
        // counts as work.
        var obsolete = SessionRefresh.MergePreparedDay(workspace, new SessionDay { ProductionId = "prod", Date = "d", People = [P("p1", "keep"), P("p7"), P("new")] });

        var day = Assert.Single(workspace.Days);
        Assert.Equal(["p1", "p7", "new", "eval", "take", "op"], day.People.Select(p => p.Id));
        Assert.Equal(("09:00", "IN_PROGRESS"), (day.People[0].CheckinTime, day.People[0].Status));
        // p7 takes the prepared day's empty check-in time because its only operation was accepted.
        Assert.Equal("", day.People[1].CheckinTime);
        Assert.All(day.People.Skip(3), p => Assert.True(p.RosterAbsent));
        Assert.Null(day.People[2].RosterAbsent);
        // The old documents were keep, gone1, held and gone2; keep stays on p1 and held on the
        // re-added eval, so only gone1 and gone2 are reported.
        Assert.Equal(["gone1", "gone2"], obsolete.Order());
    }

    [Fact]
    public void AssetsResolveOnHttpsAndOnlyTheApiOriginAuthenticates()
    {
        var origin = new Uri(CastingEnvironment.ApiBase);
        var relative = AssetPolicy.Address("/uploads/a.pdf", origin);
        Assert.Equal("https://api.castingsuite.example/uploads/a.pdf", relative.ToString());
        Assert.True(AssetPolicy.Authenticates(relative, origin));
        var cdn = AssetPolicy.Address(Cdn + "a.pdf", origin);
        Assert.Equal(Cdn + "a.pdf", cdn.ToString());
        Assert.False(AssetPolicy.Authenticates(cdn, origin));
        // A scheme-relative address inherits https from the origin but names another host, so it
        // resolves but gets no credentials.
        Assert.False(AssetPolicy.Authenticates(AssetPolicy.Address("//other.example/x", origin), origin));
        // Plain http is refused outright, whatever the host.
        Assert.Throws<InvalidDataException>(() => AssetPolicy.Address("http://cdn.castingsuite.example/a.pdf", origin));
    }
}
