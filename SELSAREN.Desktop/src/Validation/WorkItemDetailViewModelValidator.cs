/*
 * Validates the work item detail form: customer, reference number and due date are always checked,
 * while IsCaModule switches between requiring a filing type and checking the plan name and premium
 * amount.
 */
using SELSAREN.Desktop.ViewModels;
using FluentValidation;

namespace SELSAREN.Desktop.Validation;

public sealed class WorkItemDetailViewModelValidator : AbstractValidator<WorkItemDetailViewModel>
{
    public WorkItemDetailViewModelValidator()
    {
        RuleFor(viewModel => viewModel.SelectedCustomer)
            .NotNull()
            .WithMessage("Customer is required.");

        RuleFor(viewModel => viewModel.ReferenceNumber)
            .Cascade(CascadeMode.Stop)
            .NotEmpty()
            .WithMessage("Reference number is required.")
            .MaximumLength(64)
            .WithMessage("Reference number must be at most 64 characters.");

        RuleFor(viewModel => viewModel.SelectedFilingType)
            .NotNull()
            .When(viewModel => viewModel.IsCaModule)
            .WithMessage("Filing type is required.");

        // Both When clauses test !IsCaModule, so in the CA module the title is never checked.
        RuleFor(viewModel => viewModel.Title)
            .Cascade(CascadeMode.Stop)
            .NotEmpty()
            .When(viewModel => !viewModel.IsCaModule)
            .WithMessage("Plan name is required.")
            .MaximumLength(200)
            .When(viewModel => !viewModel.IsCaModule)
            .WithMessage("Plan name must be at most 200 characters.");

        RuleFor(viewModel => viewModel.AmountText)
            .Must(BeValidAmount)
            .When(viewModel => !viewModel.IsCaModule)
            .WithMessage("Enter a valid premium amount (0 or greater).");

        // A default date has year 1, so this rejects an unset date as missing.
        RuleFor(viewModel => viewModel.NextDueDate)
            .Must(date => date.Year >= 1900)
            .WithMessage("Next due date is required.");
    }

    /// <summary>
    /// Blank or whitespace input passes, which makes the amount optional; otherwise the trimmed
    /// text must parse as a decimal in the current culture and be non-negative, so " 7 " passes
    /// while "-5" or "abc" fails.
    /// </summary>
    private static bool BeValidAmount(string amountText)
    {
        if (string.IsNullOrWhiteSpace(amountText))
        {
            return true;
        }

        return decimal.TryParse(amountText.Trim(), out var amount) && amount >= 0;
    }
}
