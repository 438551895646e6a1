/*
 * Checks a password-reset form's token, new password and confirmation, each in its own rule chain
 * that stops at the first failure.
 */
using SELSAREN.Desktop.ViewModels;
using FluentValidation;

namespace SELSAREN.Desktop.Validation;

public sealed class ResetPasswordViewModelValidator : AbstractValidator<ResetPasswordViewModel>
{
    public ResetPasswordViewModelValidator()
    {
        // With CascadeMode.Stop an empty token reports only the required message, never the length
        // one too.
        RuleFor(viewModel => viewModel.Token)
            .Cascade(CascadeMode.Stop)
            .NotEmpty()
            .WithMessage("Reset token is required.")
            .MaximumLength(512)
            .WithMessage("Reset token must be at most 512 characters.");

        RuleFor(viewModel => viewModel.NewPassword)
            .Cascade(CascadeMode.Stop)
            .NotEmpty()
            .WithMessage("New password is required.")
            .MinimumLength(8)
            .WithMessage("New password must be at least 8 characters.")
            .MaximumLength(256)
            .WithMessage("New password must be at most 256 characters.");

        // The mismatch error lands on ConfirmPassword and compares with NewPassword's current
        // value, whether or not NewPassword passes its own rules.
        RuleFor(viewModel => viewModel.ConfirmPassword)
            .Cascade(CascadeMode.Stop)
            .NotEmpty()
            .WithMessage("Confirm password is required.")
            .Equal(viewModel => viewModel.NewPassword)
            .WithMessage("New password and confirmation do not match.");
    }
}
