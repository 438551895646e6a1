/*
 * Requires a license key on the activation form and caps it at 256 characters, with a separate
 * message for each failure.
 */
using SELSAREN.Desktop.ViewModels;
using FluentValidation;

namespace SELSAREN.Desktop.Validation;

public sealed class LicenseActivationViewModelValidator : AbstractValidator<LicenseActivationViewModel>
{
    public LicenseActivationViewModelValidator()
    {
        RuleFor(viewModel => viewModel.LicenseKey)
            .NotEmpty().WithMessage("License key is required.")
            .MaximumLength(256).WithMessage("License key must be at most 256 characters.");
    }
}
