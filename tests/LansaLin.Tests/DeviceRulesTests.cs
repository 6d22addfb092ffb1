/*
 * Tests MicrophoneGate and InstallationLock. MicrophoneGate hands out at most one lease at a time
 * on the latest demand, and cancels that lease when the demand changes, is cleared or the gate is
 * disposed. InstallationLock is a shared file lock that yields to an exclusive holder. Demand is a
 * record, so updates compare by value and an equal demand leaves the lease alone. The lock test
 * points XDG_STATE_HOME at a temporary directory and probes the lock file with flock from libc,
 * restoring the variable afterwards.
 */
using System.Runtime.InteropServices;
using LansaLin.Ubuntu;

namespace LansaLin.Tests;

public class DeviceRulesTests
{
    private sealed record Demand(string Name);

    [Fact]
    public void Gate_EqualDemandKeepsLeaseAndChangedDemandCancelsIt()
    {
        using var gate = new MicrophoneGate<Demand>();
        gate.Update(() => new Demand("mic"));
        // Value on the lease carries the demand that was current when it was taken.
        using var lease = gate.TryAcquire(CancellationToken.None)!;
        Assert.Equal("mic", lease.Value.Name);

        gate.Update(() => new Demand("mic"));
        Assert.True(lease.IsCurrent);
        Assert.False(lease.Token.IsCancellationRequested);

        // A demand that differs by value makes the lease stale and cancels its token.
        gate.Update(() => new Demand("pc"));
        Assert.False(lease.IsCurrent);
        Assert.True(lease.Token.IsCancellationRequested);
    }

    [Fact]
    public void Gate_HandsOutOneLeaseAtATime()
    {
        using var gate = new MicrophoneGate<Demand>();
        // With no demand yet, there is no lease to give.
        Assert.Null(gate.TryAcquire(CancellationToken.None));

        gate.Update(() => new Demand("mic"));
        var first = gate.TryAcquire(CancellationToken.None);
        Assert.NotNull(first);
        gate.Update(() => new Demand("pc"));
        // While the first lease is not disposed, no second lease is given, even though the demand
        // changed.
        Assert.Null(gate.TryAcquire(CancellationToken.None));

        first.Dispose();
        // Disposing the first lease frees the gate, and the new lease carries the latest demand.
        using var second = gate.TryAcquire(CancellationToken.None);
        Assert.Equal("pc", second?.Value.Name);
        Assert.True(second!.IsCurrent);
    }

    [Fact]
    public void Gate_ClearIfCurrentIgnoresStaleDemand()
    {
        using var gate = new MicrophoneGate<Demand>();
        var stale = new Demand("mic");
        var current = new Demand("pc");
        gate.Update(() => stale);
        gate.Update(() => current);
        var lease = gate.TryAcquire(CancellationToken.None)!;

        // ClearIfCurrent acts only when its argument matches the current demand, so clearing a
        // stale one leaves the lease current.
        gate.ClearIfCurrent(stale);
        Assert.True(lease.IsCurrent);

        gate.ClearIfCurrent(current);
        Assert.False(lease.IsCurrent);
        Assert.True(lease.Token.IsCancellationRequested);
        lease.Dispose();
        // After clearing and releasing, the gate has no demand and gives no lease.
        Assert.Null(gate.TryAcquire(CancellationToken.None));
    }

    [Fact]
    public void Gate_DisposeCancelsLeaseAndRejectsNewOnes()
    {
        var gate = new MicrophoneGate<Demand>();
        gate.Update(() => new Demand("mic"));
        var lease = gate.TryAcquire(CancellationToken.None)!;

        gate.Dispose();
        Assert.False(lease.IsCurrent);
        Assert.True(lease.Token.IsCancellationRequested);
        lease.Dispose();

        // A disposed gate gives no lease, even after a new Update.
        gate.Update(() => new Demand("pc"));
        Assert.Null(gate.TryAcquire(CancellationToken.None));
    }

    /// <summary>
    /// Advisory file lock from libc, used here to act as a competing exclusive holder of the lock
    /// file.
    /// </summary>
    [DllImport("libc.so.6", SetLastError = true)]
    private static extern int flock(int descriptor, int operation);

    private const int LockExclusiveNonBlocking = 2 | 4;

    /// <summary>
    /// Opens or creates the file and tries a non-blocking exclusive flock, returning true when it
    /// got the lock. The stream comes back either way and must be disposed, which also releases any
    /// lock it holds.
    /// </summary>
    internal static bool TryExclusive(string path, out FileStream file)
    {
        file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        return flock((int)file.SafeFileHandle.DangerousGetHandle(), LockExclusiveNonBlocking) == 0;
    }

    [Fact]
    public void InstallationLock_HoldsSharedLockAndYieldsToExclusiveHolder()
    {
        string? saved = Environment.GetEnvironmentVariable("XDG_STATE_HOME");
        string state = Directory.CreateTempSubdirectory("lansalin-lock-").FullName;
        // InstallationLock is expected to keep its file at this path under XDG_STATE_HOME.
        string path = Path.Combine(state, "dalridex-ubuntu", "installation.lock");
        try
        {
            Environment.SetEnvironmentVariable("XDG_STATE_HOME", state);
            using (var held = InstallationLock.TryAcquire())
            {
                Assert.NotNull(held);
                using (var second = InstallationLock.TryAcquire())
                    Assert.NotNull(second);
                // A flock lock belongs to each open file, so this probe conflicts with the held
                // lock even inside the same process.
                Assert.False(TryExclusive(path, out var probe));
                probe.Dispose();
            }

            // Once every shared holder is released, an exclusive lock succeeds.
            Assert.True(TryExclusive(path, out var exclusive));
            using (exclusive)
                Assert.Null(InstallationLock.TryAcquire());

            using var again = InstallationLock.TryAcquire();
            Assert.NotNull(again);
        }
        finally
        {
            // The variable is process-wide and later tests run in this same process, so it must be
            // restored.
            Environment.SetEnvironmentVariable("XDG_STATE_HOME", saved);
            Directory.Delete(state, true);
        }
    }
}
