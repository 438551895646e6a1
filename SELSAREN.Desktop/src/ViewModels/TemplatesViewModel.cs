using System.Collections.ObjectModel;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Desktop.Services.Templates;
using SELSAREN.Desktop.Views;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Results;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SELSAREN.Desktop.ViewModels;

/// <summary>
/// List item shown in the templates grid.
/// </summary>
public sealed class TemplateListItem
{
    /// <summary>
    /// Template identifier.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// Template code.
    /// </summary>
    public string Code { get; init; } = string.Empty;

    /// <summary>
    /// Template name.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Language code.
    /// </summary>
    public string Language { get; init; } = "en";

    /// <summary>
    /// Channel stored by the application.
    /// </summary>
    public string Channel { get; init; } = string.Empty;

    /// <summary>
    /// Friendly channel name shown in the interface.
    /// </summary>
    public string ChannelDisplay { get; init; } = string.Empty;

    /// <summary>
    /// Meta category.
    /// </summary>
    public string Category { get; init; } = "UTILITY";

    /// <summary>
    /// Approval status stored by the application.
    /// </summary>
    public string ApprovalStatus { get; init; } = "Draft";

    /// <summary>
    /// Friendly approval text shown in the interface.
    /// </summary>
    public string ApprovalStatusDisplay { get; init; } = "Needs approval";

    /// <summary>
    /// Meta rejection notes.
    /// </summary>
    public string? RejectionReason { get; init; }

    /// <summary>
    /// Name used on WhatsApp when available.
    /// </summary>
    public string? MetaTemplateName { get; init; }
}

/// <summary>
/// MVVM state for the WhatsApp message templates screen.
/// </summary>
public partial class TemplatesViewModel : ObservableObject
{
    private readonly IWhatsAppTemplateRepositoryService _templateService;
    private readonly IExceptionManager _exceptionManager;

    /// <summary>
    /// Initializes the templates view model.
    /// </summary>
    public TemplatesViewModel(IWhatsAppTemplateRepositoryService templateService, IExceptionManager exceptionManager)
    {
        _templateService = templateService;
        _exceptionManager = exceptionManager;
        Templates = [];
        ApprovalFilters = ["All", nameof(WhatsAppApprovalStatus.Draft), nameof(WhatsAppApprovalStatus.Pending), nameof(WhatsAppApprovalStatus.Approved), nameof(WhatsAppApprovalStatus.Rejected), nameof(WhatsAppApprovalStatus.Paused), nameof(WhatsAppApprovalStatus.NotApplicable)];
        ChannelFilters = ["All", nameof(CommunicationProvider.WhatsAppApi), nameof(CommunicationProvider.WhatsAppDesktop)];
    }

    /// <summary>
    /// Visible templates.
    /// </summary>
    public ObservableCollection<TemplateListItem> Templates { get; }

    /// <summary>
    /// Approval filter options.
    /// </summary>
    public IReadOnlyList<string> ApprovalFilters { get; }

    /// <summary>
    /// Channel filter options.
    /// </summary>
    public IReadOnlyList<string> ChannelFilters { get; }

    /// <summary>
    /// Search text.
    /// </summary>
    [ObservableProperty] private string _searchText = string.Empty;

    /// <summary>
    /// Selected approval filter.
    /// </summary>
    [ObservableProperty] private string _approvalFilter = "All";

    /// <summary>
    /// Selected channel filter.
    /// </summary>
    [ObservableProperty] private string _channelFilter = "All";

    /// <summary>
    /// Selected template.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    [NotifyPropertyChangedFor(nameof(CanSubmit))]
    [NotifyPropertyChangedFor(nameof(CanRefreshStatus))]
    [NotifyPropertyChangedFor(nameof(CanDelete))]
    private TemplateListItem? _selectedTemplate;

    /// <summary>
    /// User-visible error message.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string? _errorMessage;

    /// <summary>
    /// User-visible success message.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string? _statusMessage;

    /// <summary>
    /// Indicates the interface is waiting for a background step.
    /// </summary>
    [ObservableProperty] private bool _isBusy;

    /// <summary>
    /// Indicates the list has templates to display.
    /// </summary>
    [ObservableProperty] private bool _hasTemplates;

    /// <summary>
    /// Indicates an error is currently displayed.
    /// </summary>
    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// Indicates a message is currently displayed.
    /// </summary>
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>
    /// Indicates the user has selected a template.
    /// </summary>
    public bool HasSelection => SelectedTemplate is not null;

    /// <summary>
    /// Indicates whether submitting is allowed for the selection.
    /// </summary>
    public bool CanSubmit => SelectedTemplate is not null
        && SelectedTemplate.ApprovalStatus is nameof(WhatsAppApprovalStatus.Draft) or nameof(WhatsAppApprovalStatus.Rejected);

