/*
 * Keeps a plain-text launch log under local application data. Begin prepares the folder and
 * rotates a large log, Step appends timestamped lines tagged with the process id, and Failed also
 * shows a blocking error box naming the log path. Begin and Step swallow their own exceptions, so
 * a logging failure does not stop startup.
 */
using System.Runtime.InteropServices;

namespace EvraNex;

/// <summary>
/// Writes the last launch's stages and the fatal stack to a bounded local log,
/// and tells the user where that log is when startup fails.
/// </summary>
internal static class StartupDiagnostics
{
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Core.CastingEnvironment.StorageFolder, "Diagnostics", "last-launch.log");

    public static void Begin()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            // Past 262144 bytes (256 KiB) the log is renamed to last-launch.log.previous,
            // replacing any older copy, so at most two log files exist.
            if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 262144)
                File.Move(LogPath, LogPath + ".previous", overwrite: true);
            Step($"Casting startup ({RuntimeInformation.ProcessArchitecture})");
        }
        catch { }
    }

    public static void Step(string stage)
    {
        try
        {
            File.AppendAllText(LogPath, $"{DateTimeOffset.UtcNow:O} [{Environment.ProcessId}] {stage}\n");
        }
        catch { }
    }

    public static void Unhandled(Exception error)
    {
        Step($"Unhandled {error.GetType().FullName}, HRESULT 0x{error.HResult:X8}\n" +
             error.StackTrace);
    }

    public static void Failed(Exception error)
    {
        Step(error.ToString());
        // Flag 0x10 shows the error icon, and the zero window handle gives the box no owner.
        MessageBox(IntPtr.Zero,
            "Casting could not open. The startup details have been saved locally so " +
            $"this installation can be repaired.\n\n{LogPath}",
            "LANNETEC Casting — startup problem", 0x10);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(IntPtr window, string text, string caption, uint type);
}
