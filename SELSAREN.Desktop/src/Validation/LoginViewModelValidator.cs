/*
 * Checks the login form: the email must be present, at most 320 characters and in email format,
 * and the password must be present and at most 256 characters.
 */
using SELSAREN.Desktop.ViewModels;
using FluentValidation;

namespace SELSAREN.Desktop.Validation;

public sealed class LoginViewModelValidator : AbstractValidator<LoginViewModel>
{
    public LoginViewModelValidator()
    {
        RuleFor(viewModel => viewModel.Email)
            .NotEmpty().WithMessage("Email is required.")
            .MaximumLength(320).WithMessage("Email must be at most 320 characters.")
            .EmailAddress().WithMessage("Enter a valid email address.");

        RuleFor(viewModel => viewModel.Password)
            .NotEmpty().WithMessage("Password is required.")
            .MaximumLength(256).WithMessage("Password must be at most 256 characters.");
    }
}
