/*
 * Shows workflow log rows in a paged grid, where each row pairs an occurrence with one of its
 * steps, and offers actions on the selected row plus a batch re-queue of skipped reminders for a
 * chosen send day. The constructor builds the designer controls and then wires them to the view
 * model once. Navigation, every filter change, search and the paging footer all run LoadAsync,
 * which relabels the reference column, asks the view model to load and re-binds the grid. Filter
 * changes reset the page index before reloading. Action buttons are shown or hidden by view model
 * flags and packed left to right by LayoutSelectionActions.
 */
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Services.Workflows;
using SELSAREN.Desktop.ViewModels;
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Views;

public partial class WorkflowLogsView : UserControl, INavigationAware, IDefaultActionView
{
    /// <summary>
    /// Holds the filters, rows, selection, paging and messages; the view reads these and writes
    /// user input back to it.
    /// </summary>
    private readonly WorkflowLogsViewModel _viewModel;
    /// <summary>
    /// Supplies module-specific field labels, used here only for the reference column header.
    /// </summary>
    private readonly IModuleUiVocabulary _vocabulary;
    /// <summary>
    /// Stays false until the status combo has its data source, binding, initial selection and
    /// handler, so that handler reloads only on changes made after wiring.
    /// </summary>
    private bool _statusFilterHandlersReady;

    /// <summary>
    /// InitializeComponent must run before WireViewModel, because wiring binds and subscribes to
    /// the designer-created controls; no data is loaded until navigation.
    /// </summary>
    public WorkflowLogsView(WorkflowLogsViewModel viewModel, IModuleUiVocabulary vocabulary)
    {
        _viewModel = viewModel;
        _vocabulary = vocabulary;

        InitializeComponent();
        WireViewModel();
    }

    /// <summary>Enter in search filters rows (handled per control).</summary>
    public IButtonControl? DefaultAction => searchButton;

    /// <summary>
    /// The load task is discarded, so navigation returns at once and the caller neither waits for
    /// the load nor sees its exceptions.
    /// </summary>
    public void OnNavigatedTo(object? parameter) => _ = LoadAsync();

    /// <summary>
    /// Relabels columns first, then loads; after the await the control may have been closed, so it
    /// stops before touching the grid. Re-binding makes the grid show the reloaded rows, and the
    /// relayout follows because the selection flags may have changed.
    /// </summary>
    private async Task LoadAsync()
    {
        await ApplyVocabularyAsync();
        await _viewModel.LoadAsync();
        if (IsDisposed)
        {
            return;
        }

        WinFormsViewBinding.ResetGridDataSource(historyGrid, _viewModel.Rows);
        LayoutSelectionActions();
    }

    /// <summary>
    /// Starts at 8 px right of the mark-completed button, or at 428 when that button is hidden. For
    /// example, if that button's Right is 420, retry moves to 428; if retry's Right then becomes
    /// 540, process-skipped moves to 548. Hidden buttons keep their old position.
    /// </summary>
    private void LayoutSelectionActions()
    {
        var x = markCompletedButton.Visible ? markCompletedButton.Right + 8 : 428;
        if (retryFailedStepButton.Visible)
        {
            retryFailedStepButton.Location = new Point(x, retryFailedStepButton.Location.Y);
            x = retryFailedStepButton.Right + 8;
        }

        if (processSkippedStepButton.Visible)
        {
            processSkippedStepButton.Location = new Point(x, processSkippedStepButton.Location.Y);
        }
    }

    /// <summary>
    /// Finds the column by the Name given to it in WireViewModel and falls back to "Reference" when
    /// the vocabulary has no entry for ReferenceNumber.
    /// </summary>
    private async Task ApplyVocabularyAsync()
    {
        var vocabulary = await _vocabulary.GetCurrentVocabularyAsync();
        var referenceColumn = historyGrid.Columns["ReferenceNumber"];
        if (referenceColumn is not null)
        {
            referenceColumn.HeaderText = vocabulary.TryGetValue(nameof(WorkflowLogFlatItem.ReferenceNumber), out var field)
                ? field.DisplayLabel
                : "Reference";
        }
    }

