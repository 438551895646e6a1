/*
 * Reference-counts keep-awake requests under a single lock. The first request sets the execution
 * state to continuously require both system and display, and the release that brings the count
 * back to zero sets EsContinuous alone, which clears those requirements. Dispose clears any
 * outstanding hold once, after which requests throw and releases do nothing.
 */
using System.Runtime.InteropServices;

namespace SELSAREN.Desktop.Services.Communication.WhatsApp;

/// <summary>
/// Keeps Windows (system and display) awake while keep-awake requests are outstanding.
/// </summary>
public sealed class Win32SystemPowerService : ISystemPowerService, IDisposable
{
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;
    private const uint EsDisplayRequired = 0x00000002;

    private readonly object _gate = new();

    /// <summary>
    /// The count never goes below zero because a release at zero is ignored.
    /// </summary>
    private int _holdCount;
    private bool _disposed;

    public bool IsKeepAwakeActive
    {
        get
        {
            lock (_gate)
                return _holdCount > 0;
        }
    }

    public void RequestKeepAwake()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _holdCount++;
            // Only the transition from 0 to 1 calls the API; nested requests just increase the
            // count.
            if (_holdCount == 1)
            {
                SetThreadExecutionState(EsContinuous | EsSystemRequired | EsDisplayRequired);
            }
        }
    }

    public void ReleaseKeepAwake()
    {
        lock (_gate)
        {
            // Unmatched releases and releases after disposal are silently ignored.
            if (_disposed || _holdCount <= 0)
                return;

            _holdCount--;
            if (_holdCount == 0)
            {
                SetThreadExecutionState(EsContinuous);
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;

            if (_holdCount > 0)
            {
                // Disposal clears the hold regardless of how many requests are still outstanding.
                SetThreadExecutionState(EsContinuous);
                _holdCount = 0;
            }

            _disposed = true;
        }
    }

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint esFlags);
}