    /// <summary>
    /// Indicates whether refreshing status is allowed.
    /// </summary>
    public bool CanRefreshStatus => SelectedTemplate is not null
        && SelectedTemplate.ApprovalStatus is nameof(WhatsAppApprovalStatus.Pending)
            or nameof(WhatsAppApprovalStatus.Approved)
            or nameof(WhatsAppApprovalStatus.Rejected)
            or nameof(WhatsAppApprovalStatus.Paused);

    /// <summary>
    /// Indicates whether the selected template may be removed.
    /// </summary>
    public bool CanDelete => SelectedTemplate is not null;

    /// <summary>
    /// Whether the template editor should focus the template code after the last submit.
    /// </summary>
    public bool ShouldFocusCode { get; private set; }

    /// <summary>
    /// Changing a filter starts a reload without awaiting it. Errors still reach ErrorMessage
    /// through the catch in LoadAsync, but two quick changes can run overlapping loads that each
    /// clear and refill Templates.
    /// </summary>
    partial void OnApprovalFilterChanged(string value) => _ = LoadAsync();

    partial void OnChannelFilterChanged(string value) => _ = LoadAsync();

    /// <summary>
    /// Loads templates using the current filters.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            // The id is captured before the list is cleared, because clearing and refilling the
            // collection drops the grid's binding to the old item objects.
            var previousId = SelectedTemplate?.Id;
            // The filter strings must match enum member names exactly, since Enum.Parse throws on
            // anything else; "All" is the only value mapped to null, meaning no filter.
            // ApprovalFilters and ChannelFilters are built from nameof for this reason.
            var approvalStatus = ApprovalFilter == "All" ? (WhatsAppApprovalStatus?)null : Enum.Parse<WhatsAppApprovalStatus>(ApprovalFilter);
            var channel = ChannelFilter == "All" ? (CommunicationProvider?)null : Enum.Parse<CommunicationProvider>(ChannelFilter);
            var templates = await _templateService.ListAsync(SearchText, approvalStatus, channel);
            Templates.Clear();

            foreach (var template in templates)
            {
                Templates.Add(Map(template));
            }

