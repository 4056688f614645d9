/*
 * Checks sign-in: the two-step challenge parser, the browser return, and CastingApi.Admit.
 * BrowserReturn builds a PKCE-style address and accepts only a callback carrying its own state. It
 * then completes with the code and verifier, fails on an error link, or is cancelled. Admit reads
 * the account and production list from a FakeLannetec stub and filters and sorts the productions.
 * It also refuses an account other than the expected owner.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace EvraNex.Tests;

public class SignInTests
{
    [Fact]
    public void SecondStepKeepsItsTokenAndIsRefusedWithoutOne()
    {
        // The challenge is the data object only when two-factor is required and a token is
        // present. A plain token response gives null.
        var challenge = SignInResponse.Challenge(JsonNode.Parse("""{"data":{"requiresTwoFactor":true,"twoFactorToken":"t2"}}""")!);
        Assert.Equal("t2", challenge!["twoFactorToken"]!.GetValue<string>());
        Assert.Null(SignInResponse.Challenge(JsonNode.Parse("""{"token":"a","refreshToken":"r"}""")!));
        // Two-factor required with no token is treated as malformed data, not as no challenge.
        Assert.Throws<InvalidDataException>(() => SignInResponse.Challenge(JsonNode.Parse("""{"requiresTwoFactor":true}""")!));
    }

    [Fact]
    public async Task BrowserReturnAcceptsOnlyItsOwnLinkAndProvesTheVerifier()
    {
        var attempt = new BrowserReturn();
        var query = HttpUtility.ParseQueryString(attempt.Proof.Address("google").Query);
        Assert.Equal(("google", CastingEnvironment.Callback, attempt.Proof.State, "S256"),
            (query["method"], query["redirect_uri"], query["state"], query["code_challenge_method"]));

        // A callback with the wrong state, or with the right state on the web host instead of the
        // app callback, is rejected without completing.
        Assert.False(attempt.Receive($"{CastingEnvironment.Callback}?code=c1&state=other"));
        Assert.False(attempt.Receive($"https://{CastingEnvironment.WebHost}/auth-callback?code=c1&state={attempt.Proof.State}"));
        Assert.False(attempt.Completion.IsCompleted);

        Assert.True(attempt.Receive($"{CastingEnvironment.Callback}?code=c1&state={attempt.Proof.State}"));
        var values = await attempt.Completion;
        Assert.Equal("c1", values["code"]);
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes(values["codeVerifier"]));
        // This is the S256 rule: the base64url SHA-256 of the verifier, without padding, must
        // equal the code_challenge sent in the address.
        Assert.Equal(Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_'), query["code_challenge"]);
    }

    [Fact]
    public async Task BrowserReturnFailsOnErrorLinkAndCancels()
    {
        var refused = new BrowserReturn();
        // An error link with the right state faults Completion with InvalidOperationException.
        refused.Receive($"{CastingEnvironment.Callback}?error=access_denied&state={refused.Proof.State}");
        await Assert.ThrowsAsync<InvalidOperationException>(() => refused.Completion);

        var cancelled = new BrowserReturn();
        cancelled.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled.Completion);
    }

    static FakeLannetec Account() => new FakeLannetec()
        .On("GET /api/auth/me", new { user = new { id = "u1", email = "a@b.c", firstName = "Ada", lastName = "Lo" } });

    [Fact]
    public async Task AdmitKeepsOnlyVisibleProductionsSortedByName()
    {
        // From these, only p5, p3 and p2 survive. Marketplace-1 and the inactive p1 are dropped.
        // P4 is dropped because its session-sheet dates come back 403. The second p3 is dropped,
        // and the first name "Mid" is kept.
        var lannetec = Account()
            .On("GET /api/productions", new object[]
            {
                new { id = "marketplace-1", name = "A" },
                new { id = "p1", name = "B", isActive = false },
                new { id = "p2", name = "Zed", isActive = false, isArchived = true },
                new { id = "p3", name = "Mid", permissions = new[] { "CAN_VIEW_CASTING" } },
                new { id = "p4", name = "C" },
                new { id = "p5", name = "Echo" },
                new { id = "p3", name = "Dup", permissions = new[] { "CAN_VIEW_CASTING" } },
            })
            .On("GET /api/session-sheets/dates", r => FakeLannetec.Json(new { }, r.Headers.GetValues("x-production-id").Single() == "p4" ? HttpStatusCode.Forbidden : HttpStatusCode.OK))
            .On("GET /api/role-permissions/user-permissions", new { role = "ADMIN" });

        var (owner, profile, productions) = await new CastingApi(lannetec, accessToken: "token").Admit();

        Assert.Equal(("u1", "Ada", "a@b.c"), (owner, profile.FirstName, profile.Email));
        // The expected order is by name. P3 has only a view permission and comes back with CanEdit
        // false.
        Assert.Equal([("p5", "Echo", true), ("p3", "Mid", false), ("p2", "Zed", true)],
            productions.Select(p => (p.Id, p.Name, p.CanEdit)));
    }

    [Fact]
    public async Task AdmitRefusesADifferentAccount()
    {
        // /api/auth/me answers for u1, but the API expects someone-else.
        var api = new CastingApi(Account().On("GET /api/productions", Array.Empty<object>()), accessToken: "token", owner: "someone-else");
        await Assert.ThrowsAsync<InvalidOperationException>(api.Admit);
        // After the refusal the expected owner is unchanged.
        Assert.Equal("someone-else", api.Owner);
    }
}
