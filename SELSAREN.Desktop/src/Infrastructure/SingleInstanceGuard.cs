/*
 * Lets one copy of the desktop app run per session. The first instance creates and holds a named
 * mutex; later instances find that it already exists. A later instance sets a shared named
 * auto-reset event to ask the first instance to show itself. The primary instance starts a
 * background thread that waits on that event and runs the activate callback on each signal.
 * Dispose cancels the thread, wakes it and waits briefly for it, then releases the mutex and
 * disposes the handles.
 */
namespace SELSAREN.Desktop.Infrastructure;

internal sealed class SingleInstanceGuard : IDisposable
{
    private static readonly string MutexName = @"Local\FlowDesk.Desktop.SingleInstance";
    private static readonly string ActivateEventName = @"Local\FlowDesk.Desktop.Activate";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activateEvent;
    private readonly CancellationTokenSource _listenCts = new();
    private Thread? _listenThread;
    private bool _ownsMutex;
    private bool _disposed;

    public SingleInstanceGuard()
    {
        // initiallyOwned only grants ownership when the mutex is newly created, so _ownsMutex
        // follows createdNew and a secondary instance never releases it.
        _mutex = new Mutex(initiallyOwned: true, MutexName, out var createdNew);
        IsPrimaryInstance = createdNew;
        _ownsMutex = createdNew;
        // Every instance opens the same event by name. Auto-reset means each Set releases one wait
        // and then resets, so one ping runs activate once.
        _activateEvent = new EventWaitHandle(
            initialState: false,
            EventResetMode.AutoReset,
            ActivateEventName);
    }

    public bool IsPrimaryInstance { get; }

    /// <summary>Signals the primary instance to show itself (called by secondary instances).</summary>
    public void NotifyExistingInstance()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _activateEvent.Set();
    }

    /// <summary>Starts a background thread that runs <paramref name="activate"/> when other instances ping.</summary>
    public void BeginListeningForActivation(Action activate)
    {
        ArgumentNullException.ThrowIfNull(activate);
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!IsPrimaryInstance)
        {
            throw new InvalidOperationException("Only the primary instance can listen for activation.");
        }

        if (_listenThread is not null)
        {
            throw new InvalidOperationException("Activation listening has already been started.");
        }

        // A background thread, so it does not keep the process alive after the main thread exits.
        _listenThread = new Thread(() => ListenLoop(activate))
        {
            IsBackground = true,
            Name = "FlowDesk.Desktop.Activate",
        };
        _listenThread.Start();
    }

    private void ListenLoop(Action activate)
    {
        try
        {
            while (!_listenCts.IsCancellationRequested)
            {
                // The 500 ms timeout makes the loop recheck cancellation at least twice a second,
                // even when no signal comes.
                if (_activateEvent.WaitOne(TimeSpan.FromMilliseconds(500)))
                {
                    // Dispose sets the event to wake this thread; this check keeps that wake-up
                    // from running activate.
                    if (_listenCts.IsCancellationRequested)
                    {
                        break;
                    }

                    // activate runs on this listener thread, not on the thread that called
                    // BeginListeningForActivation.
                    activate();
                }
            }
        }
        catch (ObjectDisposedException)
        {
            // Guard disposed while waiting.
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Cancellation is requested before the event is set, so the woken thread sees it and
        // leaves the loop.
        _listenCts.Cancel();

        try
        {
            _activateEvent.Set();
        }
        catch (ObjectDisposedException)
        {
            // Best-effort wake for the listen thread.
        }

        // Waits at most two seconds. If the thread is still inside activate, disposal goes on, and
        // its next WaitOne on the disposed event ends in the caught ObjectDisposedException.
        _listenThread?.Join(TimeSpan.FromSeconds(2));
        _listenCts.Dispose();
        _activateEvent.Dispose();

        if (_ownsMutex)
        {
            try
            {
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Mutex wasn't owned by this thread; ignore.
            }

            _ownsMutex = false;
        }

        _mutex.Dispose();
    }
}
