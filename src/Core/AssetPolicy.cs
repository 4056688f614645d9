using System;
using System.IO;

namespace EvraNex.Core;

/// <summary>
/// Where image, script and recording assets may be fetched from, and which of them get the
/// account's credentials.
/// </summary>
public static class AssetPolicy
{
    /// <summary>
    /// A relative path resolves against the API's origin; anything that is not https is refused.
    /// </summary>
    public static Uri Address(string raw, Uri apiBase)
    {
        var address = new Uri(new Uri(apiBase.GetLeftPart(UriPartial.Authority)), raw);
        if (address.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("A saved file has an address that is not secure.");
        return address;
    }

    /// <summary>
    /// The bearer and production header go only to the API's own origin, never to a storage host.
    /// </summary>
    public static bool Authenticates(Uri address, Uri apiBase) =>
        address.Scheme == Uri.UriSchemeHttps && Uri.Compare(address, apiBase, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
}
