using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using EvraNex.Core;

namespace EvraNex;

/// <summary>
/// One browser sign-in attempt: the address it opens and the link the browser sends back through
/// the callback scheme.
/// </summary>
sealed class BrowserReturn
{
    readonly TaskCompletionSource<Dictionary<string, string>> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public BrowserProof Proof { get; } = new();
    public Task<Dictionary<string, string>> Completion => completion.Task;

    /// <summary>
    /// Only a callback link carrying this attempt's state completes it; anything else changes
    /// nothing.
    /// </summary>
    public bool Receive(string value)
    {
        if (!value.StartsWith(CastingEnvironment.Callback, StringComparison.OrdinalIgnoreCase) || !Uri.TryCreate(value, UriKind.Absolute, out var link)) return false;
        var query = HttpUtility.ParseQueryString(link.Query);
        if (query["state"] is not { } state || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(state), Encoding.UTF8.GetBytes(Proof.State))) return false;
        if (query["error"] is { } error)
            return completion.TrySetException(new InvalidOperationException(query["error_description"] ?? $"Browser sign-in was not completed ({error})."));
        if (string.IsNullOrEmpty(query["code"])) return false;
        return completion.TrySetResult(new() { ["code"] = query["code"]!, ["codeVerifier"] = Proof.Verifier });
    }

    public void Cancel() => completion.TrySetCanceled();
}

/// <summary>
/// The random state and the PKCE verifier of one attempt; only the verifier's S256 hash leaves
/// this program before the exchange.
/// </summary>
sealed class BrowserProof
{
    public string State { get; } = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));
    public string Verifier { get; } = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
    public string Challenge => Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(Verifier)));

    public Uri Address(string method) => new($"{CastingEnvironment.WebOrigin}/auth/mobile?method={Uri.EscapeDataString(method)}" +
        $"&redirect_uri={Uri.EscapeDataString(CastingEnvironment.Callback)}&state={State}&code_challenge={Challenge}&code_challenge_method=S256");
}
