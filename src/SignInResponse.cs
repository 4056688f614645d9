using System.IO;
using System.Text.Json.Nodes;

namespace EvraNex;

static class SignInResponse
{
    /// <summary>
    /// The second sign-in step to send back to /auth/2fa/verify, or null when the reply already
    /// carries tokens.
    /// </summary>
    public static JsonObject? Challenge(JsonNode reply)
    {
        var data = Node.Unwrap(reply);
        if (Node.Bool(data, "requiresTwoFactor") != true) return null;
        string token = Node.Text(data, "twoFactorToken");
        if (token.Length == 0) throw new InvalidDataException("LANNETEC asked for a verification code but did not start the verification. Please sign in again.");
        return new JsonObject { ["twoFactorToken"] = token };
    }
}
