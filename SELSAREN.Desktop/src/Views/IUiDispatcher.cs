namespace SELSAREN.Desktop.Views;

/// <summary>Executes work on the UI thread (testable without real window handles).</summary>
public interface IUiDispatcher
{
    bool IsOnUiThread { get; }

    /// <summary>
    /// Runs the action on the UI thread; callers check IsOnUiThread to avoid a needless marshal.
    /// </summary>
    void Invoke(Action action);

    T Invoke<T>(Func<T> action);
}
