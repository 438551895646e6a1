/*
 * Validates only the Token of VerifyEmailViewModel, so checking a token does not also demand a
 * valid email.
 */
using SELSAREN.Desktop.ViewModels;
using FluentValidation;

namespace SELSAREN.Desktop.Validation;

public sealed class VerifyEmailTokenValidator : AbstractValidator<VerifyEmailViewModel>
{
    public VerifyEmailTokenValidator()
    {
        // Stop cascade keeps an empty token from also reporting the length rule.
        RuleFor(viewModel => viewModel.Token)
            .Cascade(CascadeMode.Stop)
            .NotEmpty()
            .WithMessage("Verification token is required.")
            .MaximumLength(512)
            .WithMessage("Verification token must be at most 512 characters.");
    }
}
