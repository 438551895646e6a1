/*
 * Holds one row of an ad hoc compose preview: the recipient, the rendered message text, an error
 * message and which message variant was chosen.
 */
using SELSAREN.Desktop.Services.WorkItems;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentValidation;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SELSAREN.Desktop.ViewModels;

public sealed class AdHocComposePreviewRowItem
{
    public required int RowNumber { get; init; }

    public string MobileNumber { get; init; }

    public string DisplayName { get; init; }

    public string RenderedBody { get; init; }

    public string? RenderedIntroBody { get; init; }

    public string ErrorMessage { get; init; }

    public int? SelectedMessageIndex { get; init; }

    /// <summary>
    /// Lifted arithmetic turns the zero-based index into a one-based variant number: an index of 0
    /// shows as 1, and a null index gives null.
    /// </summary>
    public int? MessageVariantNumber => SelectedMessageIndex + 1;
}
