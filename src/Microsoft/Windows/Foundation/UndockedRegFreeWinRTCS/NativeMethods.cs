/*
 * Imports one native Windows App SDK entry point by its exact export name, using Unicode
 * marshalling.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

// Windows App SDK runtime bootstrap.
internal static class NativeMethods
{
    [DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int WindowsAppRuntime_EnsureIsLoaded();
}
