/*
 * Names the startup stages (initial, after login, after licensing) plus sign-out; only the
 * after-login stage returns a Result.
 */
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services;

public interface IAppStartupService
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task<Result> ContinueAfterLoginAsync(CancellationToken cancellationToken = default);
    Task ContinueAfterLicensingAsync(CancellationToken cancellationToken = default);
    Task SignOutAsync(CancellationToken cancellationToken = default);
}
