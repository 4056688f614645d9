/*
 * Checks the encrypted per-owner Vault and the upload of takes through CastingApi. The Vault keeps
 * media takes, receipts and the workspace. Each test gets its own temporary root and a random
 * 32-byte key. Every Vault the helper builds shares that directory and key and differs only by
 * owner. So a second Vault object reads what the first one wrote, which the ownership test relies
 * on. Decryption and rendering failures are checked both for their exception type and for leaving
 * no new or altered output file behind.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace EvraNex.Tests;

public class RecordingTests : IDisposable
{
    /// <summary>
    /// Dispose removes this directory recursively, so files from one test never reach another.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("evranex-rec").FullName;
    /// <summary>
    /// xUnit makes a new class instance per test, so each test encrypts under a fresh key.
    /// </summary>
    readonly byte[] key = RandomNumberGenerator.GetBytes(32);
    public void Dispose() => Directory.Delete(root, true);

    Vault Vault(string owner = "owner-1") => new(owner, Path.Combine(root, "vault"), key);

    string Encrypt(Vault vault, byte[] bytes, string? id = null)
    {
        // A new GUID makes a new take; passing an existing id encrypts again over that take, which
        // the chunk test uses to restore a valid take.
        id ??= Guid.NewGuid().ToString();
        var source = Path.Combine(root, "source.mp4");
        // The same source path is overwritten on every call.
        File.WriteAllBytes(source, bytes);
        vault.EncryptMedia(source, id);
        return id;
    }

    [Fact]
    public void ChunkedTakeDecryptsOnlyWhenWhole()
    {
        var vault = Vault();
        // The size is (4 << 20) + 1000 = 4,194,304 + 1000 = 4,195,304 bytes. The test later
        // expects this take to have a chunk file named 1.aes.
        var bytes = RandomNumberGenerator.GetBytes((4 << 20) + 1000);
        string id = Encrypt(vault, bytes), other = Encrypt(vault, [1, 2, 3]), output = Path.Combine(root, "out.mp4");
        vault.DecryptMedia(id, output);
        Assert.Equal(bytes, File.ReadAllBytes(output));
        output = Path.Combine(root, "failed.mp4");

        string directory = Path.Combine(vault.Root, "take-" + id);
        // Another take's manifest is copied over this one. Decryption must then fail with a
        // cryptographic error, so a manifest only opens for its own take id.
        File.Copy(Path.Combine(vault.Root, "take-" + other, "manifest.aes"), Path.Combine(directory, "manifest.aes"), true);
        Assert.ThrowsAny<CryptographicException>(() => vault.DecryptMedia(id, output));
        Assert.False(File.Exists(output));

        // Encrypting again under the same id restores a whole take, so the next failure comes only
        // from the deleted chunk.
        Encrypt(vault, bytes, id);
        File.Delete(Path.Combine(directory, "1.aes"));
        // A missing chunk surfaces as an IOException, and again no output file may remain.
        Assert.ThrowsAny<IOException>(() => vault.DecryptMedia(id, output));
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void ReceiptOpensOnlyUnderItsOwnName()
    {
        var vault = Vault();
        var take = new Take { AuditionId = "a1" };
        vault.SaveReceipt(take);
        Assert.Equal("a1", Assert.Single(vault.Receipts()).AuditionId);
        // Renaming the receipt to another GUID makes reading fail, so the contents are bound to
        // the file name.
        File.Move(Path.Combine(vault.Root, take.Id + ".receipt"), Path.Combine(vault.Root, Guid.NewGuid() + ".receipt"));
        Assert.ThrowsAny<CryptographicException>(() => vault.Receipts().ToList());
    }

    [Fact]
    public void WorkspaceIsBoundToItsOwner()
    {
        Vault().Save(new Workspace { OwnerId = "owner-1" });
        Assert.Equal("owner-1", Vault().Load()!.OwnerId);
        Assert.ThrowsAny<CryptographicException>(() => Vault("owner-2").Load());
        // Saving a workspace whose OwnerId differs from the vault's owner is refused before
        // anything is written.
        Assert.Throws<InvalidOperationException>(() => Vault().Save(new Workspace { OwnerId = "owner-2" }));
    }

    (Workspace, Operation, Take) TakeOperation()
    {
        // CapturedAt is in Unix seconds, and Duration 12.6 is later expected to be sent as "13".
        var take = new Take { ProductionId = "p1", AuditionId = "a1", Number = 2, Duration = 12.6, CapturedAt = 1700000000 };
        take.FileName = take.Id + ".mp4";
        var ws = new Workspace { OwnerId = "owner-1", Productions = [new("p1", "Show", "Org", true)], Takes = [take] };
        return (ws, new Operation { OwnerId = "owner-1", ProductionId = "p1", AuditionId = "a1", Kind = "take", EntityId = take.Id }, take);
    }

    [Theory]
    [InlineData("originalName")]
    [InlineData("filename")]
    public async Task TakeAlreadyOnLannetecIsAcceptedWithoutUpload(string field)
    {
        var (ws, op, take) = TakeOperation();
        op.WriteStarted = true;
        // The $$$ raw string makes {{{…}}} the interpolation hole, so single JSON braces stay
        // literal. Submission s9 holds a video whose field matches the take's file name, so it
        // counts as already delivered.
        var fake = new FakeLannetec().On("GET /api/auditions/a1", JsonNode.Parse($$$"""
            {"data":{"id":"a1","selfTapeSubmissions":[{"id":"s1","videos":[{"{{{field}}}":"other.mp4"}]},{"id":"s9","videos":[{"{{{field}}}":"{{{take.FileName}}}"}]}]}}
            """)!);
        int writes = 0;
        Assert.Equal("s9", await new CastingApi(fake, "token", "owner-1").Deliver(op, ws, Vault(), () => writes++));
        Assert.Equal(0, writes);
        Assert.Empty(fake.To("POST", "/api/auditions/a1/videos"));
    }

    [Fact]
    public async Task NewTakeIsUploadedUnlessAnEarlierUploadWasInterrupted()
    {
        var (ws, op, take) = TakeOperation();
        var vault = Vault();
        var video = RandomNumberGenerator.GetBytes(5000);
        Encrypt(vault, video, take.Id);
        var fake = new FakeLannetec().On("GET /api/auditions/a1", new { id = "a1", selfTapeSubmissions = new[] { new { id = "s1", videos = new[] { new { originalName = "other.mp4" } } } } })
            .On("POST /api/auditions/a1/videos", new { data = new { id = "v7" } });
        var api = new CastingApi(fake, "token", "owner-1");
        op.WriteStarted = true;
        // An earlier upload may have reached the server, and no matching video is listed, so
        // Deliver refuses instead of uploading a second time.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.Deliver(op, ws, vault, () => { }));
        Assert.Empty(fake.To("POST", "/api/auditions/a1/videos"));

        op.WriteStarted = null;
        int writes = 0;
        Assert.Equal("v7", await api.Deliver(op, ws, vault, () => writes++));
        var sent = Assert.Single(fake.To("POST", "/api/auditions/a1/videos"));
        Assert.Equal(1, writes);
        // Each value must appear as its own multipart field body; capturedAt uses the round-trip
        // "o" format.
        foreach (var (name, value) in new[] { ("takeNumber", "2"), ("duration", "13"), ("source", "IN_PERSON"), ("capturedAt", DateTimeOffset.FromUnixTimeSeconds(1700000000).ToString("o")) })
            Assert.Contains($"name={name}\r\n\r\n{value}\r\n", sent.Body);
        // IndexOf greater than zero means the plaintext video bytes appear in the request after
        // some leading multipart text.
        Assert.True(sent.Bytes.AsSpan().IndexOf(video) > 0);
        // Upload staging files named upload-* must be cleaned up after a successful send.
        Assert.Empty(Directory.GetFiles(vault.Root, "upload-*"));
    }

    [Fact]
    public async Task SlateRenderKeepsAnOutputItDidNotWrite()
    {
        string output = Path.Combine(root, "earlier.mp4");
        File.WriteAllText(output, "earlier take");
        var take = new Take { TalentName = "Ada", Role = "Lead", Number = 1, Slate = new("Show", "Org", "", "", null) };
        // The input file does not exist, so rendering throws, and the existing output must keep
        // its earlier content.
        await Assert.ThrowsAnyAsync<Exception>(() => RecordingSlates.Render(Path.Combine(root, "missing.mp4"), take, output, []));
        Assert.Equal("earlier take", File.ReadAllText(output));
    }
}
