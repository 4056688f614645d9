/*
 * Starts the desktop app by loading the Windows App Runtime first. If loading fails, it writes a
 * diagnostic log and shows a message instead of a window. Otherwise it sets up the COM wrappers
 * and hands control to the XAML application loop, which builds App on its own thread.
 */
using WinRT;
using Microsoft.Windows.AppLifecycle;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace EvraNex
{
    public static class Program
    {
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2609")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [STAThread]
        static void Main(string[] args)
        {
            // The Windows App Runtime must be loaded before the first WinRT object; a failure
            // HRESULT stops the start.
            int loaded = Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
            if (loaded < 0)
            {
                StartupDiagnostics.Begin();
                StartupDiagnostics.Failed(System.Runtime.InteropServices.Marshal.GetExceptionForHR(loaded)!);
                return;
            }
            WinRT.ComWrappersSupport.InitializeComWrappers();
            Microsoft.UI.Xaml.Application.Start((p) => {
                var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
                // Installing the dispatcher context before App is built lets awaits inside App
                // resume on the UI thread.
                SynchronizationContext.SetSynchronizationContext(context);
                new EvraNex.App();
            });
        }
    }
}