    private void WireViewModel()
    {
        // OnPropertyChanged pushes every keystroke into SearchText, but nothing reloads until the
        // search button or Enter.
        searchTextBox.DataBindings.Add(nameof(TextBox.Text), _viewModel, nameof(WorkflowLogsViewModel.SearchText), false, DataSourceUpdateMode.OnPropertyChanged);
        searchTextBox.DataBindings.Add("PlaceholderText", _viewModel, nameof(WorkflowLogsViewModel.SearchPlaceholder), false, DataSourceUpdateMode.OnPropertyChanged);
        markCompletedButton.DataBindings.Add(nameof(Button.Text), _viewModel, nameof(WorkflowLogsViewModel.CompletionActionLabel), false, DataSourceUpdateMode.OnPropertyChanged);

        // The combo gets its own list built from the filters. Setting SelectedItem explicitly
        // makes it start on the view model's current filter.
        statusFilterComboBox.DataSource = _viewModel.StatusFilters.ToList();
        statusFilterComboBox.DataBindings.Add(nameof(ComboBox.SelectedItem), _viewModel, nameof(WorkflowLogsViewModel.StatusFilter), false, DataSourceUpdateMode.OnPropertyChanged);
        statusFilterComboBox.SelectedItem = _viewModel.StatusFilter;
        statusFilterComboBox.SelectedIndexChanged += async (_, _) =>
        {
            if (!_statusFilterHandlersReady)
            {
                return;
            }

            _viewModel.ResetPageIndex();
            await LoadAsync();
        };
        _statusFilterHandlersReady = true;

        // The date pickers are not data-bound, so both values are pushed in here at midnight. The
        // handlers compare only the date part, so a change that leaves the day the same does not
        // reload.
        fromDueDatePicker.Value = _viewModel.FromDueDate.ToDateTime(TimeOnly.MinValue);
        toDueDatePicker.Value = _viewModel.ToDueDate.ToDateTime(TimeOnly.MinValue);
        fromDueDatePicker.ValueChanged += async (_, _) =>
        {
            var value = DateOnly.FromDateTime(fromDueDatePicker.Value);
            if (value == _viewModel.FromDueDate)
            {
                return;
            }

            _viewModel.FromDueDate = value;
            _viewModel.ResetPageIndex();
            await LoadAsync();
        };
        toDueDatePicker.ValueChanged += async (_, _) =>
        {
            var value = DateOnly.FromDateTime(toDueDatePicker.Value);
            if (value == _viewModel.ToDueDate)
            {
                return;
            }

            _viewModel.ToDueDate = value;
            _viewModel.ResetPageIndex();
            await LoadAsync();
        };
        // Two-way bound without a reload; the send day is read only by the batch re-queue.
        sendDayPicker.DataBindings.Add(nameof(DateTimePicker.Value), _viewModel, nameof(WorkflowLogsViewModel.SendDay), false, DataSourceUpdateMode.OnPropertyChanged);

        // Each flag is also re-evaluated when SelectedRow changes, so the buttons follow the grid
        // selection.
        WinFormsViewBinding.BindVisible(markCompletedButton, _viewModel, () => _viewModel.CanMarkCompleted, nameof(WorkflowLogsViewModel.CanMarkCompleted), nameof(WorkflowLogsViewModel.SelectedRow));
        WinFormsViewBinding.BindVisible(retryFailedStepButton, _viewModel, () => _viewModel.CanRetryFailedStep, nameof(WorkflowLogsViewModel.CanRetryFailedStep), nameof(WorkflowLogsViewModel.SelectedRow));
        WinFormsViewBinding.BindVisible(processSkippedStepButton, _viewModel, () => _viewModel.CanProcessSkippedStep, nameof(WorkflowLogsViewModel.CanProcessSkippedStep), nameof(WorkflowLogsViewModel.SelectedRow));

        // Turning auto-generation off limits the grid to the columns added below; FillWeight
        // values set their relative widths.
        historyGrid.AutoGenerateColumns = false;
        WinFormsViewBinding.ConfigureDataGrid(historyGrid);
        historyGrid.DataSource = _viewModel.Rows;
        historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(WorkflowLogFlatItem.DueDate), HeaderText = "Due", FillWeight = 10 });
        historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(WorkflowLogFlatItem.CustomerName), HeaderText = "Customer", FillWeight = 14 });
        // The Name is the key ApplyVocabularyAsync uses to find this column.
        historyGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ReferenceNumber", DataPropertyName = nameof(WorkflowLogFlatItem.ReferenceNumber), HeaderText = "Reference", FillWeight = 12 });
        historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(WorkflowLogFlatItem.WorkflowName), HeaderText = "Workflow", FillWeight = 14 });
        historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(WorkflowLogFlatItem.StepName), HeaderText = "Step", FillWeight = 14 });
        historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(WorkflowLogFlatItem.ScheduledTime), HeaderText = "Scheduled", FillWeight = 12 });
        historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(WorkflowLogFlatItem.InstanceStatus), HeaderText = "Occurrence", FillWeight = 10 });
        historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(WorkflowLogFlatItem.StepStatus), HeaderText = "Step status", FillWeight = 10 });
        historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(WorkflowLogFlatItem.SendStatusDisplay), HeaderText = "Send status", FillWeight = 14 });

        // A missing current row, or one not bound to a WorkflowLogFlatItem, clears the selection.
        historyGrid.SelectionChanged += (_, _) =>
        {
            _viewModel.SelectedRow = historyGrid.CurrentRow?.DataBoundItem as WorkflowLogFlatItem;
            LayoutSelectionActions();
        };

        searchButton.Click += async (_, _) =>
        {
            _viewModel.ResetPageIndex();
            await LoadAsync();
        };
        // Only Enter reacts. Marking it handled and suppressing the key press stops the text box
        // from processing it further before the search reload runs.
        searchTextBox.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
            {
                return;
            }

            e.Handled = true;
            e.SuppressKeyPress = true;
            _viewModel.ResetPageIndex();
            await LoadAsync();
        };
        // After each action the grid is re-bound to show the view model's updated rows, unless the
        // view was closed during the await.
        markCompletedButton.Click += async (_, _) =>
        {
            await MarkCompletedAsync();
            if (!IsDisposed)
            {
                WinFormsViewBinding.ResetGridDataSource(historyGrid, _viewModel.Rows);
            }
        };
        retryFailedStepButton.Click += async (_, _) =>
        {
            await RetryFailedStepAsync();
            if (!IsDisposed)
            {
                WinFormsViewBinding.ResetGridDataSource(historyGrid, _viewModel.Rows);
            }
        };
        processSkippedStepButton.Click += async (_, _) =>
        {
            await ProcessSkippedStepAsync();
            if (!IsDisposed)
            {
                WinFormsViewBinding.ResetGridDataSource(historyGrid, _viewModel.Rows);
            }
        };
        processSkippedButton.Click += async (_, _) =>
        {
            await ProcessSkippedBatchAsync();
            if (!IsDisposed)
            {
                WinFormsViewBinding.ResetGridDataSource(historyGrid, _viewModel.Rows);
            }
        };
        advancedButton.Click += (_, _) => ToggleAdvancedPanel();

        // A null property name means every property may have changed, so the buttons are laid out
        // again too.
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(WorkflowLogsViewModel.CanMarkCompleted)
                or nameof(WorkflowLogsViewModel.CanRetryFailedStep)
                or nameof(WorkflowLogsViewModel.CanProcessSkippedStep)
                or null)
            {
                LayoutSelectionActions();
            }
        };

        // The footer receives LoadAsync as its reload callback, so page moves and page-size
        // changes fetch the page and re-bind the grid.
        PagingFooterHelper.Wire(
            _viewModel,
            pagingStatusLabel,
            pagingFirstButton,
            pagingPrevButton,
            pagingNextButton,
            pagingLastButton,
            pageSizeComboBox,
            LoadAsync);

        WinFormsViewBinding.BindMessageLabel(errorLabel, _viewModel, () => _viewModel.ErrorMessage, () => _viewModel.HasErrorMessage, nameof(WorkflowLogsViewModel.ErrorMessage), nameof(WorkflowLogsViewModel.HasErrorMessage));
        WinFormsViewBinding.BindMessageLabel(statusLabel, _viewModel, () => _viewModel.StatusMessage, () => _viewModel.HasStatusMessage, nameof(WorkflowLogsViewModel.StatusMessage), nameof(WorkflowLogsViewModel.HasStatusMessage));
        WinFormsViewBinding.BindVisible(busyProgressBar, _viewModel, () => _viewModel.IsBusy, nameof(WorkflowLogsViewModel.IsBusy));

        // Sets the empty label once now, before any property change arrives.
        UpdateEmptyLabel();

        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is null or nameof(WorkflowLogsViewModel.HasRows) or nameof(WorkflowLogsViewModel.IsBusy))
            {
                UpdateEmptyLabel();
            }
        };
    }

    /// <summary>
    /// Needs a selected row whose occurrence is Pending, with a module-specific hint otherwise. The
    /// confirmation text says "documents submitted" for modules where IsCa is true and "paid" for
    /// the rest, with the due date as yyyy-MM-dd. Only Yes calls the view model.
    /// </summary>
    private async Task MarkCompletedAsync()
    {
        if (_viewModel.SelectedRow is null)
        {
            MessageBox.Show(this, "Select a pending occurrence first.", _viewModel.CompletionActionLabel, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (_viewModel.SelectedRow.InstanceStatus != WorkflowInstanceStatus.Pending)
        {
            MessageBox.Show(
                this,
                ModuleWorkItemCopy.PendingCompletionOnlyMessage(_viewModel.SelectedRow.ModuleType),
                _viewModel.CompletionActionLabel,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        var confirmText = _viewModel.CompletionActionLabel;
        var isCa = ModuleWorkItemCopy.IsCa(_viewModel.SelectedRow.ModuleType);
        var body = isCa
            ? $"Mark {_viewModel.SelectedRow.ReferenceNumber} (due {_viewModel.SelectedRow.DueDate:yyyy-MM-dd}) as documents submitted and stop remaining reminders?"
            : $"Mark {_viewModel.SelectedRow.ReferenceNumber} (due {_viewModel.SelectedRow.DueDate:yyyy-MM-dd}) as paid and stop remaining reminders?";

        var confirm = MessageBox.Show(
            this,
            body,
            confirmText,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        await _viewModel.MarkCompletedAsync();
    }

    /// <summary>
    /// Requires both the view model's retry flag and a selected row; otherwise a hint is shown and
    /// nothing runs. A confirmation naming the step is then needed before the retry.
    /// </summary>
    private async Task RetryFailedStepAsync()
    {
        if (!_viewModel.CanRetryFailedStep || _viewModel.SelectedRow is null)
        {
            MessageBox.Show(this, "Select a failed step on a pending occurrence first.", "Retry", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var confirm = MessageBox.Show(
            this,
            $"Retry failed step '{_viewModel.SelectedRow.StepName}' now?",
            "Retry",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        await _viewModel.RetryFailedStepAsync();
    }

    /// <summary>
    /// Same pattern as the retry: the skipped-step flag and a selection must hold, and the user
    /// must confirm before the view model processes the step.
    /// </summary>
    private async Task ProcessSkippedStepAsync()
    {
        if (!_viewModel.CanProcessSkippedStep || _viewModel.SelectedRow is null)
        {
            MessageBox.Show(this, "Select a skipped step on a pending occurrence first.", "Process step", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var confirm = MessageBox.Show(
            this,
            $"Process skipped step '{_viewModel.SelectedRow.StepName}' now?",
            "Process step",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        await _viewModel.ProcessSkippedStepAsync();
    }

    /// <summary>
    /// Counts first, so an empty day gets an information message and no confirmation. Otherwise the
    /// count and date are shown before re-queueing. The local date is used only for the message
    /// text; the view model acts on its own SendDay.
    /// </summary>
    private async Task ProcessSkippedBatchAsync()
    {
        var sendDay = DateOnly.FromDateTime(_viewModel.SendDay.Date);
        var count = await _viewModel.CountSkippedForSendDayAsync();
        if (count == 0)
        {
            MessageBox.Show(this, $"No skipped reminders found for {sendDay:yyyy-MM-dd}.", "Process skipped", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var confirm = MessageBox.Show(
            this,
            $"Re-queue {count} skipped reminder(s) for {sendDay:yyyy-MM-dd}?",
            "Process skipped",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        await _viewModel.ProcessSkippedForSendDayAsync();
    }

    /// <summary>
    /// The send day label's visibility is the only toggle state. Opening moves the grid down 30 px
    /// and shortens it by 30, so its bottom edge stays at 492 either way (162 + 330, 132 + 360).
    /// The empty label follows the grid's top-left corner.
    /// </summary>
    private void ToggleAdvancedPanel()
    {
        var show = !sendDayLabel.Visible;
        sendDayLabel.Visible = show;
        sendDayPicker.Visible = show;
        processSkippedButton.Visible = show;
        advancedButton.Text = show ? "Less" : "More…";
        historyGrid.Location = new Point(historyGrid.Location.X, show ? 162 : 132);
        historyGrid.Size = new Size(historyGrid.Width, show ? 330 : 360);
        emptyLabel.Location = historyGrid.Location;
    }

    /// <summary>
    /// Hidden while a load is running, so "no rows" does not flash before results arrive.
    /// </summary>
    private void UpdateEmptyLabel()
    {
        emptyLabel.Visible = !_viewModel.HasRows && !_viewModel.IsBusy;
    }
}
