/*
 * Holds the fixed settings for one release channel: the channel name, web and API origins, the
 * callback scheme and full callback address, the local storage folder, the instance and update
 * name prefixes, a display label and the update download base.
 */
namespace EvraNex.Core;

public static class CastingEnvironment
{
    /// <summary>
    /// Vault mixes Channel into every file's associated data, so changing it leaves existing
    /// encrypted files unreadable.
    /// </summary>
    public const string Channel = "production";
    public const string WebHost = "app.castingsuite.example";
    public const string ApiOrigin = "https://api.castingsuite.example";
    public const string CallbackScheme = "lannetec-casting";
    public const string StorageFolder = "LANNETEC Casting Workspace";
    public const string InstancePrefix = "LANNETEC.Casting.Production.";
    public const string UpdatePrefix = "LANNETEC-Casting-";
    public const string Label = "LANNETEC";
    public const string WebOrigin = "https://app.castingsuite.example";
    public const string ApiBase = "https://api.castingsuite.example/api";
    public const string Callback = "lannetec-casting://auth-callback";
    public const string UpdateBase = "https://downloads.castingsuite.example/casting/native/production/";
}
