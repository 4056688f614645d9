/*
 * Turns the WebAuthn request options from the begin reply into a passkey assertion through
 * Windows' webauthn.dll. PasskeyProof reads and checks the reply. NativePasskey.Open runs Assert
 * on a worker thread, and Assert copies the options into unmanaged memory laid out as the native
 * structs, calls WebAuthNAuthenticatorGetAssertion and reshapes the signed result as browser-style
 * JSON. Cancel can come from another thread; it reads the cancellation id that Assert sets and
 * clears under the same lock. Assert frees every unmanaged block it allocated, whether it returns
 * or throws.
 */
using System.Buffers.Text;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using EvraNex.Core;

namespace EvraNex;

/// <summary>The WebAuthn request options returned by /webauthn/authenticate/begin.</summary>
sealed class PasskeyProof
{
    public string Challenge { get; }
    public string RpId { get; }
    public uint Timeout { get; }
    public string UserVerification { get; }
    /// <summary>
    /// Raw credential ids, already decoded from base64url, in the order the server listed them.
    /// </summary>
    public IReadOnlyList<byte[]> AllowedCredentials { get; }

    public PasskeyProof(JsonNode begin)
    {
        var options = begin.Unwrap();
        Challenge = options.Text("challenge");
        RpId = options.Text("rpId");
        // Without a challenge or relying party id there is nothing to sign, so the reply is
        // refused before any native call.
        if (Challenge.Length == 0 || RpId.Length == 0)
            throw new InvalidDataException("The server didn’t start passkey sign-in. Please try again.");
        // WebAuthn leaves a missing timeout to the client, so a minute is used, as browsers do.
        int timeout = options.Int("timeout");
        // A zero or negative value also falls back, for example -5 becomes 60000 milliseconds.
        Timeout = timeout > 0 ? (uint)timeout : 60000;
        // Kept as text and mapped to the native enum value only when the options struct is built.
        UserVerification = options.Text("userVerification");
        try
        {
            // An empty list lets Windows offer any passkey saved for this site.
            AllowedCredentials = options!["allowCredentials"].Rows()
                .Where(c => c.Text("type") is "" or "public-key")
                .Select(c => Base64Url.DecodeFromChars(c.Text("id")))
                .Where(id => id.Length > 0).ToArray();
        }
        catch (FormatException)
        {
            throw new InvalidDataException("The server sent a passkey list this app can’t read. Please try again.");
        }
    }
}

/// <summary>Signs the passkey challenge through Windows Security's own prompt (webauthn.dll).</summary>
static class NativePasskey
{
    const int UserCancelled = unchecked((int)0x80090036); // NTE_USER_CANCELLED
    const int Cancelled = unchecked((int)0x800704C7);     // HRESULT_FROM_WIN32(ERROR_CANCELLED)
    /// <summary>
    /// Guards running, so Cancel never reads a half-updated value.
    /// </summary>
    static readonly object gate = new();
    /// <summary>
    /// The cancellation id of the call now blocked in Windows, or null when none is running.
    /// </summary>
    static Guid? running;

    // The call blocks until the prompt closes, so it must stay off the UI thread.
    public static Task<object> Open(nint window, PasskeyProof proof) => Task.Run<object>(() => Assert(window, proof));

    /// <summary>
    /// Does nothing when no call is running.
    /// </summary>
    public static void Cancel()
    {
        // Windows then ends the waiting call with ERROR_CANCELLED, which Open reports as a cancel.
        lock (gate)
            if (running is Guid id) WebAuthNCancelCurrentOperation(in id);
    }

