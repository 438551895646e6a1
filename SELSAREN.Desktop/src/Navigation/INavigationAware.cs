/*
 * Lets a view receive an optional parameter when it is navigated to.
 */
namespace SELSAREN.Desktop.Navigation;

public interface INavigationAware
{
    void OnNavigatedTo(object? parameter);
}
