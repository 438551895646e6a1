/*
 * Adapts IUiDispatcher to the static WinFormsUiThread helper, forwarding its thread check and both
 * invoke calls.
 */
namespace SELSAREN.Desktop.Views;

internal sealed class WinFormsUiDispatcher : IUiDispatcher
{
    public bool IsOnUiThread => WinFormsUiThread.IsOnUiThread;

    public void Invoke(Action action) => WinFormsUiThread.Invoke(action);

    public T Invoke<T>(Func<T> action) => WinFormsUiThread.Invoke(action);
}