    static JsonObject Assert(nint window, PasskeyProof proof)
    {
        // These exact bytes go to Windows, which hashes them, and are returned unchanged as
        // clientDataJSON, so the server checks the signature against the same bytes.
        byte[] clientJson = Encoding.UTF8.GetBytes(new JsonObject
        {
            ["type"] = "webauthn.get", ["challenge"] = proof.Challenge, ["origin"] = CastingEnvironment.WebOrigin,
        }.ToJsonString());
        // Every block is registered here as soon as it is allocated, so the finally frees it even
        // if a later step throws.
        var memory = new List<nint>();
        nint Keep(nint block) { memory.Add(block); return block; }
        nint Copy(byte[] bytes)
        {
            // At least one byte, so an empty array still gets a valid pointer.
            nint block = Keep(Marshal.AllocHGlobal(Math.Max(bytes.Length, 1)));
            Marshal.Copy(bytes, 0, block, bytes.Length);
            return block;
        }
        nint assertion = 0;
        try
        {
            // One string is shared by every credential entry.
            nint type = Keep(Marshal.StringToHGlobalUni("public-key"));
            int size = Marshal.SizeOf<Credential>();
            // A contiguous array of Credential structs, entry i at allowed + i * size; on 64-bit
            // size is 4+4+8+8 = 24, so a second id starts at offset 24.
            nint allowed = Keep(Marshal.AllocHGlobal(Math.Max(size * proof.AllowedCredentials.Count, 1)));
            for (int i = 0; i < proof.AllowedCredentials.Count; i++)
            {
                var id = proof.AllowedCredentials[i];
                Marshal.StructureToPtr(new Credential { Version = 1, IdLength = (uint)id.Length, Id = Copy(id), Type = type },
                    allowed + i * size, false);
            }
            // The id is fetched before the call so that Cancel can name this operation while it
            // blocks.
            Check(WebAuthNGetCancellationId(out Guid operation));
            nint cancellation = Keep(Marshal.AllocHGlobal(Marshal.SizeOf<Guid>()));
            Marshal.StructureToPtr(operation, cancellation, false);
            var client = new ClientData
            {
                Version = 1, JsonLength = (uint)clientJson.Length, Json = Copy(clientJson),
                HashAlgorithm = Keep(Marshal.StringToHGlobalUni("SHA-256")),
            };
            // Version 3 is the first with pCancellationId; later fields are left out of the struct.
            var options = new AssertionOptions
            {
                Version = 3, Timeout = proof.Timeout,
                Allowed = new Credentials { Count = (uint)proof.AllowedCredentials.Count, Items = allowed },
                UserVerification = proof.UserVerification switch { "required" => 1u, "preferred" => 2u, "discouraged" => 3u, _ => 0u },
                CancellationId = cancellation,
            };
            int hr;
            // Set just around the blocking call and cleared in finally, so a later Cancel cannot
            // target a finished operation.
            lock (gate) running = operation;
            try { hr = WebAuthNAuthenticatorGetAssertion(window, proof.RpId, in client, in options, out assertion); }
            finally { lock (gate) running = null; }
            Check(hr);

            // Windows owns this memory and it is freed in the finally, so every field is copied
            // out by Bytes first.
            var signed = Marshal.PtrToStructure<Assertion>(assertion);
            string credential = Base64Url.EncodeToString(Bytes(signed.Credential.Id, signed.Credential.IdLength));
            byte[] user = Bytes(signed.UserId, signed.UserIdLength);
            return new JsonObject
            {
                ["id"] = credential, ["rawId"] = credential, ["type"] = "public-key",
                ["response"] = new JsonObject
                {
                    ["clientDataJSON"] = Base64Url.EncodeToString(clientJson),
                    ["authenticatorData"] = Base64Url.EncodeToString(Bytes(signed.AuthenticatorData, signed.AuthenticatorDataLength)),
                    ["signature"] = Base64Url.EncodeToString(Bytes(signed.Signature, signed.SignatureLength)),
                    ["userHandle"] = user.Length > 0 ? Base64Url.EncodeToString(user) : null,
                },
            };
        }
        finally
        {
            // Allocated by webauthn.dll, so it goes back through that library, not FreeHGlobal.
            if (assertion != 0) WebAuthNFreeAssertion(assertion);
            foreach (var block in memory) Marshal.FreeHGlobal(block);
        }
    }

    /// <summary>
    /// With a zero length the source pointer is never read and an empty array comes back.
    /// </summary>
    static byte[] Bytes(nint source, uint length)
    {
        var bytes = new byte[length];
        if (length > 0) Marshal.Copy(source, bytes, 0, (int)length);
        return bytes;
    }

    static void Check(int hr)
    {
        if (hr >= 0) return;
        // Closing Windows Security and Cancel() both land here, and the store treats them as a choice, not a failure.
        if (hr is UserCancelled or Cancelled) throw new OperationCanceledException();
        // GetExceptionForHR can return null, hence the COMException carrying the same code.
        throw Marshal.GetExceptionForHR(hr) ?? new COMException("Windows couldn’t complete passkey sign-in.", hr);
    }

    // Layouts follow webauthn.h; only the fields up to the versions used here are declared.
    [StructLayout(LayoutKind.Sequential)]
    struct ClientData { public uint Version, JsonLength; public nint Json, HashAlgorithm; }

    [StructLayout(LayoutKind.Sequential)]
    struct Credential { public uint Version, IdLength; public nint Id, Type; }

    [StructLayout(LayoutKind.Sequential)]
    struct Credentials { public uint Count; public nint Items; }

    /// <summary>
    /// Left zeroed: no extensions are requested.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Extensions { public uint Count; public nint Items; }

    [StructLayout(LayoutKind.Sequential)]
    struct AssertionOptions
    {
        public uint Version, Timeout;
        public Credentials Allowed;
        public Extensions Extensions;
        public uint Attachment, UserVerification, Flags;
        public nint U2fAppId, U2fAppIdUsed, CancellationId;
    }

    // WEBAUTHN_ASSERTION version 1; newer versions only append fields, so reading this prefix is safe.
    [StructLayout(LayoutKind.Sequential)]
    struct Assertion
    {
        public uint Version, AuthenticatorDataLength;
        public nint AuthenticatorData;
        public uint SignatureLength;
        public nint Signature;
        /// <summary>
        /// Embedded by value, so the fields after it sit past its 24 bytes on 64-bit.
        /// </summary>
        public Credential Credential;
        public uint UserIdLength;
        public nint UserId;
    }

    /// <summary>
    /// CharSet.Unicode makes rpId a wide string.
    /// </summary>
    [DllImport("webauthn.dll", CharSet = CharSet.Unicode)]
    static extern int WebAuthNAuthenticatorGetAssertion(nint window, string rpId, in ClientData clientData,
        in AssertionOptions options, out nint assertion);

    [DllImport("webauthn.dll", CharSet = CharSet.Unicode)]
    static extern void WebAuthNFreeAssertion(nint assertion);

    [DllImport("webauthn.dll", CharSet = CharSet.Unicode)]
    static extern int WebAuthNGetCancellationId(out Guid cancellationId);

    [DllImport("webauthn.dll", CharSet = CharSet.Unicode)]
    static extern int WebAuthNCancelCurrentOperation(in Guid cancellationId);
}
