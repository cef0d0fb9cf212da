/*
 * Exercises InstanceControl's shutdown pipe and update gate inside the test process, using its own
 * process as the target.
 */
using System.Diagnostics;
using TorlaRa.Core;

namespace TorlaRa.Tests;

// One class, so that no other test listens on this process's pipe meanwhile.
public class InstanceControlTests
{
    [Fact]
    public void RequestReachesTheListenerAndIsAcknowledged()
    {
        var requests = 0;
        using (new InstanceControl(() => Interlocked.Increment(ref requests)))
        {
            // Two requests in a row both succeed, because the listener creates a fresh pipe server
            // after each acknowledged request.
            Assert.True(InstanceControl.RequestShutdown(Process.GetCurrentProcess(), true, 5000));
            Assert.True(InstanceControl.RequestShutdown(Process.GetCurrentProcess(), true, 5000));
        }
        Assert.Equal(2, requests);
    }

    [Fact]
    public void RequestWithNoListenerFailsWithinItsTimeout()
    {
        var clock = Stopwatch.StartNew();
        // With nobody listening, the connect attempt waits out the 300 ms timeout and returns
        // false; the upper bound leaves room for slow machines.
        Assert.False(InstanceControl.RequestShutdown(Process.GetCurrentProcess(), true, 300));
        Assert.InRange(clock.ElapsedMilliseconds, 250, 3000);
    }

    [Fact]
    public void DisposedControlIsReplacedInTheSameProcess()
    {
        var first = 0;
        var second = 0;
        // Disposing cancels and awaits the listening task, which frees the pipe name for the
        // second instance.
        new InstanceControl(() => first++).Dispose();
        using (new InstanceControl(() => second++))
            Assert.True(InstanceControl.RequestShutdown(Process.GetCurrentProcess(), true, 5000));
        Assert.Equal((0, 1), (first, second));
    }

    [Fact]
    public void UpdateGateIsInForceOnlyWhileHeld()
    {
        Assert.False(InstanceControl.UpdateInProgress);
        using (InstanceControl.CreateUpdateGate())
            Assert.True(InstanceControl.UpdateInProgress);
        Assert.False(InstanceControl.UpdateInProgress);
    }
}
