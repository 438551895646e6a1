/*
 * Contract that turns an exception, with optional context text, into a string result.
 */
namespace SELSAREN.Desktop.Infrastructure;

public interface IExceptionManager
{
    string Handle(Exception exception, string? context = null);
}
