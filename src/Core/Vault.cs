/*
 * Keeps one owner's workspace, per-take receipts and take media under a root folder, encrypted
 * with AES-GCM using a caller-supplied key. Each sealed blob is a 12-byte nonce, then the
 * ciphertext, then a 16-byte tag. Its associated data binds a version string, the channel, the
 * owner id and a purpose label, so a file moved to another take's name or read under another owner
 * fails authentication. Writes go through a flushed temporary file that is then swapped into
 * place. Media is stored as numbered chunks with a manifest written last.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvraNex.Core;

/// <summary>Local encrypted workspace and captured takes, bound to the owner id.</summary>
public sealed class Vault
{
    private readonly string owner;
    private readonly byte[] key;
    /// <summary>
    /// Creates the root folder if it is missing and keeps its absolute path; AesGcm accepts only a
    /// 16, 24 or 32 byte key.
    /// </summary>
    public Vault(string owner, string root, byte[] key) { this.owner = owner; this.key = key; Root = Directory.CreateDirectory(root).FullName; }
    public string Root { get; }
    private byte[] Associated(string purpose) => Encoding.UTF8.GetBytes($"LANNETEC-Casting-v1|{CastingEnvironment.Channel}|{owner}|{purpose}");
    /// <summary>
    /// Lowercase hex of a SHA-256 digest over the UTF-8 text, so the result is always 64
    /// characters.
    /// </summary>
    public static string Hash(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    private byte[] Seal(byte[] data, string purpose)
    {
        // A fresh random nonce for every seal, since reusing a nonce with the same key breaks GCM.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[data.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(nonce, data, cipher, tag, Associated(purpose));
        return [.. nonce, .. cipher, .. tag];
    }
    private byte[] Open(byte[] data, string purpose)
    {
        // 28 is the 12-byte nonce plus the 16-byte tag, so an empty payload seals to exactly 28
        // bytes; a wrong key, wrong purpose or any altered byte makes Decrypt throw.
        if (data.Length < 28) throw new CryptographicException("The saved file is incomplete.");
        var plain = new byte[data.Length - 28];
        using var aes = new AesGcm(key, 16);
        aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(12, plain.Length), data.AsSpan(^16), plain, Associated(purpose));
        return plain;
    }
    public static void AtomicWrite(string path, byte[] data)
    {
        // The temporary file sits in the target's own folder so Replace or Move stays on the same
        // volume.
        var temporary = Path.Combine(Path.GetDirectoryName(path)!, $".{Guid.NewGuid()}.tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { stream.Write(data); stream.Flush(true); }
            // File.Replace needs an existing destination, so the first write of a path uses Move
            // instead.
            if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    // Copies the file unchanged through a staging file.
    public static void ExportCopy(string source, string target)
    {
        var temporary = Path.Combine(Path.GetDirectoryName(target)!, $".casting-{Guid.NewGuid()}.partial");
        try
        {
            // Copies in 1 MiB steps so a large take is never held in memory whole.
            using (var input = File.OpenRead(source)) using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1048576, FileOptions.WriteThrough)) { input.CopyTo(output); output.Flush(true); }
            if (File.Exists(target)) File.Replace(temporary, target, null); else File.Move(temporary, target);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    public void Save(Workspace workspace)
    {
        // Refuses a workspace whose owner differs from the one this vault seals for.
        if (workspace.OwnerId != owner) throw new InvalidOperationException("Workspace owner mismatch.");
        AtomicWrite(Path.Combine(Root, "workspace.aes"), Seal(JsonSerializer.SerializeToUtf8Bytes(workspace, Json.Options), "workspace"));
    }
    public Workspace? Load()
    {
        var path = Path.Combine(Root, "workspace.aes");
        if (!File.Exists(path)) return null;
        var workspace = JsonSerializer.Deserialize<Workspace>(Open(File.ReadAllBytes(path), "workspace"), Json.Options) ?? throw new InvalidDataException("Invalid saved workspace.");
        // Only version 1 is accepted, and the owner is checked again after decryption.
        if (workspace.OwnerId != owner || workspace.Version != 1) throw new InvalidDataException("Workspace owner or version mismatch.");
        workspace.RecoverQueue();
        return workspace;
    }
    public string CapturePath(string id)
    {
        // Accepting only a GUID keeps separators and ".." out of the built path.
        if (!Guid.TryParse(id, out _)) throw new InvalidDataException("Invalid take identifier.");
        return Path.Combine(Directory.CreateDirectory(Path.Combine(Root, "Captures")).FullName, id + ".mp4");
    }
    // -- Local receipts: encrypted record per take --
    public void SaveReceipt(Take take) => AtomicWrite(Path.Combine(Root, take.Id + ".receipt"), Seal(JsonSerializer.SerializeToUtf8Bytes(take, Json.Options), "receipt-" + take.Id));
    /// <summary>
    /// The purpose comes from each file's name, so a renamed receipt fails to open; the query is
    /// lazy, and one bad file throws partway through enumeration.
    /// </summary>
    public IEnumerable<Take> Receipts() => Directory.EnumerateFiles(Root, "*.receipt").Select(path => JsonSerializer.Deserialize<Take>(Open(File.ReadAllBytes(path), "receipt-" + Path.GetFileNameWithoutExtension(path)), Json.Options)!);
    public void RemoveReceipt(string id) => File.Delete(Path.Combine(Root, id + ".receipt"));
    // -- Encrypted per-take media: 4 MiB GCM chunks and an encrypted manifest --
    private sealed record Manifest(int Chunks, long Bytes);
    private string MediaDirectory(string id) => Guid.TryParse(id, out _) ? Path.Combine(Root, "take-" + id) : throw new InvalidDataException("Invalid media identifier.");
    public void RemoveMedia(string id) { var directory = MediaDirectory(id); if (Directory.Exists(directory)) Directory.Delete(directory, true); }
    /// <summary>
    /// Caps thumbnails at 1,048,576 bytes; it is sealed under the purpose "id/thumbnail", separate
    /// from the media chunks.
    /// </summary>
    public void SaveThumbnail(byte[] data, string id) { if (data.Length > 1048576) throw new InvalidDataException("The thumbnail is too large."); AtomicWrite(Path.Combine(MediaDirectory(id), "thumbnail.aes"), Seal(data, id + "/thumbnail")); }
    public byte[]? Thumbnail(string id) { var path = Path.Combine(MediaDirectory(id), "thumbnail.aes"); return File.Exists(path) ? Open(File.ReadAllBytes(path), id + "/thumbnail") : null; }
    // Encrypts the source file into numbered chunks followed by the manifest.
    public void EncryptMedia(string source, string id)
    {
        var directory = Directory.CreateDirectory(MediaDirectory(id)).FullName;
        using var input = File.OpenRead(source);
        // 4 << 20 is 4,194,304 bytes. For a 10 MiB source with full reads, the chunks hold 4, 4
        // and 2 MiB, and the manifest records (3, 10485760).
        var buffer = new byte[4 << 20];
        int index = 0; long total = 0;
        while (input.Read(buffer) is var count and > 0)
        { AtomicWrite(Path.Combine(directory, $"{index}.aes"), Seal(buffer.AsSpan(0, count).ToArray(), $"{id}/{index}")); index++; total += count; }
        // An empty source leaves no chunks and no manifest, so the take cannot be decrypted later.
        if (total == 0) throw new InvalidDataException("The camera did not produce a playable take. Capture kept for recovery.");
        // The manifest is written last, so an interrupted encryption leaves no manifest and
        // DecryptMedia fails on it.
        AtomicWrite(Path.Combine(directory, "manifest.aes"), Seal(JsonSerializer.SerializeToUtf8Bytes(new Manifest(index, total), Json.Options), id + "/manifest"));
    }
    public void DecryptMedia(string id, string target)
    {
        var directory = MediaDirectory(id);
        var manifest = JsonSerializer.Deserialize<Manifest>(Open(File.ReadAllBytes(Path.Combine(directory, "manifest.aes")), id + "/manifest"), Json.Options)!;
        // Rejects chunk counts outside 1 to 100,000 before any chunk is read.
        if (manifest.Chunks is < 1 or > 100000) throw new InvalidDataException("Invalid media manifest.");
        // Stays false on any exception, so the finally block deletes the partial target.
        bool complete = false;
        try
        {
            using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None); long total = 0;
            // Each chunk's purpose includes its index, so swapped or reordered chunk files fail
            // authentication.
            for (int i = 0; i < manifest.Chunks; i++) { var plain = Open(File.ReadAllBytes(Path.Combine(directory, $"{i}.aes")), $"{id}/{i}"); output.Write(plain); total += plain.Length; }
            // A byte total that differs from the manifest means chunks are missing or altered in
            // length.
            if (total != manifest.Bytes) throw new InvalidDataException("The local take is incomplete.");
            output.Flush(true); complete = true;
        }
        finally { if (!complete && File.Exists(target)) File.Delete(target); }
    }
}
