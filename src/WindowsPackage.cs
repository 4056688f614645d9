/*
 * Tells packaged installs from unpackaged ones by asking the system for the current package's full
 * name. It also chooses where the launch callback string comes from on each path.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel.Activation;

namespace EvraNex;

internal static class WindowsPackage
{
    public static bool HasIdentity
    {
        get
        {
            uint length = 0;
            // Passing a zero length and no buffer only probes; a packaged process reports the size
            // it needs through length.
            int result = GetCurrentPackageFullName(ref length, IntPtr.Zero);
            return result switch
            {
                122 when length > 0 => true, // ERROR_INSUFFICIENT_BUFFER: identity exists.
                15700 => false,    // APPMODEL_ERROR_NO_PACKAGE: unpackaged.
                _ => throw new Win32Exception(result, "Could not read this installation's package identity."),
            };
        }
    }

    /// <summary>
    /// Packaged protocol bootstrap arrives as an activation event; unpackaged
    /// fallback arrives as argv[1].
    /// </summary>
    public static string ActivationCallback()
    {
        if (HasIdentity)
        {
            AppActivationArguments activation = AppInstance.GetCurrent().GetActivatedEventArgs();
            if (activation.Kind == ExtendedActivationKind.Protocol &&
                activation.Data is IProtocolActivatedEventArgs protocol)
                return protocol.Uri.AbsoluteUri;
            // Non-protocol activations, such as a plain launch, yield an empty callback.
            return "";
        }
        // Unpackaged launches take the first argument after the executable path, or an empty
        // string when none was passed.
        return Environment.GetCommandLineArgs().Skip(1).FirstOrDefault() ?? "";
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref uint packageFullNameLength,
        nint packageFullName);

    public static Uri UpdatesUri { get; } = new("ms-windows-store://downloadsandupdates");
}
