/*
 * Swaps the single view shown in a host panel, resolving each view from the service provider and
 * running the swap through the UI dispatcher. Initialize must run first: it records the root
 * panel, which SetContentHost can replace and ResetContentHost restores. Each navigation disposes
 * the previous views and docks the new one. It then passes the parameter to views that accept it,
 * wires default buttons, records the type and raises Navigated.
 */
using SELSAREN.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace SELSAREN.Desktop.Navigation;

/// <summary>
/// Universal STA-guard: every UI navigation dispatches through the WinForms STA thread via
/// <see cref="IUiDispatcher"/>, so no view ctor or control mutation ever runs off-STA.
/// </summary>
public sealed class NavigationService(
    IServiceProvider serviceProvider,
    IUiDispatcher uiDispatcher) : INavigationService
{
    private Panel? _rootHost;
    private Panel? _contentHost;

    public Type? CurrentViewType { get; private set; }
    public event EventHandler<Type>? Navigated;

    public void Initialize(Panel contentHost)
    {
        _rootHost = contentHost;
        _contentHost = contentHost;
    }

    public void SetContentHost(Panel host) => _contentHost = host;

    public void ResetContentHost()
    {
        if (_rootHost is null)
        {
            throw new InvalidOperationException("Navigation content host has not been initialized.");
        }

        _contentHost = _rootHost;
    }

    public void NavigateTo(Type viewType, object? parameter = null)
    {
        // The host is read before dispatching, so a later SetContentHost call does not change
        // which panel this call fills.
        var host = _contentHost
            ?? throw new InvalidOperationException("Navigation content host has not been initialized.");

        if (!typeof(Control).IsAssignableFrom(viewType))
        {
            throw new ArgumentException($"Type {viewType.Name} is not a Control.", nameof(viewType));
        }

        uiDispatcher.Invoke(() =>
        {
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                throw new InvalidOperationException(
                    $"View {viewType.Name} must be created on the STA UI thread.");
            }

            var view = (Control)serviceProvider.GetRequiredService(viewType);
            host.SuspendLayout();
            // Removing a child before disposing it keeps index 0 pointing at the next child; every
            // replaced view is disposed, so no caller may keep using a view after navigating away
            // from it.
            while (host.Controls.Count > 0)
            {
                var existing = host.Controls[0];
                host.Controls.RemoveAt(0);
                existing.Dispose();
            }

            view.Dock = DockStyle.Fill;
            host.Controls.Add(view);
            host.ResumeLayout();

            if (view is INavigationAware navigationAware)
            {
                navigationAware.OnNavigatedTo(parameter);
            }

            DefaultActionBinder.Apply(view);   // every landing gets Enter/Esc wiring, in one place

            CurrentViewType = viewType;
            Navigated?.Invoke(this, viewType);
        });
    }

    public void NavigateTo<TView>(object? parameter = null)
        where TView : Control =>
        NavigateTo(typeof(TView), parameter);
}
