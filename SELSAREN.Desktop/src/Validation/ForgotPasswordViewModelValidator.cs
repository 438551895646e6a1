/*
 * Requires the forgot-password email to be present, at most 320 characters and in email format,
 * with its own message for each failed check.
 */
using SELSAREN.Desktop.ViewModels;
using FluentValidation;

namespace SELSAREN.Desktop.Validation;

public sealed class ForgotPasswordViewModelValidator : AbstractValidator<ForgotPasswordViewModel>
{
    public ForgotPasswordViewModelValidator()
    {
        RuleFor(viewModel => viewModel.Email)
            .NotEmpty().WithMessage("Email is required.")
            .MaximumLength(320).WithMessage("Email must be at most 320 characters.")
            .EmailAddress().WithMessage("Enter a valid email address.");
    }
}
