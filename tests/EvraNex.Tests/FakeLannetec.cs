/*
 * Stands in for the HTTP transport under the code being tested, so no request leaves the process.
 * On registers canned answers keyed by method and URL. SendAsync reads each request body, appends
 * the request to Requests and then looks up an answer. To filters the recorded requests
 * afterwards.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace EvraNex.Tests;

/// <summary>
/// A test double of the LANNETEC service: answers by method and path, and records every request
/// with its body so tests can read what was sent.
/// </summary>
sealed class FakeLannetec : HttpMessageHandler
{
    /// <summary>
    /// Body is the UTF-8 reading of Bytes; ContentType is null when the request has no content.
    /// </summary>
    public sealed record Sent(HttpMethod Method, Uri Uri, HttpRequestHeaders Headers, string Body, byte[] Bytes, string? ContentType);
    public delegate HttpResponseMessage Answer(Sent request);

    readonly Dictionary<string, Answer> routes = [];
    public List<Sent> Requests { get; } = [];

    /// <summary>The key is "GET /api/auditions/a1"; a path without a host is matched on any host.</summary>
    public FakeLannetec On(string route, Answer answer) { routes[route] = answer; return this; }
    public FakeLannetec On(string route, object json, HttpStatusCode status = HttpStatusCode.OK) => On(route, _ => Json(json, status));

    public static HttpResponseMessage Json(object json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json is JsonNode node ? node.ToJsonString() : System.Text.Json.JsonSerializer.Serialize(json), Encoding.UTF8, "application/json") };

    public static HttpResponseMessage Bytes(byte[] bytes, string type) =>
        new(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) { Headers = { ContentType = new(type) } } };

    public IEnumerable<Sent> To(string method, string path) => Requests.Where(r => r.Method.Method == method && r.Uri.AbsolutePath == path);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        byte[] bytes = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(token);
        var sent = new Sent(request.Method, request.RequestUri!, request.Headers, Encoding.UTF8.GetString(bytes), bytes, request.Content?.Headers.ContentType?.MediaType);
        // Recorded before matching, so unanswered requests still show up in To.
        Requests.Add(sent);
        string path = request.RequestUri!.AbsolutePath;
        // The scheme, host and path key is tried before the bare path; neither includes the query,
        // so a route answers any query string.
        if (routes.TryGetValue($"{request.Method.Method} {request.RequestUri.GetLeftPart(UriPartial.Path)}", out var answer) || routes.TryGetValue($"{request.Method.Method} {path}", out answer))
            return answer(sent);
        // An unregistered route gets a JSON 404 instead of an exception.
        return Json(new { message = "Not found" }, HttpStatusCode.NotFound);
    }
}
