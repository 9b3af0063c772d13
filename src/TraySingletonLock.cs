using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace ObteZa.Tray;

/// <summary>
/// One tray per user and state folder, using a per-folder mutex and a shared older-name mutex, with
/// a named event to wake the running tray.
/// </summary>
internal sealed class TraySingletonLock : IDisposable
{
    /// <summary>
    /// Older trays take only this name; its UTF-16 bytes also mark a binary as guarded.
    /// </summary>
    internal const string MutexName = @"Global\ObteZa.Tray.Singleton";
    internal const string NotificationEventName = @"Global\ObteZa.Tray.Singleton.Notify";
    private readonly string _notificationEventName;
    private readonly System.Threading.Mutex _mutex;
    private System.Threading.Mutex? _legacyMutex;
    private bool _ownsMutex;
    private System.Threading.EventWaitHandle? _notificationEvent;
    private System.Threading.CancellationTokenSource? _notificationCancellation;
    private Task? _notificationTask;

    private TraySingletonLock(System.Threading.Mutex mutex, string notificationEventName)
    {
        _mutex = mutex;
        _notificationEventName = notificationEventName;
        _ownsMutex = true;
    }

    public static bool TryAcquire(out TraySingletonLock? singleton)
    {
        singleton = null;
        try
        {
            var (singletonName, notificationName) = NamesForCurrentStateRoot();
            // Fails if the per-folder mutex is held elsewhere, or the shared one while an older tray
            // runs in this session, so old and new trays exclude each other.
            if (!TryAcquireWithLegacy(singletonName, notificationName, MutexName, out singleton))
            {
                return false;
            }

            // An older tray built without the singleton guard holds none of the mutexes acquired
            // above. Treating it as an already running instance keeps same-session trays from
            // competing with each other.
            if (HasOtherTrayInSession())
            {
                // The lock is released before refusing, leaving neither mutex held by a tray that
                // will exit.
                singleton?.Dispose();
                singleton = null;
                return false;
            }

            return true;
        }
        catch
        {
            // Any failure counts as not acquired, and anything partly taken is released.
            singleton?.Dispose();
            singleton = null;
            return false;
        }
    }

