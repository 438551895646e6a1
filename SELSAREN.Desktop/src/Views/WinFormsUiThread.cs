namespace SELSAREN.Desktop.Views;

using System.Runtime.ExceptionServices;

/// <summary>
/// Marshals work onto the WinForms UI thread so COM dialogs (SaveFileDialog) and
/// message boxes never run on Task.Run thread-pool threads with an unset OLE apartment.
/// </summary>
internal static class WinFormsUiThread
{
    private static SynchronizationContext? _uiContext;
    private static int _uiThreadId;

    /// <summary>
    /// A nonzero id means SetContext has run; requiring STA keeps an MTA thread that reuses the id
    /// from counting as the UI thread.
    /// </summary>
    public static bool IsOnUiThread =>
        _uiThreadId != 0 &&
        Environment.CurrentManagedThreadId == _uiThreadId &&
        Thread.CurrentThread.GetApartmentState() == ApartmentState.STA;

    public static void SetContext(SynchronizationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Captured on STA only, so everything later sent through this context runs where OLE
        // dialogs work.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            throw new InvalidOperationException(
                "WinForms UI SynchronizationContext must be captured on an STA thread.");
        _uiContext = context;
        _uiThreadId = Environment.CurrentManagedThreadId;
    }

    internal static void ResetContext()
    {
        _uiContext = null;
        _uiThreadId = 0;
    }

    public static void Invoke(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        Invoke(() =>
        {
            action();
            return true;
        });
    }

    /// <summary>
    /// When already on the UI thread, runs immediately. Otherwise synchronously
    /// invokes on the captured WinForms context so COM dialogs (SaveFileDialog)
    /// run on an STA UI thread — not on Task.Run thread-pool threads.
    /// </summary>
    public static T Invoke<T>(Func<T> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (IsOnUiThread)
            return action();

        SynchronizationContext? context = _uiContext;
        if (context is null)
        {
            // Before capture, an STA caller runs the action directly; MTA callers throw, because
            // OLE dialogs fail there.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
                return action();
            throw new InvalidOperationException(
                "WinForms UI SynchronizationContext has not been captured. " +
                "Call SetContext from the STA UI thread before showing OLE dialogs.");
        }

        T result = default!;
        Exception? captured = null;
        // Send blocks the caller until the UI thread runs the action; calling this from a thread
        // the UI thread is waiting on would deadlock.
        context.Send(_ =>
        {
            try
            {
                result = action();
            }
            catch (Exception exception)
            {
                captured = exception;
            }
        }, null);

        // Rethrown on the calling thread with the original stack trace instead of escaping into
        // the UI message loop.
        if (captured is not null)
            ExceptionDispatchInfo.Throw(captured);
        return result;
    }

    /// <summary>
    /// Control-aware variant kept for call sites that already have an owning control.
    /// </summary>
    public static T Invoke<T>(Control control, Func<T> action)
    {
        ArgumentNullException.ThrowIfNull(control);
        // The control is checked for null only; marshalling always uses the captured context.
        return Invoke(action);
    }

    public static DialogResult ShowDialog(CommonDialog dialog, Control owner)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        ArgumentNullException.ThrowIfNull(owner);
        return Invoke(() => dialog.ShowDialog(ResolveWindow(owner)));
    }

    public static DialogResult ShowDialog(Form dialog, Control owner)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        ArgumentNullException.ThrowIfNull(owner);
        return Invoke(() => dialog.ShowDialog(ResolveWindow(owner)));
    }

    private static IWin32Window ResolveWindow(Control owner)
    {
        // FindForm returns null when the control is not parented yet.
        return owner.FindForm() ?? owner;
    }
}