            HasTemplates = Templates.Count > 0;
            // This runs after HasTemplates is set and after every item has been added, so the
            // fallback to the first row sees the complete list.
            RestoreSelection(previousId);
        }
        catch (Exception exception)
        {
            ErrorMessage = _exceptionManager.Handle(exception, "Templates.Load");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reloads when the search button is pressed.
    /// </summary>
    [RelayCommand]
    private async Task SearchAsync() => await LoadAsync();

    /// <summary>
    /// Saves helper metadata entered in the template window.
    /// </summary>
    public async Task<bool> SaveAsync(UpsertDesktopTemplateRequest request)
    {
        IsBusy = true;
        ErrorMessage = null;
        StatusMessage = null;

        try
        {
            var result = await _templateService.SaveAsync(request);

            if (result.IsFailure)
            {
                ErrorMessage = result.Error.Message;
                return false;
            }

            StatusMessage = "Template saved.";
            // LoadAsync clears ErrorMessage and not StatusMessage, so the success text set just
            // above stays visible after the reload. A load failure can then show an error and a
            // success message together.
            await LoadAsync();
            return true;
        }
        catch (Exception exception)
        {
            ErrorMessage = _exceptionManager.Handle(exception, "Templates.Save");
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Removes the selected template from the list.
    /// </summary>
    public async Task<bool> SoftDeleteSelectedAsync()
    {
        if (SelectedTemplate is null)
        {
            ErrorMessage = "Select a template first.";
            return false;
        }

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            // SelectedTemplate is read again after the null check. Any reload that replaces it in
            // between, such as one started by a filter change, changes which id is used.
            var result = await _templateService.SoftDeleteAsync(SelectedTemplate.Id);

            if (result.IsFailure)
            {
                ErrorMessage = result.Error.Message;
                return false;
            }

            StatusMessage = "Template removed.";
            await LoadAsync();
            return true;
        }
        catch (Exception exception)
        {
            ErrorMessage = _exceptionManager.Handle(exception, "Templates.Delete");
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Submits the selected template for approval.
    /// </summary>
    public async Task<bool> SubmitSelectedAsync()
    {
        if (SelectedTemplate is null)
        {
            StatusMessage = null;
            ErrorMessage = "Select a template first.";
            return false;
        }

        IsBusy = true;
        ErrorMessage = null;
        StatusMessage = null;

        try
        {
            // This is reset before the call so that a failure or exception never leaves the focus
            // hint from an earlier submit.
            ShouldFocusCode = false;
            var result = await _templateService.SubmitForApprovalAsync(SelectedTemplate.Id);

            if (result.IsFailure)
            {
                ErrorMessage = result.Error.Message;
                return false;
            }

            var submit = result.Value;
            ShouldFocusCode = submit.ShouldFocusCode;
            // The message is set before the cancelled check, so a cancelled submit still shows its
            // text. It also skips the reload and returns false.
            StatusMessage = FormatSubmitMessage(submit);

            // Only Cancelled counts as not submitted. Every other outcome reloads the list and
            // returns true.
            if (submit.Outcome == TemplateSubmitOutcome.Cancelled)
            {
                return false;
            }

            await LoadAsync();
            return true;
        }
        catch (Exception exception)
        {
            ErrorMessage = _exceptionManager.Handle(exception, "Templates.Submit");
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Refreshes approval status for the selected template or all pending templates.
    /// </summary>
    public async Task<bool> RefreshSelectedAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        StatusMessage = null;

        try
        {
            // With no selection the command refreshes all pending templates in one batch. This is
            // why refresh is offered here even when CanRefreshStatus is false.
            if (SelectedTemplate is null)
            {
                var batchResult = await _templateService.RefreshPendingAsync();

                if (batchResult.IsFailure)
                {
                    ErrorMessage = batchResult.Error.Message;
                    return false;
                }

                StatusMessage = "Approval status refreshed.";
                await LoadAsync();
                return true;
            }

            var result = await _templateService.RefreshStatusAsync(SelectedTemplate.Id);

            if (result.IsFailure)
            {
                ErrorMessage = result.Error.Message;
                return false;
            }

            StatusMessage = "Approval status refreshed.";
            // The reload runs first, and the refreshed entity is applied on top of it afterwards.
            // The grid and selection therefore show the returned status even if the list query
            // does not include that template under the current filters.
            await LoadAsync();
            var refreshed = result.Value;

            if (refreshed is not null)
            {
                ApplyRefreshedTemplate(refreshed);
            }

            return true;
        }
        catch (Exception exception)
        {
            ErrorMessage = _exceptionManager.Handle(exception, "Templates.Refresh");
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Loads the full entity for editing.
    /// </summary>
    public async Task<Template?> GetSelectedEntityAsync()
    {
        if (SelectedTemplate is null)
        {
            return null;
        }

        return await _templateService.GetByIdAsync(SelectedTemplate.Id);
    }

    private void RestoreSelection(Guid? previousId)
    {
        // Selection is restored by id and not by reference, because Map always creates new
        // TemplateListItem instances and the old object is never in the new list.
        SelectedTemplate = previousId is { } id
            ? Templates.FirstOrDefault(item => item.Id == id)
            : null;

        // When the previous template is filtered out, or nothing was selected before, the first
        // row is selected. An empty list leaves the selection null, and the Can* flags then all
        // become false.
        if (SelectedTemplate is null && Templates.Count > 0)
        {
            SelectedTemplate = Templates[0];
        }
    }

    /// <summary>
    /// Applies a Meta status update to the visible grid and selection.
    /// </summary>
    private void ApplyRefreshedTemplate(Template template)
    {
        var mapped = Map(template);
        var existing = Templates.FirstOrDefault(item => item.Id == mapped.Id);

        if (existing is not null)
        {
            // The row is replaced in place by index, so it keeps its position in the grid. A row
            // not found in the list is appended instead.
            Templates[Templates.IndexOf(existing)] = mapped;
        }
        else
        {
            Templates.Add(mapped);
        }

        // The refreshed item becomes the selection only when nothing is selected or it is the same
        // template. Otherwise the user's current selection is left as it is.
        if (SelectedTemplate is null || SelectedTemplate.Id == mapped.Id)
        {
            SelectedTemplate = mapped;
        }

        HasTemplates = Templates.Count > 0;
    }

    private static TemplateListItem Map(Template template)
    {
        // Statuses and channels are stored as enum names. CanSubmit, CanRefreshStatus and the
        // filter lists compare against these same nameof strings.
        var approval = template.WhatsAppApprovalStatus.ToString();
        var channel = template.Channel.ToString();

        return new TemplateListItem
        {
            Id = template.Id,
            Code = template.Code,
            Name = template.Name,
            Language = template.Language,
            Channel = channel,
            ChannelDisplay = UiDisplayNames.Channel(channel),
            Category = template.MetaCategory,
            ApprovalStatus = approval,
            ApprovalStatusDisplay = UiDisplayNames.ApprovalStatus(approval),
            RejectionReason = template.MetaRejectionReason,
            MetaTemplateName = template.MetaTemplateName
        };
    }

    /// <summary>
    /// Combines the submit result headline with an optional detail line.
    /// </summary>
    private static string FormatSubmitMessage(TemplateSubmitResult submit) =>
        string.IsNullOrWhiteSpace(submit.Warning)
            ? submit.Message
            : $"{submit.Message} {submit.Warning}";
}
