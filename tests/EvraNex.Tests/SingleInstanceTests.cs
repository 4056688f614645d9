using System.IO.Pipes;
using System.Reflection;

namespace EvraNex.Tests;

public class SingleInstanceTests
{
    // Synchronous on purpose: the owning mutex must be released by the thread that took it.
    [Fact]
    public void SecondInstanceHandsItsLinkToTheFirstAndLeaves()
    {
        using var first = new SingleInstance();
        Assert.True(first.Enter("").GetAwaiter().GetResult());
        var received = new TaskCompletionSource<string>();
        _ = first.Listen(value => received.TrySetResult(value));

        // An oversized frame is dropped and the pipe opens again for the next launch.
        string name = (string)typeof(SingleInstance).GetField("name", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(first)!;
        using (var rogue = new NamedPipeClientStream(".", name, PipeDirection.Out, PipeOptions.CurrentUserOnly))
        {
            rogue.Connect(3000);
            rogue.Write(BitConverter.GetBytes(9000));
            rogue.Write(System.Text.Encoding.UTF8.GetBytes(new string('x', 9000)));
            // The pipe breaks once the first instance has dropped the frame.
            for (int i = 0; i < 300; i++)
            {
                try { rogue.Write(new byte[64]); Thread.Sleep(10); }
                catch (IOException) { break; }
            }
        }

        // Another thread stands in for the second process: the mutex is already held.
        bool owns = Task.Run(async () =>
        {
            using var second = new SingleInstance();
            return await second.Enter("lannetec-casting://auth-callback?code=1&state=2");
        }).GetAwaiter().GetResult();
        Assert.False(owns);
        Assert.True(received.Task.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal("lannetec-casting://auth-callback?code=1&state=2", received.Task.Result);
    }
}
