/*
 * Checks TraySingletonLock's mutex holding, naming and detection rules. A held mutex refuses a
 * second holder, and names follow user and folder but not case or a trailing separator. Only an
 * older, unguarded tray in the same session counts as another tray.
 */
using Xunit;

namespace ObteZa.Tray.Tests;

public sealed class TraySingletonLockTests
{
    // A mutex is recursive on its owner thread, so "elsewhere" is another thread.
    private static bool AcquireElsewhere(string name, string legacyName)
    {
        var acquired = false;
        var thread = new Thread(() =>
        {
            if (TraySingletonLock.TryAcquireWithLegacy(name, name + ".Notify", legacyName, out var singleton))
            {
                acquired = true;
                singleton!.Dispose();
            }
        });
        thread.Start();
        thread.Join();
        return acquired;
    }

    [Fact]
    public void HeldFolderMutexRefusesUntilDisposedButAnotherUsersSharedOneDoesNot()
    {
        // Global\ names the session-wide kernel namespace on Windows, and the GUID keeps each
        // run's mutexes apart.
        var name = @"Global\ObteZa.Tray.Test." + Guid.NewGuid().ToString("N");
        var legacyName = name + ".Legacy";
        Assert.True(TraySingletonLock.TryAcquireWithLegacy(name, name + ".Notify", legacyName, out var held));

        // The same singleton name is refused even with a different legacy name.
        Assert.False(AcquireElsewhere(name, legacyName + ".Other"));
        // As for another user's tray: no older tray runs in this session.
        Assert.True(AcquireElsewhere(name + ".Other", legacyName));
        held!.Dispose();
        // Once the holder disposes, the same name can be taken again.
        Assert.True(AcquireElsewhere(name, legacyName));
    }

    [Fact]
    public void NamesDependOnUserAndFolderButNotCase()
    {
        var folder = Path.Combine(Path.GetTempPath(), "ObteZa", "State");
        var names = TraySingletonLock.NamesFor(folder, "S-1-5-21-1");
        // A lower-case path with a trailing separator gives equal names.
        Assert.Equal(names, TraySingletonLock.NamesFor(folder.ToLowerInvariant() + Path.DirectorySeparatorChar, "S-1-5-21-1"));
        Assert.NotEqual(names, TraySingletonLock.NamesFor(folder, "S-1-5-21-2"));
        // A different folder changes the singleton name; only that member is compared.
        Assert.NotEqual(names.SingletonName, TraySingletonLock.NamesFor(folder + "2", "S-1-5-21-1").SingletonName);
    }

    [Fact]
    public void OnlyAnOlderUnguardedTrayInTheSameSessionCounts()
    {
        var now = DateTime.UtcNow;
        var earlier = now.AddSeconds(-5);
        // Only this first call counts. The later calls in turn repeat the first id, change the
        // session value, give an equal rather than earlier start, and set the guard flag.
        Assert.True(TraySingletonLock.IsOtherTrayInSession(10, 1, now, 20, 1, earlier, false));
        Assert.False(TraySingletonLock.IsOtherTrayInSession(10, 1, now, 10, 1, earlier, false));
        Assert.False(TraySingletonLock.IsOtherTrayInSession(10, 1, now, 20, 2, earlier, false));
        Assert.False(TraySingletonLock.IsOtherTrayInSession(10, 1, now, 20, 1, now, false));
        Assert.False(TraySingletonLock.IsOtherTrayInSession(10, 1, now, 20, 1, earlier, true));
    }

    [Fact]
    public void FindsTheGuardMarkerInTheTrayAssemblyOnly()
    {
        Assert.True(TraySingletonLock.ContainsSingletonGuard(typeof(TraySingletonLock).Assembly.Location));
        var other = Path.GetTempFileName();
        // A file holding only the marker text is not taken for the tray assembly.
        File.WriteAllText(other, "ObteZa.Tray.Singleton");
        Assert.False(TraySingletonLock.ContainsSingletonGuard(other));
        File.Delete(other);
    }
}