    internal static bool HasOtherTrayInSession(bool countGuarded = false)
    {
        using var current = Process.GetCurrentProcess();
        var currentStartedAt = current.StartTime;
        // Matches by process name only, so only images named ObteZa.Tray are considered.
        foreach (var process in Process.GetProcessesByName("ObteZa.Tray"))
        {
            using (process)
            {
                try
                {
                    if (IsOtherTrayInSession(
                        current.Id,
                        current.SessionId,
                        currentStartedAt,
                        process.Id,
                        process.SessionId,
                        process.StartTime,
                        !countGuarded && HasSingletonGuard(process)))
                    {
                        // One older peer, unguarded unless guarded ones count, is enough to decline.
                        return true;
                    }
                }
                catch (InvalidOperationException)
                {
                    // The candidate exited between enumeration and access.
                }
                catch (Win32Exception)
                {
                    // Access to the candidate process was denied.
                }
                catch (System.IO.IOException)
                {
                    // The candidate's image could not be read.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        return false;
    }

    internal static bool IsOtherTrayInSession(
        int currentPid,
        int currentSession,
        DateTime currentStartedAt,
        int candidatePid,
        int candidateSession,
        DateTime candidateStartedAt,
        bool candidateHasGuard)
    {
        // A process can start after this tray but have a lower/near-equal PID after wrap-around.
        // A concurrently launched pre-upgrade tray may instead have a larger PID.
        return candidatePid != currentPid
            && candidateSession == currentSession
            && candidateStartedAt < currentStartedAt
            && !candidateHasGuard;
    }

    private static bool HasSingletonGuard(Process process)
    {
        var executablePath = process.MainModule?.FileName;
        if (string.IsNullOrEmpty(executablePath))
        {
            // Without an image path the binary's marker cannot be proven absent, so default to
            // the disruption-averse answer.
            return true;
        }

        // The mutex name lives in the managed assembly beside the executable; fall back to the
        // executable itself when there is none.
        var dll = Path.ChangeExtension(executablePath, ".dll");
        // The whole file is read on each check, which costs time for large binaries.
        return ContainsSingletonGuard(File.Exists(dll) ? dll : executablePath);
    }

    internal static bool ContainsSingletonGuard(string binaryPath)
    {
        var name = Encoding.Unicode.GetBytes(MutexName);
        // The byte search is on UTF-16, matching how managed string literals are stored.
        return File.ReadAllBytes(binaryPath).AsSpan().IndexOf(name) >= 0;
    }

    internal static bool TryAcquireWithLegacy(
        string mutexName,
        string notificationEventName,
        string legacyMutexName,
        out TraySingletonLock? singleton)
    {
        singleton = null;
        // The shared mutex is taken first; if the per-folder one then fails, it is released below
        // so it is not held by a tray that will exit. Another user's tray may hold it, so it only
        // refuses while an older tray runs in this session.
        if ((!TryAcquireMutex(legacyMutexName, out var legacyMutex) || legacyMutex is null)
            && HasOtherTrayInSession(countGuarded: true))
        {
            return false;
        }

        try
        {
            // The shared legacy mutex is held alongside the per-state-root one, so trays that only
            // know the legacy name still see this instance.
            if (TryAcquire(mutexName, notificationEventName, out singleton)
                && singleton is not null)
            {
                singleton._legacyMutex = legacyMutex;
                return true;
            }
        }
        catch
        {
        }

        legacyMutex?.ReleaseMutex();
        legacyMutex?.Dispose();
        return false;
    }

    internal static (string SingletonName, string NotificationName) NamesFor(string stateRoot, string userSid)
    {
        // Windows paths are case-insensitive, so the path is normalized before hashing.
        var normalized = Path.GetFullPath(stateRoot).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
        // Including the SID gives each user on the machine a separate tray for the same folder.
        var input = userSid + "|" + normalized;
        // Hex SHA-256 yields a fixed-length name with no backslashes, which a named mutex
        // requires.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
        return (
            @"Global\ObteZa.Tray.Singleton." + hash,
            @"Global\ObteZa.Tray.Singleton.Notify." + hash);
    }

    /// <summary>
    /// The tray's state folder: OBTEZA_STATE_ROOT, else LocalApplicationData\ObteZa\state.
    /// </summary>
    internal static string ResolveStateRoot()
    {
        var stateRoot = Environment.GetEnvironmentVariable("OBTEZA_STATE_ROOT");
        if (string.IsNullOrWhiteSpace(stateRoot))
        {
            // The default must match the state folder used elsewhere, or two trays could start for
            // the same state.
            stateRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ObteZa",
                "state");
        }

        return stateRoot;
    }

    private static (string SingletonName, string NotificationName) NamesForCurrentStateRoot()
    {
        // Without a SID no per-user name can be formed; TryAcquire turns the exception into a
        // refusal.
        var sid = WindowsIdentity.GetCurrent().User?.Value
            ?? throw new InvalidOperationException("Cannot identify tray user.");
        return NamesFor(ResolveStateRoot(), sid);
    }

    internal static bool TryAcquire(
        string mutexName,
        string notificationEventName,
        out TraySingletonLock? singleton)
    {
        singleton = null;
        if (!TryAcquireMutex(mutexName, out var mutex) || mutex is null)
        {
            return false;
        }

        // The lock owns the mutex from here on and releases it in Dispose.
        singleton = new TraySingletonLock(mutex, notificationEventName);
        return true;
    }

    private static bool TryAcquireMutex(string name, out System.Threading.Mutex? mutex)
    {
        mutex = null;
        try
        {
            // Opening without initial ownership lets the zero-timeout wait below tell whether
            // another process holds it.
            mutex = new System.Threading.Mutex(false, name);
            try
            {
                if (mutex.WaitOne(0))
                {
                    return true;
                }
            }
            catch (System.Threading.AbandonedMutexException)
            {
                // An abandoned mutex is owned by this thread after the exception, so a crashed
                // tray does not block a new one.
                return true;
            }

            mutex.Dispose();
            mutex = null;
            return false;
        }
        catch
        {
            mutex?.Dispose();
            mutex = null;
            return false;
        }
    }

    public static bool NotifyExistingInstance()
    {
        // The per-folder event gets 2 s of retries at 100 ms; the shared event of older trays gets
        // one try.
        return NotifyExistingInstance(NamesForCurrentStateRoot().NotificationName, TimeSpan.FromSeconds(2), TimeSpan.FromMilliseconds(100))
            || NotifyExistingInstance(NotificationEventName, TimeSpan.Zero, TimeSpan.Zero);
    }

    internal static bool NotifyExistingInstance(string notificationEventName)
    {
        return NotifyExistingInstance(notificationEventName, TimeSpan.Zero, TimeSpan.Zero);
    }

    internal static bool NotifyExistingInstance(
        string notificationEventName,
        TimeSpan timeout,
        TimeSpan retryDelay)
    {
        // A negative timeout means a single attempt.
        var deadline = DateTime.UtcNow + (timeout < TimeSpan.Zero ? TimeSpan.Zero : timeout);
        // A zero or negative delay becomes 25 ms so the retry loop never spins.
        var delay = retryDelay <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(25) : retryDelay;
        try
        {
            while (true)
            {
                try
                {
                    using var notificationEvent = System.Threading.EventWaitHandle.OpenExisting(notificationEventName);
                    // AutoReset means one signal wakes the listener once, even if several launches
                    // signal close together.
                    return notificationEvent.Set();
                }
                catch (System.Threading.WaitHandleCannotBeOpenedException)
                {
                    // The first instance can own the singleton mutex slightly before it opens this
                    // event. Keep the process alive and retry until the caller's timeout expires.
                    if (DateTime.UtcNow >= deadline)
                    {
                        return false;
                    }

                    System.Threading.Thread.Sleep(delay);
                    continue;
                }
            }
        }
        catch
        {
            return false;
        }
    }

    public void StartNotificationListener(Action onSecondInstance)
    {
        // Only one listener per lock; later calls do nothing.
        if (_notificationEvent is not null)
        {
            return;
        }

        _notificationEvent = new System.Threading.EventWaitHandle(
            false,
            System.Threading.EventResetMode.AutoReset,
            _notificationEventName);
        _notificationCancellation = new System.Threading.CancellationTokenSource();
        var token = _notificationCancellation.Token;
        var notificationEvent = _notificationEvent;

        _notificationTask = Task.Run(() =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Wake on the event signal or on cancellation; the timeout re-checks the token.
                    var index = System.Threading.WaitHandle.WaitAny(
                        new System.Threading.WaitHandle[] { token.WaitHandle, notificationEvent },
                        TimeSpan.FromMilliseconds(250));
                    // Index 0 is the cancellation handle; it is checked first so a signal arriving
                    // at shutdown does not run the callback.
                    if (index == 0 || token.IsCancellationRequested)
                    {
                        break;
                    }

                    if (index != 1)
                    {
                        continue;
                    }

                    // Runs on a thread-pool thread; the callback must marshal to the UI thread
                    // itself.
                    onSecondInstance();
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
            }
        }, token);
    }

    public void StopNotificationListener()
    {
        var cancellation = _notificationCancellation;
        if (cancellation is null)
        {
            return;
        }

        cancellation.Cancel();
        try
        {
            // Waits at most 1 s so shutdown cannot hang on a stuck callback; the event is disposed
            // afterwards even if the task is still running.
            _notificationTask?.Wait(1000);
        }
        catch
        {
        }
        finally
        {
            _notificationTask = null;
            _notificationCancellation = null;
            _notificationEvent?.Dispose();
            _notificationEvent = null;
            cancellation.Dispose();
        }
    }

    public void Dispose()
    {
        // The listener stops first so no wake-up runs while the mutexes are released.
        StopNotificationListener();
        if (_ownsMutex)
        {
            try
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex; that is ignored so disposal always finishes.
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }

            _ownsMutex = false;
        }

        _mutex.Dispose();

        if (_legacyMutex is not null)
        {
            try
            {
                _legacyMutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }

            _legacyMutex.Dispose();
            _legacyMutex = null;
        }
    }
}
