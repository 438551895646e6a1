using System.Windows.Forms;

namespace SELSAREN.Desktop.Navigation;

/// <summary>ContentPanel navigation for WinForms views (not NavigationWindow — WPF-only API).</summary>
public interface INavigationService
{
    /// <summary>
    /// Sets the panel that receives navigated views; call before any NavigateTo.
    /// </summary>
    void Initialize(Panel contentHost);
    void SetContentHost(Panel host);
    /// <summary>
    /// Restores the host given to Initialize after a SetContentHost swap.
    /// </summary>
    void ResetContentHost();

    /// <summary>Navigates to the given view type.</summary>
    void NavigateTo(Type viewType, object? parameter = null);

    void NavigateTo<TView>(object? parameter = null) where TView : Control;

    /// <summary>
    /// Raised after each navigation; the type argument can be null.
    /// </summary>
    event EventHandler<Type?>? Navigated;
    Type? CurrentViewType { get; }
}
