using System.Diagnostics;
using System.IO.Pipes;

namespace TorlaRa.Core;

/// <summary>
/// The installer's side of a running TorlaRa: an update gate that every process of the user sees,
/// and a per-process pipe on which the installer asks that process to shut down.
/// </summary>
public sealed class InstanceControl : IDisposable
{
    private static readonly string _gateName = "Local\\TorlaRa-Update-" + Environment.UserName;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _listening;

    /// <summary>True while any process of this user holds an update gate.</summary>
    public static bool UpdateInProgress
    {
        get
        {
            if (!Mutex.TryOpenExisting(_gateName, out var gate)) return false;
            gate.Dispose();
            return true;
        }
    }

    /// <summary>Holds the update gate until disposed.</summary>
    public static IDisposable CreateUpdateGate() => new Mutex(false, _gateName);

    /// <summary>Runs <paramref name="shutdown"/> for each shutdown request addressed to this process, then acknowledges it.</summary>
    public InstanceControl(Action shutdown)
    {
        _listening = Task.Run(async () =>
        {
            var request = new byte[1];
            while (!_stop.IsCancellationRequested)
            {
                using var pipe = new NamedPipeServerStream(PipeName(Environment.ProcessId), PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                try
                {
                    await pipe.WaitForConnectionAsync(_stop.Token);
                    if (await pipe.ReadAsync(request, _stop.Token) != 1) continue;
                    shutdown();
                    await pipe.WriteAsync(request, _stop.Token);
                }
                catch (OperationCanceledException) { return; }
                catch (IOException) { }
            }
        });
    }

    /// <summary>Asks <paramref name="process"/> to shut down; false when it does not answer within the timeout.</summary>
    public static bool RequestShutdown(Process process, bool waitForAcknowledgement, int timeoutMilliseconds)
    {
        using var timeout = new CancellationTokenSource(timeoutMilliseconds);
        using var pipe = new NamedPipeClientStream(".", PipeName(process.Id), PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try
        {
            var message = new byte[] { 1 };
            pipe.ConnectAsync(timeout.Token).GetAwaiter().GetResult();
            pipe.WriteAsync(message, timeout.Token).AsTask().GetAwaiter().GetResult();
            return !waitForAcknowledgement || pipe.ReadAsync(message, timeout.Token).AsTask().GetAwaiter().GetResult() == 1;
        }
        catch (Exception error) when (error is OperationCanceledException or IOException or TimeoutException) { return false; }
    }

    private static string PipeName(int processId) => $"TorlaRa-Shutdown-{processId}";

    public void Dispose()
    {
        _stop.Cancel();
        _listening.Wait();
        _stop.Dispose();
    }
}
