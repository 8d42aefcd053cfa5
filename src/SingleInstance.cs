using System.Diagnostics;
using System.IO;
using System.IO.Pipes;

namespace ValnoTia;

/// <summary>
/// One ValnoTia per session: the first holder of the named mutex listens on a pipe,
/// later launches send it their request (1 = full screen, 0 = background).
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    private readonly Mutex mutex;
    private readonly string pipeName;
    private readonly CancellationTokenSource stopped = new();

    internal bool IsPrimary { get; }

    internal SingleInstance(string name)
    {
        mutex = new Mutex(false, $@"Local\{name}", out bool createdNew);
        IsPrimary = createdNew;
        pipeName = $"{name}.{Process.GetCurrentProcess().SessionId}";
    }

    /// <summary>Receives each later launch's request; it runs on the caller's synchronization context.</summary>
    internal async void Listen(Action<bool> request)
    {
        var buffer = new byte[1];
        while (!stopped.IsCancellationRequested)
        {
            await using var server = new NamedPipeServerStream(
                pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await server.WaitForConnectionAsync(stopped.Token);
                if (await server.ReadAsync(buffer, stopped.Token) == 1) request(buffer[0] == 1);
            }
            catch (OperationCanceledException) { }
            catch (IOException) { } // a launch that left before sending
        }
    }

    internal async Task NotifyAsync(bool fullScreen)
    {
        await using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.Asynchronous);
        await client.ConnectAsync(5000);
        await client.WriteAsync(new[] { (byte)(fullScreen ? 1 : 0) });
    }

    public void Dispose()
    {
        stopped.Cancel();
        mutex.Dispose();
    }
}
