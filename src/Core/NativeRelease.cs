/*
 * Parses and checks a small JSON update manifest for the native app, then orders it against the
 * running version. Read rejects input that is oversized, malformed or does not match the requested
 * platform and architecture. Compare ranks by version first and by build second.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace EvraNex.Core;
public sealed record NativeRelease(int Schema,string Product,string Channel,string Platform,
    string Architecture,string Version,int Build,string Url,string Sha256,long Size,string Notes)
{
    public const string Base=CastingEnvironment.UpdateBase;
    /// <summary>
    /// Accepts only three dot-separated numbers of up to six digits with no leading zeros, so Parse
    /// cannot fail or overflow; "1.2.3" passes, while "1.02.3" or "1.2" throw.
    /// </summary>
    static System.Version VersionNumber(string? value){if(value==null||!Regex.IsMatch(value,@"\A(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})\z"))throw new InvalidDataException("The update has an invalid version.");return System.Version.Parse(value);}
    public static NativeRelease Read(byte[] bytes,string platform,string architecture)
    {
        // The 64 KiB limit is checked before any JSON parsing.
        if(bytes.Length>64*1024)throw new InvalidDataException("The update response is too large.");
        var release=JsonSerializer.Deserialize<NativeRelease>(bytes,new JsonSerializerOptions{PropertyNameCaseInsensitive=true})??throw new InvalidDataException("Missing update information.");
        // Version is checked before it is built into the expected file name below.
        VersionNumber(release.Version);
        // Any platform other than macos gets "exe"; the platform itself is only checked later.
        var extension=platform=="macos"?"zip":"exe";
        var expectedFile=CastingEnvironment.UpdatePrefix+release.Version+"-build"+release.Build+"-"+platform+"-"+architecture+"."+extension;
        // Every field must match the requested platform and architecture. The URL must equal the
        // exact expected path, e.g. Base +
        // "windows-x64/LANNETEC-Casting-1.2.3-build45-windows-x64.exe".
        if(platform is not ("windows" or "macos")||architecture is not ("arm64" or "x64")||release.Schema!=1||release.Product!="lannetec-casting-native"||release.Channel!="production"||release.Platform!=platform||release.Architecture!=architecture||release.Build is < 1 or >2_000_000_000||release.Size is < 1 or > 1_073_741_824||release.Notes==null||release.Notes.Length>4000||release.Sha256==null||!Regex.IsMatch(release.Sha256,"\\A[a-f0-9]{64}\\z")||release.Url!=Base+platform+"-"+architecture+"/"+expectedFile)
            throw new InvalidDataException("This update is not compatible with your version of Casting.");
        return release;
    }
    public int Compare(string current,int build)
    {
        // A positive result means this release is newer. For example, 1.2.3 build 45 against
        // current 1.2.3 build 40 ties on version and then falls to the build comparison, which is
        // positive.
        int comparison=VersionNumber(Version).CompareTo(VersionNumber(current));return comparison==0?Build.CompareTo(build):comparison;
    }
}
