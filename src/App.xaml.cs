/*
 * Starts the WinUI app under startup diagnostics, keeps it to a single instance and routes browser
 * sign-in returns to whichever sign-in is waiting. OnLaunched passes the activation callback to
 * the single-instance guard. If another instance already owns it, this process exits. Otherwise it
 * opens the main window and listens for values forwarded by later launches, handing each to
 * BrowserSignIn on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using EvraNex.Core;

namespace EvraNex;

public partial class App : Application
{
    private Window? window;
    private readonly SingleInstance instance = new();

    public App()
    {
        StartupDiagnostics.Begin();
        // Registered before resources load, so unhandled exceptions raised after this point are
        // also recorded.
        UnhandledException += (_, error) => StartupDiagnostics.Unhandled(error.Exception);
        try
        {
            InitializeComponent();
            StartupDiagnostics.Step("Application resources loaded");
        }
        catch (Exception error)
        {
            StartupDiagnostics.Failed(error);
            // Rethrown so a failed resource load still stops startup after it is logged.
            throw;
        }
    }

    /// <summary>
    /// Being async void, nothing awaits this method, so every failure is caught here and ends the
    /// app.
    /// </summary>
    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        try
        {
            var initial = WindowsPackage.ActivationCallback();
            StartupDiagnostics.Step("Opening the app instance");
            // A false result means the activation went to an instance that is already running, so
            // this process quits.
            if (!await instance.Enter(initial))
            {
                StartupDiagnostics.Step("Activation forwarded to the open window");
                Exit();
                return;
            }
            StartupDiagnostics.Step("Creating the main window");
            window = new MainWindow();
            window.Activate();
            StartupDiagnostics.Step("Main window activated");
            // Forwarded values may arrive off the UI thread, so TryEnqueue moves them onto the
            // window's dispatcher before any sign-in or window code runs.
            instance.Listen(value => window.DispatcherQueue.TryEnqueue(() =>
            {
                BrowserSignIn.Receive(value);
                window.Activate();
            }));
            window.Closed += (_, _) => instance.Dispose();
        }
        catch (Exception error)
        {
            StartupDiagnostics.Failed(error);
            Exit();
        }
    }
}

static class BrowserSignIn
{
    /// <summary>
    /// Holds at most one sign-in at a time; Receive only completes this one.
    /// </summary>
    static BrowserReturn? pending;

    public static void Cancel() => pending?.Cancel();

    public static void Receive(string value) => StartupDiagnostics.Step(
        pending is not null && pending.Receive(value)
            ? "Browser return matched the waiting sign-in"
            : "Browser return ignored (no matching pending sign-in)");

    public static async Task<Dictionary<string, string>> Open(string method)
    {
        if (pending is not null) throw new InvalidOperationException("A sign-in window is already open.");
        // Without package identity, the return URI only reaches this app if the per-user open
        // command is exactly this executable followed by a quoted "%1". The comparison ignores
        // case, and a missing key yields null and fails the check.
        if (!WindowsPackage.HasIdentity)
        {
            using var command = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\lannetec-casting\shell\open\command");
            var expected = "\"" + Environment.ProcessPath + "\" \"%1\"";
            if (!string.Equals(command?.GetValue(null) as string, expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Install LANNETEC Casting to finish browser sign-in. You can also sign in with your LANNETEC password.");
        }

        var attempt = new BrowserReturn();
        pending = attempt;
        // The finally block runs on success, timeout or failure, and clears pending only if it
        // still refers to this attempt.
        try
        {
            StartupDiagnostics.Step("Opening browser sign-in");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(attempt.Proof.Address(method).AbsoluteUri) { UseShellExecute = true });
            // WaitAsync throws a TimeoutException if no matching return arrives within ten
            // minutes.
            var result = await attempt.Completion.WaitAsync(TimeSpan.FromMinutes(10));
            StartupDiagnostics.Step("Exchanging the browser return");
            return result;
        }
        finally { attempt.Cancel(); if (ReferenceEquals(pending, attempt)) pending = null; }
    }
}
