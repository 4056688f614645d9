/*
 * Signs an account in to a casting service's JSON API, then reads the account, its productions and
 * session days and writes queued feedback, recordings and attendance back. Every public entry
 * point captures Epoch and compares it after each await; Reset bumps it and cancels the shared
 * session token, so work begun for one account throws or returns null instead of finishing under
 * another. Request makes sure a bearer token exists through Refresh, sends through Send and
 * Decode, and retries once after a 401. Admit records Owner, and ResolutionChoices and Deliver
 * refuse to act until Owner matches the workspace owner. Prepare and Download store media
 * encrypted in a Vault, and Upload decrypts a take to a scratch file before posting it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using EvraNex.Core;

namespace EvraNex;

// Client for LANNETEC's casting API: bearer auth with refresh-token rotation, bounded responses and
// owner/epoch bound requests and session preparation.
internal sealed partial class CastingApi
{
    /// <summary>
    /// Root that Address appends API paths to and that AssetPolicy resolves asset addresses
    /// against.
    /// </summary>
    private const string Base = CastingEnvironment.ApiBase;
    /// <summary>
    /// Shared client with no overall timeout; each call sets its own deadline through a token
    /// linked to session: 25 seconds for JSON, 6 for photos, 2 or 30 minutes for downloads, 10 for
    /// uploads.
    /// </summary>
    private readonly HttpClient http;
    /// <summary>
    /// Called with the plain downloaded file path and whether it is a video; it is awaited before
    /// encryption, so a throw aborts the download.
    /// </summary>
    private readonly Func<string, bool, Task> validateFile;
    /// <summary>
    /// Called for videos with the plain path, the media id and the vault; any failure is ignored.
    /// </summary>
    private readonly Func<string, string, Vault?, Task> thumbnail;
    /// <summary>
    /// Turns raw image bytes into the stored form; when it is null Photo returns null at once, and
    /// results over 256 KiB are discarded.
    /// </summary>
    private readonly Func<byte[], Task<byte[]?>> normalizePhoto;
    /// <summary>
    /// Lets only one refresh run at a time, so requests that hit a 401 together do not each spend
    /// the same refresh token.
    /// </summary>
    private readonly SemaphoreSlim refreshLock = new(1, 1);
    /// <summary>
    /// Every timeout source is linked to this token, so Reset cancelling it aborts all pending HTTP
    /// work of the previous account.
    /// </summary>
    private CancellationTokenSource session = new();
    /// <summary>
    /// Current bearer token; null makes Request refresh before sending.
    /// </summary>
    private string? access;
    /// <summary>
    /// Generation number of the signed-in account, raised only by Reset.
    /// </summary>
    public int Epoch { get; private set; }
    /// <summary>
    /// Account id confirmed by Admit, or supplied to the constructor.
    /// </summary>
    public string? Owner { get; set; }

    /// <summary>
    /// Tokens and owner may be supplied up front; with no access token the first Request reads the
    /// stored refresh token.
    /// </summary>
    public CastingApi(HttpMessageHandler? handler = null, string? accessToken = null, string? owner = null,
        Func<string, bool, Task>? validateFile = null, Func<string, string, Vault?, Task>? thumbnail = null,
        Func<byte[], Task<byte[]?>>? normalizePhoto = null)
    {
        // Redirects and cookies are off, so a 3xx reply is not a success status and Decode turns
        // it into an ApiException instead of following it.
        var h = handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        http = new HttpClient(h) { Timeout = Timeout.InfiniteTimeSpan };
        // The three callbacks are stored even when null; Photo and Download check only
        // normalizePhoto and thumbnail for null.
        access = accessToken; Owner = owner; this.validateFile = validateFile!; this.thumbnail = thumbnail!; this.normalizePhoto = normalizePhoto!;
    }

    /// <summary>
    /// Raising Epoch before cancelling makes every awaiting call that wakes on the cancellation
    /// also see the changed epoch; the replacement source serves the next account.
    /// </summary>
    public void Reset() { Epoch++; access = null; Owner = null; session.Cancel(); session.Dispose(); session = new(); }

    /// <summary>
    /// The epoch is captured before the secret write so an account change during the write is
    /// detected afterwards.
    /// </summary>
    public async Task AcceptTokens(JsonNode result)
    {
        int epoch = Epoch;
        // Both tokens must be non-empty; the server's message is shown when it sent one, otherwise
        // a generic sign-in error.
        if (Node.Text(result, "token").Length == 0 || Node.Text(result, "refreshToken").Length == 0)
            throw new InvalidDataException(Node.Text(result, "message").Length > 0 ? Node.Text(result, "message") : "LANNETEC could not complete sign-in. Please try again.");
        // The refresh token is saved before the access token is set, so a new access token is
        // never in use while its rotated refresh token is unsaved; the callback reports whether
        // the captured epoch still holds.
        await Secrets.Write("refresh", Encoding.UTF8.GetBytes(Node.Text(result, "refreshToken")), () => epoch == Epoch);
        if (epoch != Epoch) throw new InvalidOperationException("The signed-in account changed.");
        access = Node.Text(result, "token");
    }

    /// <summary>
    /// Posts without a bearer header and without the 401 retry, which is what the refresh call
    /// itself needs.
    /// </summary>
    public Task<JsonNode> Anonymous(string path, object body) => Send(path, null, "POST", body, anonymous: true);

    /// <summary>
    /// Example: two requests fail with token A; the first refreshes to B, the second then finds
    /// access differs from its captured A and returns without a second rotation.
    /// </summary>
    private async Task Refresh()
    {
        int epoch = Epoch;
        string? previous = access;
        // Waiting on the session token lets Reset release callers queued behind a slow refresh.
        await refreshLock.WaitAsync(session.Token);
        try
        {
            if (epoch != Epoch) throw new InvalidOperationException("The signed-in account changed.");
            if (access != previous && access is not null) return;
            // With no stored refresh token the user must sign in again.
            byte[] token = await Secrets.Read("refresh") ?? throw new InvalidOperationException("Connect and sign in again. Saved work remains on this device.");
            if (epoch != Epoch) throw new InvalidOperationException("The signed-in account changed.");
            // The refresh goes out anonymously, and AcceptTokens stores the new pair under the
            // same epoch check.
            var result = await Anonymous("/auth/refresh", new { refreshToken = Encoding.UTF8.GetString(token) });
            await AcceptTokens(result);
        }
        finally { refreshLock.Release(); }
    }

    /// <summary>
    /// Sends with the current token and retries at most once: a 401 triggers one Refresh and one
    /// resend, and a second 401 reaches the caller as ApiException.
    /// </summary>
    public async Task<JsonNode> Request(string path, string? production = null, string method = "GET", object? body = null)
    {
        int epoch = Epoch;
        if (access is null) await Refresh();
        if (epoch != Epoch) throw new InvalidOperationException("The signed-in account changed.");
        // The epoch is checked both before and after the refresh, so a retry never carries a token
        // obtained for a different account.
        try { return await Send(path, production, method, body); }
        catch (ApiException e) when (e.Status == 401) { if (epoch != Epoch) throw new InvalidOperationException("The signed-in account changed."); await Refresh(); if (epoch != Epoch) throw new InvalidOperationException("The signed-in account changed."); return await Send(path, production, method, body); }
    }

    /// <summary>
    /// Rejects paths that do not begin with exactly one slash, contain "..", or contain a
    /// backslash; for example "//other/x" and "/a/../b" both throw before any request is built.
    /// </summary>
    private static Uri Address(string path)
    {
        if (!path.StartsWith('/') || path.StartsWith("//") || path.Contains("..") || path.Contains('\\')) throw new InvalidDataException("Invalid API path.");
        return new Uri(Base + path);
    }

    /// <summary>
    /// Builds one JSON request, adding the bearer token only when not anonymous and a token exists.
    /// </summary>
    private async Task<JsonNode> Send(string path, string? production, string method, object? body, bool anonymous = false)
    {
        int epoch = Epoch;
        using var request = new HttpRequestMessage(new HttpMethod(method), Address(path));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Only the two authentication endpoints carry the web Origin header.
        if (path is "/webauthn/authenticate/begin" or "/webauthn/authenticate/complete") request.Headers.Add("Origin", CastingEnvironment.WebOrigin);
        if (!anonymous && access is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
        if (production is not null)
        {
            // Null means the production header is omitted; an empty string is refused rather than
            // sent.
            if (production.Length == 0)
                throw new InvalidDataException("Production is required.");
            request.Headers.Add("x-production-id", production);
        }
        // The body is serialized with the shared Json.Options and sent as UTF-8 JSON.
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body, Json.Options), Encoding.UTF8, "application/json");
        // The 25-second deadline covers both sending and reading the body, since the same token is
        // passed to Decode.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(25));
        using var response = await http.SendAsync(request, timeout.Token);
        // A response that arrives after an account change is discarded unread.
        if (epoch != Epoch) throw new InvalidOperationException("The signed-in account changed.");
        var result = await Decode(response, timeout.Token);
        if (epoch != Epoch) throw new InvalidOperationException("The signed-in account changed.");
        return result;
    }

    /// <summary>
    /// Reads the whole body as text and tolerates invalid JSON: a successful reply then yields an
    /// empty object.
    /// </summary>
    private static async Task<JsonNode> Decode(HttpResponseMessage response, CancellationToken token)
    {
        string raw = await response.Content.ReadAsStringAsync(token);
        JsonNode? data = null;
        try { data = JsonNode.Parse(raw); } catch (JsonException) { }
        if (!response.IsSuccessStatusCode)
        {
            // On failure the error text comes from "message", then "error"; a 403 with no usable
            // body becomes "…refused the request (403).", and long server text is cut to 600
            // characters.
            string message = Node.Text(data, "message"); if (message.Length == 0) message = Node.Text(data, "error");
            throw new ApiException((int)response.StatusCode, message.Length == 0 ? $"LANNETEC refused the request ({(int)response.StatusCode})." : message[..Math.Min(600, message.Length)]);
        }
        return data ?? new JsonObject();
    }

    // Organization logos are best-effort and do not weaken account/production admission.
    public async Task<(string owner, Profile profile, List<Production> productions)> Admit()
    {
        // The epoch is captured once so every production admitted in the loop belongs to the same
        // account.
        int epoch = Epoch;
        var account = await Request("/auth/me");
        // Accepts the user either wrapped under "user" or as the top-level object; both id and
        // email must be present.
        var me = account["user"] as JsonObject ?? account;
        string owner = Node.Text(me, "id");
        if (owner.Length == 0 || Node.Text(me, "email").Length == 0) throw new InvalidDataException("LANNETEC could not verify this account.");
        // A preset Owner must match the id the server reports.
        if (Owner is not null && Owner != owner) throw new InvalidOperationException("The signed-in account changed.");
        // The portrait download starts now and runs alongside the production requests; it is
        // awaited only after they finish.
        var portraitTask = Photo(Node.Text(me, "avatar"));
        var productions = new List<Production>();
        var productionResponse = await Request("/productions");
        // Rows are admitted four at a time in parallel: ten rows run as batches of 4, 4 and 2;
        // rows that yield null are dropped.
        foreach (var batch in Node.Rows(productionResponse).Chunk(4))
        {
            if (epoch != Epoch) throw new InvalidOperationException("The signed-in account changed.");
            var admitted = await Task.WhenAll(batch.Select(row => AdmitProduction(row, epoch)));
            productions.AddRange(admitted.OfType<Production>());
        }
        var profile = ReadProfile(me);
        profile.PhotoData = await portraitTask;
        if (epoch != Epoch) throw new InvalidOperationException("The signed-in account changed.");
        // Owner is set only after everything succeeded under the same epoch.
        Owner = owner;
        // When an id appears more than once only the first is kept, then the list is sorted by
        // name.
        return (owner, profile, productions.DistinctBy(p => p.Id).OrderBy(p => p.Name).ToList());
    }

    /// <summary>
    /// Returns null for rows without an id, ids beginning "marketplace", or rows marked inactive
    /// that are not archived; an inactive but archived row is kept.
    /// </summary>
    private async Task<Production?> AdmitProduction(JsonNode row, int epoch)
    {
        string id = Node.Text(row, "id");
        if (id.Length == 0 || id.StartsWith("marketplace") || (Node.Bool(row, "isActive") == false && Node.Bool(row, "isArchived") != true)) return null;
        // A listed CAN_VIEW_CASTING permission makes the production visible and CAN_EDIT_CASTING
        // makes it editable.
        var perms = Node.Rows(row["permissions"]).Select(x => x.GetValue<string>()).ToList();
        bool visible = perms.Contains("CAN_VIEW_CASTING"), canEdit = perms.Contains("CAN_EDIT_CASTING");
        // With no permissions listed, access is probed: if the session-dates read succeeds the
        // production is visible, and editing needs an ADMIN or SUPER_ADMIN role or
        // CAN_EDIT_CASTING among the user's production permissions.
        if (perms.Count == 0) try
        {
            await Request($"/session-sheets/dates", id);
            visible = true;
            var personal = await Request($"/role-permissions/user-permissions?productionId={Uri.EscapeDataString(id)}", id);
            string[] adminRoles = ["ADMIN", "SUPER_ADMIN"];
            canEdit = adminRoles.Contains(Node.Text(personal, "role")) || Node.Rows(personal["productionPermissions"]).Any(x => x.GetValue<string>() == "CAN_EDIT_CASTING");
        }
        catch (ApiException e) when (e.Status is 400 or 403 or 404) { if (!visible) return null; }
        // A 400, 403 or 404 on the first probe leaves the production hidden; on the second probe
        // it keeps the production read-only. Other errors propagate and fail the whole Admit.
        if (!visible) return null;
        if (epoch != Epoch) throw new InvalidOperationException("The signed-in account changed.");
        // The organization logo is fetched with this production's header, and a failed logo leaves
        // it null without rejecting the production.
        var item = new Production(id, Node.Text(row, "name"), Node.Text(row["organization"], "name"), canEdit) { OrganizationLogo = await Photo(Node.Text(row["organization"], "logo"), id) };
        if (epoch != Epoch) throw new InvalidOperationException("The signed-in account changed.");
        return item;
    }

    public static Profile ReadProfile(JsonNode? node)
    {
        // Fields are read from the unwrapped node, so wrapped and bare profile replies fill it the
        // same way.
        node = Node.Unwrap(node);
        return new()
        {
            FirstName = Node.Text(node,"firstName"), LastName = Node.Text(node,"lastName"), Email = Node.Text(node,"email"),
            Phone = Node.Text(node,"phone"), AlternatePhone = Node.Text(node,"alternatePhone"), Position = Node.Text(node,"position"), Department = Node.Text(node,"department"),
            EmergencyContactName = Node.Text(node,"emergencyContactName"), EmergencyContactPhone = Node.Text(node,"emergencyContactPhone"), EmergencyContactEmail = Node.Text(node,"emergencyContactEmail"), EmergencyContactRelation = Node.Text(node,"emergencyContactRelation")
        };
    }

    // Bounded, best-effort image assets. Auth is sent only where the asset policy allows it.
    public async Task<byte[]?> Photo(string raw, string? production = null)
    {
        // Empty references and a missing normalizer give null without a request.
        if (raw.Length == 0 || normalizePhoto is null) return null;
        int epoch = Epoch;
        try
        {
            // Relative asset references resolve against the API base.
            var address = AssetPolicy.Address(raw, new Uri(Base));
            using var request = new HttpRequestMessage(HttpMethod.Get, address);
            // Bearer and production headers go only to addresses the policy marks as
            // authenticated; other hosts receive a bare request.
            if (AssetPolicy.Authenticates(address, new Uri(Base))) { request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access); if (production is not null) request.Headers.Add("x-production-id", production); }
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(6));
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            // A declared length over 4 MiB is refused before reading; when no length is sent, the
            // loop below enforces the same cap.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 4 * 1024 * 1024) return null;
            await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var bytes = new MemoryStream();
            var buffer = new byte[32 * 1024];
            int read;
            while ((read = await input.ReadAsync(buffer, timeout.Token)) > 0)
            {
                // Stops as soon as the next chunk would pass 4,194,304 bytes, so at most the cap
                // is ever buffered.
                if (bytes.Length + read > 4 * 1024 * 1024) return null;
                bytes.Write(buffer, 0, read);
            }
            // An account change during the download drops the image before it is normalized.
            if (epoch != Epoch) return null;
            var normalized = await normalizePhoto(bytes.ToArray());
            // The normalized image must also fit in 262,144 bytes; any failure, including
            // cancellation by Reset, yields null through the catch.
            return epoch == Epoch && normalized is not null && normalized.Length <= 256 * 1024 ? normalized : null;
        }
        catch { return null; }
    }

    // Re-downloading a cancelled prepare resumes instead of duplicating. Partial media is removed.
    public async Task<PreparedSession?> Prepare(string production, string date, Vault? vault, List<Take> existingTakes, Action<string> progress)
    {
        // The date must be exactly four-digit year, two-digit month and two-digit day; a month
        // written without a leading zero is refused.
        if (!DateOnly.TryParseExact(date, "yyyy-MM-dd", out _)) throw new InvalidDataException("Choose a valid session date.");
        var roster = await Request($"/session-sheets/by-date/{date}", production);
        // A reply without an "auditions" array is refused rather than treated as an empty day.
        if (roster["auditions"] is not JsonArray) throw new InvalidDataException("LANNETEC did not return a session roster.");
        var day = new SessionDay { ProductionId = production, Date = date };
        // Every new media id is recorded before its download starts; committed becomes true only
        // after the last person, so any throw removes all of them from the vault.
        var downloaded = new List<string>(); var takes = new List<Take>(); bool committed = false;
        try
        {
        foreach (var row in Node.Rows(roster["auditions"]))
        {
            // Cancelled, withdrawn and rescheduled auditions are left out of the prepared day.
            if (Node.Text(row, "status") is "CANCELLED" or "WITHDRAWN" or "RESCHEDULED") continue;
            string id = Node.Text(row, "id");
            // One audition without an id aborts the whole day and removes media already saved for
            // it.
            if (id.Length == 0) throw new InvalidDataException("The session contains an invalid audition.");
            // The individual envelope is authoritative: its casting wrapper owns requirements.
            var envelope = await Request($"/auditions/{Uri.EscapeDataString(id)}", production);
            var data = Node.Unwrap(envelope);
            var casting = data["casting"];
            var sides = new List<string>();
            // Sides text is the casting's own sides followed by each active requirement that has
            // scene details, formatted as title, blank line, details; each piece is cut to 60000
            // characters before the pieces are joined with a ruled separator.
            if (Node.Text(casting, "sides").Length > 0) sides.Add(Node.Text(casting, "sides"));
            sides.AddRange(Node.Rows(casting?["selfTapeRequirements"]).Where(s => Node.Bool(s, "isActive") != false && Node.Text(s, "sceneDetails").Length > 0)
                .Select(s => Node.Text(s,"title") + "\n\n" + Node.Text(s,"sceneDetails")));
            var person = new Person { Id = id,
                FirstName = Node.Text(row["talent"], "firstName"), LastName = Node.Text(row["talent"], "lastName"),
                Role = Node.Text(row, "role"), CastingId = Node.Text(data,"castingId").Length > 0 ? Node.Text(data,"castingId") : Node.Text(casting,"id"), Location = Node.Text(row,"location"),
                ScheduledTime = Node.Text(row,"scheduledTime"), CheckinTime = Node.Text(row,"checkinTime"), CheckoutTime = Node.Text(row,"checkoutTime"), Status = Node.Text(row,"status"),
                Bio = Node.Text(data["talent"], "bio"), Sides = string.Join("\n\n————————\n\n", sides.Select(s => s[..Math.Min(60000, s.Length)])), DetailsSaved = true
            };
            person.CheckinToken = Node.Text(row, "checkinToken");
            string headshot = Node.Text(data["talent"], "headshot");
            // The detailed talent headshot is preferred, then the roster's; a failed photo leaves
            // PhotoData null.
            person.PhotoData = await Photo(headshot.Length > 0 ? headshot : Node.Text(row["talent"], "headshot"), production);
            // Each active requirement with a sides address becomes one encrypted PDF named by a
            // fresh id, titled "Sides" when the requirement has no title.
            foreach (var scene in Node.Rows(casting?["selfTapeRequirements"]).Where(s => Node.Bool(s, "isActive") != false && Node.Text(s, "sidesUrl").Length > 0))
            {
                string document = Guid.NewGuid().ToString();
                downloaded.Add(document);
                progress($"Saving PDF sides for {person.Name}…");
                string ext = await Download(Node.Text(scene, "sidesUrl"), production, vault!, document, video:false);
                person.Documents.Add(new SavedDocument(document, Node.Text(scene,"title").Length>0 ? Node.Text(scene,"title") : "Sides", document + "." + ext));
            }
            // Every recording becomes a local copy; its reference lets an earlier prepared copy be reused.
            foreach (var submission in Node.Rows(data["selfTapeSubmissions"]))
            {
                string submissionId = Node.Text(submission, "id");
                if (submissionId.Length == 0) throw new InvalidDataException("A recording has no LANNETEC reference.");
                // References are the submission id plus the video id, or the video's position when
                // it has none; the first unnamed video of submission s1 is "s1:0".
                int ordinal = 0;
                foreach (var video in Node.Rows(submission["videos"]))
                {
                    string reference = submissionId + ":" + (Node.Text(video,"id").Length>0 ? Node.Text(video,"id") : ordinal.ToString());
                    // A take with the same production, audition and reference from an earlier
                    // prepare is reused; reused ids are not in downloaded, so a failed prepare
                    // never removes them.
                    var previous = existingTakes.FirstOrDefault(t => t.ProductionId == production && t.AuditionId == id && t.DownloadReference == reference);
                    // The position advances before the reuse check so every video keeps its index,
                    // and the progress text counts recordings from 1.
                    ordinal++;
                    if (previous is not null) { takes.Add(previous); continue; }
                    string take = Guid.NewGuid().ToString(); downloaded.Add(take);
                    progress($"Saving recording {ordinal} for {person.Name}…");
                    string ext = await Download(Node.Text(video,"url"), production, vault!, take, video:true);
                    string captured = Node.Text(video,"capturedAt").Length>0 ? Node.Text(video,"capturedAt") : Node.Text(submission,"submittedAt");
                    // Take numbers are at least 1, video duration wins over submission duration,
                    // and an unparsable capture time falls back to Workspace.Now in seconds with
                    // fractional milliseconds.
                    takes.Add(new Take { Id = take, ProductionId = production, AuditionId = id, TalentName = person.Name, Role = person.Role,
                        Number = Math.Max(1, Node.Int(submission,"takeNumber")), Duration = Node.Number(video,"duration")>0 ? Node.Number(video,"duration") : Node.Number(submission,"duration"),
                        CapturedAt = DateTimeOffset.TryParse(captured,out var stamp) ? stamp.ToUnixTimeMilliseconds()/1000d : Workspace.Now,
                        FileName = take + "." + ext, EncryptedName = take, ServerId = submissionId, DownloadReference = reference });
                }
            }
            day.People.Add(person);
        }
        // ExpectedCount records how many people this prepare placed in the day.
        day.PreparedAt = Workspace.Now; day.ExpectedCount = day.People.Count; committed = true;
        return new PreparedSession(day, takes, downloaded);
        }
        finally { if (!committed) foreach (var file in downloaded) vault!.RemoveMedia(file); }
    }

    // Fetches one saved script or recording into the vault root, checks it, encrypts it and
    // returns the saved file's extension. The plain copy never outlives the call.
    private async Task<string> Download(string raw, string production, Vault vault, string id, bool video)
    {
        // Any account change while downloading throws, and the media id is already in Prepare's
        // list, so that finally block removes anything encrypted.
        int epoch = Epoch;
        var address = AssetPolicy.Address(raw, new Uri(Base));
        string? path = null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, address);
            // A download authenticated by the asset policy always carries the production header.
            if (AssetPolicy.Authenticates(address, new Uri(Base))) { request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access); request.Headers.Add("x-production-id", production); }
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
            // A recording may take up to 30 minutes and 4 GiB, a script 2 minutes and 256 MiB.
            timeout.CancelAfter(video ? TimeSpan.FromMinutes(30) : TimeSpan.FromMinutes(2));
            // Limits are 4,294,967,296 bytes for a recording and 268,435,456 for a script.
            long limit = video ? 4L << 30 : 256L << 20;
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            if (epoch != Epoch) throw new InvalidOperationException("The signed-in account changed.");
            if (!response.IsSuccessStatusCode) throw new ApiException((int)response.StatusCode, $"A saved file could not be downloaded ({(int)response.StatusCode}).");
            // The declared length is checked first; the loop below also counts bytes actually
            // received.
            if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("A saved file is too large to keep on this device.");
            // Windows reads a file's media details by its extension, so the plain copy carries it.
            string extension = !video ? "pdf" : response.Content.Headers.ContentType?.MediaType == "video/quicktime" ? "mov" : "mp4";
            // The random name and CreateNew mean an existing file is never overwritten.
            path = Path.Combine(vault.Root, $"download-{Guid.NewGuid()}.{extension}");
            await using (var input = await response.Content.ReadAsStreamAsync(timeout.Token))
            await using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous))
            {
                var buffer = new byte[1 << 20];
                int read;
                while ((read = await input.ReadAsync(buffer, timeout.Token)) > 0)
                {
                    // The check runs before writing, so the file never grows past the limit.
                    if (output.Length + read > limit) throw new InvalidDataException("A saved file is too large to keep on this device.");
                    await output.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
                }
            }
            if (epoch != Epoch) throw new InvalidOperationException("The signed-in account changed.");
            // Validation runs on the plain copy before encryption; encryption runs on the thread
            // pool and stores the media under id.
            await validateFile(path, video);
            await Task.Run(() => vault.EncryptMedia(path, id));
            // A thumbnail failure never fails the download.
            if (video && thumbnail is not null) try { await thumbnail(path, id, vault); } catch { }
            if (epoch != Epoch) throw new InvalidOperationException("The signed-in account changed.");
            return extension;
        }
        finally { if (path is not null && File.Exists(path)) File.Delete(path); }
    }

    /// <summary>
    /// Lists server feedback entries that already match a local evaluation, so an interrupted save
    /// can be tied to one of them instead of being posted again.
    /// </summary>
    public async Task<List<ResolutionChoice>> ResolutionChoices(Operation op, Workspace workspace)
    {
        // Only feedback operations of the signed-in account whose workspace owner matches Owner
        // are accepted.
        if (Owner != workspace.OwnerId || op.OwnerId != workspace.OwnerId || op.Kind != "feedback") throw new InvalidOperationException("This item belongs to another account.");
        workspace.Authorize(op.ProductionId, edit:true);
        // Single throws when the evaluation is missing or appears twice.
        var evaluation = workspace.Evaluations.Single(e => e.Id == op.EntityId);
        // A match needs the same user, rating, exact notes, PERFORMANCE category, the same
        // strengths as a set (order and repeats ignored) and a non-empty id; the result may be
        // empty or hold several entries with their creation times.
        var current = Node.Unwrap(await Request("/auditions/" + Uri.EscapeDataString(op.AuditionId), op.ProductionId));
        // A completed write whose response is lost receives its durable identity from this owner-read-only,
        // fully matching public category/score/strength fingerprint before it can become a second save.
        return Node.Rows(current["feedback"]).Where(f => Node.Text(f,"userId") == workspace.OwnerId && Node.Int(f,"rating") == evaluation.Rating
            && Node.Text(f,"notes") == evaluation.Notes && Node.Text(f,"category") == "PERFORMANCE"
            && Node.Rows(f["strengths"]).Select(s => s.GetValue<string>()).ToHashSet().SetEquals(evaluation.Strengths)
            && Node.Text(f,"id").Length > 0).Select(f => new ResolutionChoice(Node.Text(f,"id"), Node.Text(f,"createdAt"))).ToList();
    }

    /// <summary>
    /// Returns the server id for feedback and takes and null for attendance; rehearsal workspaces
    /// and other accounts are refused before any request.
    /// </summary>
    public async Task<string?> Deliver(Operation op, Workspace workspace, Vault? vault, Action beforeWrite)
    {
        if (workspace.Rehearsal || Owner != workspace.OwnerId || op.OwnerId != workspace.OwnerId) throw new InvalidOperationException("This work belongs to another account.");
        workspace.Authorize(op.ProductionId, edit:true);
        string endpoint = "/auditions/" + Uri.EscapeDataString(op.AuditionId);
        var data = Node.Unwrap(await Request(endpoint, op.ProductionId));
        // The audition is re-read first, so every decision below uses the server's current state.
        if (Node.Text(data,"id") != op.AuditionId) throw new InvalidDataException("LANNETEC did not return the requested audition. Nothing was sent.");
        if (op.Kind == "feedback")
        {
            var evaluation = workspace.Evaluations.Single(e => e.Id == op.EntityId);
            // A started write with no saved id may already have landed, so it is refused;
            // ResolutionChoices can supply the id to use instead.
            if (op.WriteStarted == true && evaluation.ServerId is null) throw new InvalidOperationException("The earlier evaluation request was interrupted. Check LANNETEC before retrying to avoid a duplicate.");
            // The callback runs only after every check has passed, immediately before the request.
            beforeWrite();
            // A first save is POSTed to /feedback, while an evaluation with a server id is PUT to
            // /feedback/{id}; weaknesses are always sent empty.
            var saved = await Request(endpoint + "/feedback" + (evaluation.ServerId is null ? "" : "/" + Uri.EscapeDataString(evaluation.ServerId)),
                op.ProductionId, evaluation.ServerId is null ? "POST" : "PUT", new { rating=evaluation.Rating, notes=evaluation.Notes, category="PERFORMANCE", strengths=evaluation.Strengths, weaknesses=Array.Empty<string>() });
            return AcceptedId(saved);
        }
        if (op.Kind == "take")
        {
            // A submission holding a video whose original or stored name equals the take's file
            // name counts as already uploaded, and its id is returned without uploading.
            var take = workspace.Takes.Single(t => t.Id == op.EntityId);
            // A no-response retry is safe only after proving LANNETEC already owns the exact capture.
            var existing = Node.Rows(data["selfTapeSubmissions"]).FirstOrDefault(s => Node.Rows(s["videos"]).Any(v => Node.Text(v,"originalName") == take.FileName || Node.Text(v,"filename") == take.FileName));
            if (existing != null) return AcceptedId(existing);
            // A started upload with no matching video is refused rather than repeated.
            if (op.WriteStarted == true) throw new InvalidOperationException("The earlier upload was interrupted. Check LANNETEC before retrying; the local take is safe.");
            return await Upload(take, vault!, beforeWrite);
        }
        string status = Node.Text(data,"status");
        bool checkedIn = Node.Text(data,"checkinTime").Length>0, checkedOut = Node.Text(data,"checkoutTime").Length>0;
        // Attendance already shown on the server returns null without a write; for example a
        // checkIn when checkinTime is set.
        bool pastWork = (op.Kind == "checkIn" && checkedIn) || (op.Kind == "start" && status=="IN_PROGRESS")
            || (op.Kind is "done" or "signOut" && checkedOut) || (op.Kind == "noShow" && status=="NO_SHOW");
        if (pastWork) return null;
        string[] terminal = ["NO_SHOW","CANCELLED","WITHDRAWN","RESCHEDULED","PENDING_FEEDBACK","CALLBACK","FIRST_CHOICE","SECOND_CHOICE","SELECTED","SELECTED_FOR_OFFER","NOT_SELECTED","HELD","RELEASED","OFFER_EXTENDED","CONTRACT_GENERATED","REJECTED_AFTER_REVIEW"];
        // Anything checked out, any status in the terminal list, a no-show after check-in, start,
        // done or sign-out before check-in, or a start on a completed audition throws instead of
        // writing.
        bool mismatched = Node.Text(data,"id") != op.AuditionId || checkedOut || terminal.Contains(status) || (op.Kind == "noShow" && checkedIn) || (op.Kind is "start" or "done" or "signOut" && !checkedIn) || (op.Kind=="start" && status=="COMPLETED");
        if (mismatched) throw new InvalidOperationException("The audition changed on LANNETEC. Review this attendance event before applying it.");
        // Captured attendance is event data and may be recorded later.
        var body = new Dictionary<string, object?>();
        // Events older than 60 seconds are marked offlineSync and carry their own time in
        // round-trip ISO form: checkinTime for checkIn, startedAt for start, checkoutTime for the
        // rest; a check-in queued 90 seconds ago sends its original time.
        if (Workspace.Now - op.CreatedAt > 60) { body["offlineSync"]=true; body[op.Kind=="checkIn"?"checkinTime":op.Kind=="start"?"startedAt":"checkoutTime"]=DateTimeOffset.FromUnixTimeMilliseconds((long)(op.CreatedAt*1000)).ToString("o"); }
        if (op.Kind == "done") body["sendConfirmation"] = false;
        if (op.Kind == "checkIn") body["sendConfirmation"] = RoomAttendance.ShouldConfirm(op,workspace);
        beforeWrite();
        // No-show is a PUT of status NO_SHOW on the casting's audition and needs a castingId;
        // other kinds map to staff-checkin, start, complete or checkout under session-sheets.
        if (op.Kind=="noShow") { string castingId=Node.Text(data,"castingId"); if (castingId.Length==0) throw new InvalidDataException("The role could not be verified."); await Request("/castings/"+Uri.EscapeDataString(castingId)+"/auditions/"+Uri.EscapeDataString(op.AuditionId), op.ProductionId,"PUT",new{status="NO_SHOW"}); }
        else { string action=op.Kind switch { "checkIn"=>"staff-checkin", "start"=>"start", "done"=>"complete", "signOut"=>"checkout", _=>throw new InvalidDataException("Unknown room action.") }; await Request($"/session-sheets/{action}/{Uri.EscapeDataString(op.AuditionId)}", op.ProductionId, "POST", body); }
        return null;
    }

    private async Task<string> Upload(Take take, Vault vault, Action beforeWrite)
    {
        // Decrypt only after retry/ambiguity checks; the scratch copy is always deleted.
        int epoch = Epoch;
        // The scratch file always ends in .mp4; the content type below comes from the take's file
        // name.
        string path = Path.Combine(vault.Root, "upload-" + Guid.NewGuid() + ".mp4");
        try {
        // Decryption runs on the thread pool before any request is built.
        await Task.Run(() => vault.DecryptMedia(take.Id, path));
        if (epoch != Epoch) throw new InvalidOperationException("The signed-in account changed.");
        using var request = new HttpRequestMessage(HttpMethod.Post, Address("/auditions/" + Uri.EscapeDataString(take.AuditionId) + "/videos"));
        // The token is set directly rather than through Request, so this upload has no 401
        // refresh-and-retry.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
        request.Headers.Add("x-production-id", take.ProductionId);
        using var content = new MultipartFormDataContent("lannetec-" + Guid.NewGuid());
        // Duration is sent in whole seconds using Math.Round's default to-even rule: 12.5 becomes
        // 12 and 13.5 becomes 14.
        content.Add(new StringContent(take.Number.ToString()), "takeNumber"); content.Add(new StringContent(((int)Math.Round(take.Duration)).ToString()), "duration"); content.Add(new StringContent("IN_PERSON"), "source");
        content.Add(new StringContent(DateTimeOffset.FromUnixTimeMilliseconds((long)(take.CapturedAt*1000)).ToString("o")), "capturedAt"); content.Add(new StringContent(""), "notes");
        // Names ending .mov in any case are sent as video/quicktime, all others as video/mp4; the
        // file stream is disposed with the multipart content.
        var file = new StreamContent(File.OpenRead(path)); file.Headers.ContentType = new MediaTypeHeaderValue(take.FileName.EndsWith(".mov",StringComparison.OrdinalIgnoreCase) ? "video/quicktime" : "video/mp4");
        content.Add(file, "video", take.FileName); request.Content = content;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(session.Token); timeout.CancelAfter(TimeSpan.FromMinutes(10));
        // As in Deliver, the callback runs right before the bytes are sent.
        beforeWrite();
        using var response = await http.SendAsync(request, timeout.Token);
        // A non-success reply throws here; the scratch file is still deleted by the finally.
        var result = await Decode(response, timeout.Token);
        if (epoch != Epoch) throw new InvalidOperationException("The signed-in account changed.");
        return AcceptedId(result);
        } finally { if (File.Exists(path)) File.Delete(path); }
    }
    private static string AcceptedId(JsonNode result)
    {
        // The id is taken from the top level first, then from the unwrapped payload; a reply with
        // neither throws so the item is verified before any retry.
        string id = Node.Text(result,"id").Length>0 ? Node.Text(result,"id") : Node.Text(Node.Unwrap(result),"id");
        if (id.Length == 0) throw new InvalidDataException("LANNETEC returned no saved reference. This item needs verification before retrying.");
        return id;
    }

    /// <summary>
    /// NewMediaIds holds every script and recording id saved by this prepare; Takes also holds
    /// reused takes from earlier prepares.
    /// </summary>
    public sealed record PreparedSession(SessionDay Day, List<Take> Takes, List<string> NewMediaIds);
    /// <summary>
    /// One matching feedback entry on the server, with its id and creation time.
    /// </summary>
    public sealed record ResolutionChoice(string Id, string CreatedAt);
}
