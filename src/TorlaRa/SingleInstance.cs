/*
 * Keeps one process per name. The first process owns a named mutex, writes its process id into a
 * small shared memory map, and waits on a named auto-reset event to run activate. Any later
 * process reads that id, allows the owner to take the foreground, and signals the event so the
 * owner activates itself.
 */
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;

namespace TorlaRa;

internal sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activation;
    private readonly MemoryMappedFile _owner;
    private readonly RegisteredWaitHandle? _wait;
    public bool IsFirst { get; }
    public int OwnerProcessId { get; }

    public SingleInstance(string name, Action activate)
    {
        _activation = new EventWaitHandle(false, EventResetMode.AutoReset, $"{name}-Activate");
        _owner = MemoryMappedFile.CreateOrOpen($"{name}-Owner", sizeof(int));
        _mutex = new Mutex(true, name, out var first);
        IsFirst = first;
        using var accessor = _owner.CreateViewAccessor();
        if (first)
        {
            OwnerProcessId = Environment.ProcessId;
            accessor.Write(0, OwnerProcessId);
            // A timeout of -1 never expires, and false re-arms the wait after each signal, so
            // every later launch runs activate on a thread-pool thread.
            _wait = ThreadPool.RegisterWaitForSingleObject(_activation, (_, _) => activate(), null, -1, false);
            return;
        }
        var clock = Stopwatch.StartNew();
        while ((OwnerProcessId = accessor.ReadInt32(0)) == 0 && clock.Elapsed < TimeSpan.FromSeconds(1)) Thread.Sleep(10);
        // If no id arrived in time, this step is skipped, but the event is still signalled.
        if (OwnerProcessId > 0) AllowSetForegroundWindow((uint)OwnerProcessId);
        _activation.Set();
    }

    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(uint processId);
    public void Dispose()
    {
        _wait?.Unregister(null);
        _activation.Dispose();
        _mutex.Dispose();
        _owner.Dispose();
    }
}
