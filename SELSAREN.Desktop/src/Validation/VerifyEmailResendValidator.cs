/*
 * Validates only the Email of VerifyEmailViewModel, leaving its token to the separate token
 * validator.
 */
using SELSAREN.Desktop.ViewModels;
using FluentValidation;
using FluentValidation.Validators;

namespace SELSAREN.Desktop.Validation;

public sealed class VerifyEmailResendValidator : AbstractValidator<VerifyEmailViewModel>
{
    public VerifyEmailResendValidator()
    {
        RuleFor(viewModel => viewModel.Email)
            .Cascade(CascadeMode.Stop)
            .NotEmpty()
            .WithMessage("Email is required.")
            .MaximumLength(320)
            .WithMessage("Email must be at most 320 characters.")
            .EmailAddress(EmailValidationMode.AspNetCoreCompatible)
            .WithMessage("Enter a valid email address.");
    }
}
