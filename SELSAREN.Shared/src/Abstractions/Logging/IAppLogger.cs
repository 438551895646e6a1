/*
 * Logging contract with four severity levels, each taking a message and params arguments.
 */
namespace SELSAREN.Shared.Abstractions.Logging;

public interface IAppLogger
{
    public void Information(string message, params object[] args);

    public void Warning(string message, params object[] args);

    public void Error(string message, params object[] args);

    public void Critical(string message, params object[] args);
}
