/*
 * Lets one process per user own the window, using a Local mutex named from a hash of the user
 * name. Enter decides ownership; a non-owner sends its callback over a pipe of the same name as a
 * four-byte length followed by UTF-8 bytes. The owner runs Listen to receive those strings, and
 * Dispose stops the loop and releases the mutex only if this process owns it.
 */
using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvraNex.Core;

namespace EvraNex;

/// <summary>
/// Keeps one window per user. The window belongs to the first process; later
/// processes forward their callback through a named pipe and leave.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    private readonly string name = CastingEnvironment.InstancePrefix +
        Vault.Hash(Environment.UserName)[..20];
    private readonly CancellationTokenSource stop = new();
    private Mutex? mutex;
    public bool OwnsWindow { get; private set; }

    public async Task<bool> Enter(string callback)
    {
        // Requesting initial ownership means only the first creator holds the mutex; later callers
        // get first false and must not release it.
        mutex = new Mutex(true, "Local\\" + name, out bool first);
        OwnsWindow = first;
        if (first) return true;
        using NamedPipeClientStream pipe = new(".", name, PipeDirection.Out,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await pipe.ConnectAsync(3000);
        // Callbacks longer than 8192 characters are replaced by an empty string before encoding.
        byte[] data = Encoding.UTF8.GetBytes(callback.Length <= 8192 ? callback : "");
        await pipe.WriteAsync(BitConverter.GetBytes(data.Length));
        await pipe.WriteAsync(data);
        await pipe.FlushAsync();
        return false;
    }

    public async Task Listen(Action<string> receive)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                using NamedPipeServerStream pipe = new(name, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(stop.Token);
                using CancellationTokenSource timeout =
                    CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                // Once connected, the sender has three seconds to deliver both length and payload;
                // a stalled client is dropped and the loop waits for the next one.
                timeout.CancelAfter(TimeSpan.FromSeconds(3));
                byte[] length = new byte[4];
                await pipe.ReadExactlyAsync(length, timeout.Token);
                int size = BitConverter.ToInt32(length);
                if (size < 0 || size > 8192) continue;
                byte[] data = new byte[size];
                await pipe.ReadExactlyAsync(data, timeout.Token);
                receive(Encoding.UTF8.GetString(data));
            }
            catch (OperationCanceledException) { }
            catch (IOException) { }
        }
    }

    public void Dispose()
    {
        stop.Cancel();
        if (OwnsWindow) mutex?.ReleaseMutex();
        mutex?.Dispose();
        stop.Dispose();
    }
}
