/*
 * Sets the input rules for the customer detail form: a required name and mobile number, each with
 * a length cap, and an optional email that is checked only when it contains non-whitespace text.
 */
using SELSAREN.Desktop.ViewModels;
using FluentValidation;

namespace SELSAREN.Desktop.Validation;

public sealed class CustomerDetailViewModelValidator : AbstractValidator<CustomerDetailViewModel>
{
    public CustomerDetailViewModelValidator()
    {
        RuleFor(viewModel => viewModel.DisplayName)
            .NotEmpty().WithMessage("Name is required.")
            .MaximumLength(200).WithMessage("Name must be at most 200 characters.");

        RuleFor(viewModel => viewModel.MobileNumber)
            .NotEmpty().WithMessage("Mobile number is required.")
            .MaximumLength(32).WithMessage("Mobile number must be at most 32 characters.");

        // The When condition covers both the length check and the format check, so an empty or
        // whitespace-only email passes.
        RuleFor(viewModel => viewModel.Email)
            .MaximumLength(320).WithMessage("Email must be at most 320 characters.")
            .EmailAddress().WithMessage("Enter a valid email address.")
            .When(viewModel => !string.IsNullOrWhiteSpace(viewModel.Email));
    }
}
