/*
 * Stores small per-name secrets as files encrypted for the current Windows user through
 * DataProtectionProvider, under a Credentials folder in the app's local data root. Each owner's
 * vault key is itself one such secret.
 */
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Windows.Security.Cryptography.DataProtection;
using Windows.Storage.Streams;
using EvraNex.Core;

namespace EvraNex;
internal static class Secrets
{
    internal static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CastingEnvironment.StorageFolder);
    /// <summary>
    /// File names are Vault.Hash of the name with a .dpapi extension, and the Credentials folder is
    /// created on each lookup if absent.
    /// </summary>
    private static string PathFor(string name) => Path.Combine(Directory.CreateDirectory(Path.Combine(Root, "Credentials")).FullName, Vault.Hash(name) + ".dpapi");
    public static async Task<byte[]> Read(string name)
    {
        string path = PathFor(name);
        // A missing file yields null rather than an exception, which OpenVault uses to detect that
        // no key exists yet.
        return !File.Exists(path) ? null
            : (await new DataProtectionProvider().UnprotectAsync(File.ReadAllBytes(path).AsBuffer())).ToArray();
    }
    // The caller can reject its captured account before the protected value is written.
    public static async Task Write(string name, byte[] value, Func<bool> canCommit = null)
    {
        // The "LOCAL=user" descriptor protects to the current Windows user; only this step runs
        // before canCommit is checked, so a rejected account leaves no file written.
        IBuffer protectedValue = await new DataProtectionProvider("LOCAL=user").ProtectAsync(value.AsBuffer());
        if (canCommit is not null && !canCommit())
            throw new InvalidOperationException("The signed-in account changed.");
        Vault.AtomicWrite(PathFor(name), protectedValue.ToArray());
    }
    /// <summary>
    /// File.Delete throws nothing when the file is already gone.
    /// </summary>
    public static void Remove(string name) => File.Delete(PathFor(name));
    /// <summary>Opens the owner's vault with a stable random key, protected by Windows.</summary>
    public static async Task<Vault> OpenVault(string owner)
    {
        string name = "vault-" + Vault.Hash(owner);
        byte[] key = await Read(name);
        // A new 32-byte key is created and stored only when none exists, so later calls for the
        // same owner return the same key.
        if (key is null) { key = RandomNumberGenerator.GetBytes(32); await Write(name, key); }
        return new(owner, Path.Combine(Root, Vault.Hash(owner)), key);
    }
}
