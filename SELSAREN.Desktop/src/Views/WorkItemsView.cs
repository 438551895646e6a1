/*
 * A WinForms control that lists work items in a paged, read-only grid bound to a
 * WorkItemsViewModel. The constructor builds the controls, then binds them and hooks events to the
 * view model, then sets the tab order. Navigating to the view starts LoadAsync, which fills the
 * view model, resets the grid's data source and reapplies module-specific headers. Buttons,
 * double-clicks and Enter keys forward to view-model commands. Mark-paid asks for confirmation
 * first, and export asks for a file name first. The view model's PropertyChanged events keep the
 * empty-state label, column headers and column visibility current.
 */
using System.ComponentModel;
using SELSAREN.Desktop.Navigation;
using System.Linq;
using SELSAREN.Desktop.Services.WorkItems;
using SELSAREN.Desktop.ViewModels;

namespace SELSAREN.Desktop.Views;

public class WorkItemsView : UserControl, INavigationAware, IDefaultActionView, IKeyboardCommandsView
{
    private readonly WorkItemsViewModel _viewModel;
    private IContainer components;
    private Label titleLabel;
    private TextBox searchTextBox;
    private ComboBox statusFilterComboBox;
    private Button searchButton;
    private Button newButton;
    private Button openButton;
    private Button markPaidButton;
    private Button exportButton;
    private DataGridView workItemsGrid;
    private Label emptyLabel;
    private Label errorLabel;
    private Label statusLabel;
    private ProgressBar busyProgressBar;
    private Label pagingStatusLabel;
    private Button pagingFirstButton;
    private Button pagingPrevButton;
    private Button pagingNextButton;
    private Button pagingLastButton;
    private ComboBox pageSizeComboBox;

    /// <summary>
    /// InitializeComponent must run before WireViewModel, because the wiring dereferences every
    /// control field it creates.
    /// </summary>
    public WorkItemsView(WorkItemsViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        WireViewModel();
        WinFormsTabOrder.ApplyVisualOrder(this);
    }

    public IButtonControl DefaultAction => searchButton;

    /// <summary>
    /// The checks run in order and stop at the first match, so a key handled as New is never tried
    /// as focus-search. The active control is null when the view is not hosted in a form.
    /// </summary>
    public bool TryProcessShortcut(Keys keyData)
    {
        var activeControl = FindForm()?.ActiveControl;
        return KeyboardCommands.TryNew(keyData, activeControl, newButton)
            || KeyboardCommands.TryFocusSearch(keyData, activeControl, searchTextBox);
    }

    /// <summary>
    /// Loading starts without being awaited, so navigation returns at once while the grid fills in
    /// later.
    /// </summary>
    public void OnNavigatedTo(object? parameter)
    {
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        await _viewModel.LoadAsync();
        // The view can be disposed while the load is awaited; the grid is only touched if it still
        // exists.
        if (!IsDisposed)
        {
            WinFormsViewBinding.ResetGridDataSource(workItemsGrid, _viewModel.WorkItems);
        }

        // Headers and column visibility are reapplied after every load, because the module and
        // vocabulary can change with the loaded data.
        ApplyVocabularyLabels();
    }

    private void WireViewModel()
    {
        titleLabel.DataBindings.Add(nameof(Label.Text), _viewModel, nameof(WorkItemsViewModel.PageTitle),
            false, DataSourceUpdateMode.OnPropertyChanged);
        searchTextBox.DataBindings.Add(nameof(TextBox.Text), _viewModel, nameof(WorkItemsViewModel.SearchText),
            false, DataSourceUpdateMode.OnPropertyChanged);
        searchTextBox.DataBindings.Add("PlaceholderText", _viewModel,
            nameof(WorkItemsViewModel.SearchPlaceholder), false, DataSourceUpdateMode.OnPropertyChanged);
        // ToList hands the combo box a snapshot, so later changes to StatusFilters are not
        // reflected in the drop-down.
        statusFilterComboBox.DataSource = _viewModel.StatusFilters.ToList();
        statusFilterComboBox.DataBindings.Add(nameof(ComboBox.SelectedItem), _viewModel,
            nameof(WorkItemsViewModel.StatusFilter), false, DataSourceUpdateMode.OnPropertyChanged);

        // Auto-generation is turned off before DataSource is assigned, so the grid shows only the
        // columns added below.
        workItemsGrid.AutoGenerateColumns = false;
        WinFormsViewBinding.ConfigureDataGrid(workItemsGrid);
        workItemsGrid.DataSource = _viewModel.WorkItems;

        workItemsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "ReferenceNumber",
            DataPropertyName = nameof(LicWorkItemListItem.ReferenceNumber),
            HeaderText = "Reference",
            FillWeight = 14
        });
        workItemsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "CustomerName",
            DataPropertyName = nameof(LicWorkItemListItem.CustomerName),
            HeaderText = "Customer",
            FillWeight = 18
        });
        workItemsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Title",
            DataPropertyName = nameof(LicWorkItemListItem.Title),
            HeaderText = "Title",
            FillWeight = 16
        });
        // ApplyVocabularyLabels looks up ColumnHeaders by each column's Name, so this column is
        // relabelled through the key "StartDate" even though it displays NextDueDate.
        workItemsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "StartDate",
            DataPropertyName = nameof(LicWorkItemListItem.NextDueDate),
            HeaderText = "Next due",
            FillWeight = 12
        });
        workItemsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Amount",
            DataPropertyName = nameof(LicWorkItemListItem.Amount),
            HeaderText = "Amount",
            FillWeight = 10
        });
        workItemsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "PaymentFrequency",
            DataPropertyName = nameof(LicWorkItemListItem.PaymentFrequency),
            HeaderText = "Frequency",
            FillWeight = 10
        });
        workItemsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "PolicyStatus",
            DataPropertyName = nameof(LicWorkItemListItem.PolicyStatus),
            HeaderText = "Status",
            FillWeight = 10
        });
        workItemsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Status",
            DataPropertyName = nameof(LicWorkItemListItem.Status),
            HeaderText = "Work status",
            FillWeight = 10
        });
        // Hidden here; ApplyVocabularyLabels shows it only in the CA module, where Amount is
        // hidden instead.
        workItemsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Docs",
            DataPropertyName = nameof(LicWorkItemListItem.AttachmentCount),
            HeaderText = "Docs",
            FillWeight = 6,
            Visible = false
        });

        workItemsGrid.SelectionChanged += (_, _) =>
        {
            // CurrentRow is null when the grid is empty, which clears the selection.
            _viewModel.SelectedWorkItem = workItemsGrid.CurrentRow?.DataBoundItem as LicWorkItemListItem;
        };
        workItemsGrid.CellDoubleClick += (_, e) =>
        {
            // Double-clicking a header gives a row index of -1, which leaves the selection
            // unchanged; the open command still runs with the current selection.
            if (e.RowIndex >= 0 && e.RowIndex < _viewModel.WorkItems.Count)
            {
                _viewModel.SelectedWorkItem = _viewModel.WorkItems[e.RowIndex];
            }

            _viewModel.OpenWorkItemCommand.Execute(null);
        };

        searchButton.Click += async (_, _) => await _viewModel.SearchCommand.ExecuteAsync(null);
        searchTextBox.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
            {
                return;
            }

            // Marking the key handled and suppressing KeyPress stops the single-line text box from
            // processing Enter itself.
            e.Handled = true;
            e.SuppressKeyPress = true;
            await _viewModel.SearchCommand.ExecuteAsync(null);
        };
        newButton.Click += (_, _) => _viewModel.NewWorkItemCommand.Execute(null);
        newButton.DataBindings.Add(nameof(Button.Text), _viewModel, nameof(WorkItemsViewModel.NewWorkItemLabel),
            false, DataSourceUpdateMode.OnPropertyChanged);
        markPaidButton.Click += async (_, _) => await MarkPaidAsync();
        markPaidButton.DataBindings.Add(nameof(Button.Text), _viewModel,
            nameof(WorkItemsViewModel.CompletionActionLabel), false, DataSourceUpdateMode.OnPropertyChanged);
        WinFormsViewBinding.BindVisible(markPaidButton, _viewModel,
            () => _viewModel.CanMarkCompleted,
            nameof(WorkItemsViewModel.CanMarkCompleted),
            nameof(WorkItemsViewModel.SelectedWorkItem));
        exportButton.Click += async (_, _) => await ExportAsync();
        workItemsGrid.KeyDown += (_, e) =>
        {
            // Enter opens the selected item only when there is one; otherwise the grid keeps its
            // normal Enter handling.
            if (e.KeyCode != Keys.Enter || _viewModel.SelectedWorkItem is null)
            {
                return;
            }

            e.Handled = true;
            e.SuppressKeyPress = true;
            _viewModel.OpenWorkItemCommand.Execute(null);
        };
        // The paging footer receives LoadAsync as its reload callback, so a page or page-size
        // change reloads data and resets the grid source.
        PagingFooterHelper.Wire(_viewModel, pagingStatusLabel, pagingFirstButton, pagingPrevButton,
            pagingNextButton, pagingLastButton, pageSizeComboBox, () => LoadAsync());
        WinFormsViewBinding.BindMessageLabel(errorLabel, _viewModel,
            () => _viewModel.ErrorMessage, () => _viewModel.HasErrorMessage,
            nameof(WorkItemsViewModel.ErrorMessage), nameof(WorkItemsViewModel.HasErrorMessage));
        WinFormsViewBinding.BindMessageLabel(statusLabel, _viewModel,
            () => _viewModel.StatusMessage, () => _viewModel.HasStatusMessage,
            nameof(WorkItemsViewModel.StatusMessage), nameof(WorkItemsViewModel.HasStatusMessage));
        WinFormsViewBinding.BindVisible(busyProgressBar, _viewModel, () => _viewModel.IsBusy,
            nameof(WorkItemsViewModel.IsBusy));

        UpdateEmptyState();
        _viewModel.PropertyChanged += (_, e) =>
        {
            // A null property name means every property may have changed, so it also refreshes the
            // empty state.
            if (e.PropertyName is null or nameof(WorkItemsViewModel.HasWorkItems) or nameof(WorkItemsViewModel.IsBusy))
            {
                UpdateEmptyState();
            }

            if (e.PropertyName is "ColumnHeaders" or nameof(WorkItemsViewModel.PageTitle) or nameof(WorkItemsViewModel.IsCaModule))
            {
                ApplyVocabularyLabels();
            }
        };
    }

    /// <summary>
    /// Relabels only the columns whose Name appears in ColumnHeaders; the rest keep their current
    /// header text.
    /// </summary>
    private void ApplyVocabularyLabels()
    {
        foreach (DataGridViewColumn column in workItemsGrid.Columns)
        {
            if (_viewModel.ColumnHeaders.TryGetValue(column.Name, out var header))
            {
                column.HeaderText = header;
            }
        }

        var docsColumn = workItemsGrid.Columns["Docs"];
        if (docsColumn is not null)
        {
            docsColumn.Visible = _viewModel.IsCaModule;
        }

        var amountColumn = workItemsGrid.Columns["Amount"];
        if (amountColumn is not null)
        {
            amountColumn.Visible = !_viewModel.IsCaModule;
        }

        // The empty-state text is rebuilt only when there are no items. For example, a PageTitle
        // of "Work Items" gives "No work items yet. Import a file or add a new item."
        emptyLabel.Text = _viewModel.HasWorkItems
            ? emptyLabel.Text
            : $"No {_viewModel.PageTitle.ToLowerInvariant()} yet. Import a file or add a new item.";
        // The mark-paid button auto-sizes to its bound label, so Export is moved to sit 8 pixels
        // past its right edge after the label may have changed width.
        exportButton.Location = new Point(markPaidButton.Right + 8, exportButton.Location.Y);
    }

    private async Task MarkPaidAsync()
    {
        var actionLabel = _viewModel.CompletionActionLabel;
        if (_viewModel.SelectedWorkItem is null)
        {
            // Trailing 's' characters are trimmed from the title to make a singular noun; for
            // example, "Payments" gives "Select a payment first."
            MessageBox.Show(this,
                $"Select a {_viewModel.PageTitle.TrimEnd('s').ToLowerInvariant()} first.",
                actionLabel, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The prompt's wording follows the module, but either answer leads to the same view-model
        // call.
        var message = _viewModel.IsCaModule
            ? $"Mark documents submitted for {_viewModel.SelectedWorkItem.ReferenceNumber} and advance the next period?"
            : $"Mark paid for {_viewModel.SelectedWorkItem.ReferenceNumber} and advance the next due date?";
        var confirm = MessageBox.Show(this, message, actionLabel,
            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // Only an explicit Yes continues; No or closing the box leaves the item unchanged.
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        await _viewModel.MarkPaidAsync();
    }

    private async Task ExportAsync()
    {
        // The suggested name replaces spaces in the title with hyphens and appends today's date as
        // yyyyMMdd, as in "Work-items-yyyyMMdd.xlsx".
        using var dialog = new SaveFileDialog
        {
            Title = $"Export {_viewModel.PageTitle}",
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = $"{_viewModel.PageTitle.Replace(' ', '-')}-{DateTime.Now:yyyyMMdd}.xlsx",
            AddExtension = true,
            DefaultExt = "xlsx",
            OverwritePrompt = true
        };
        // Cancelling the dialog skips the export entirely.
        if (WinFormsUiThread.ShowDialog(dialog, this) != DialogResult.OK)
        {
            return;
        }

        await _viewModel.ExportAsync(dialog.FileName);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Grid initialization and layout are suspended while properties are set, then resumed once at
    /// the end. The controls are added in the listed order, so earlier ones sit in front. This puts
    /// emptyLabel, which shares the grid's location, above the grid.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        titleLabel = new Label();
        searchTextBox = new TextBox();
        statusFilterComboBox = new ComboBox();
        searchButton = new Button();
        newButton = new Button();
        openButton = new Button();
        markPaidButton = new Button();
        exportButton = new Button();
        workItemsGrid = new DataGridView();
        emptyLabel = new Label();
        errorLabel = new Label();
        statusLabel = new Label();
        busyProgressBar = new ProgressBar();
        pagingStatusLabel = new Label();
        pagingFirstButton = new Button();
        pagingPrevButton = new Button();
        pagingNextButton = new Button();
        pagingLastButton = new Button();
        pageSizeComboBox = new ComboBox();
        ((ISupportInitialize)workItemsGrid).BeginInit();
        SuspendLayout();

        titleLabel.Text = "Work items";
        titleLabel.Font = new Font("Segoe UI Semibold", 16F, FontStyle.Bold);
        titleLabel.AutoSize = true;
        titleLabel.Location = new Point(24, 20);

        searchTextBox.PlaceholderText = "Search reference, title, customer";
        searchTextBox.Location = new Point(24, 64);
        searchTextBox.Size = new Size(240, 23);

        statusFilterComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        statusFilterComboBox.Location = new Point(276, 64);
        statusFilterComboBox.Size = new Size(110, 23);

        searchButton.Text = "Search";
        searchButton.Location = new Point(398, 62);
        searchButton.Size = new Size(72, 28);

        newButton.Text = "New";
        newButton.Location = new Point(478, 62);
        newButton.Size = new Size(72, 28);

        openButton.Text = "Open";
        openButton.Location = new Point(550, 62);
        openButton.Size = new Size(64, 28);
        openButton.Visible = false;

        markPaidButton.Text = "Mark paid";
        markPaidButton.Location = new Point(558, 62);
        markPaidButton.Size = new Size(150, 28);
        markPaidButton.AutoSize = true;
        markPaidButton.Visible = false;

        exportButton.Text = "Export";
        exportButton.Location = new Point(716, 62);
        exportButton.Size = new Size(72, 28);

        workItemsGrid.Location = new Point(24, 108);
        workItemsGrid.Size = new Size(766, 360);
        workItemsGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        workItemsGrid.AllowUserToAddRows = false;
        workItemsGrid.AllowUserToDeleteRows = false;
        workItemsGrid.ReadOnly = true;
        workItemsGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        workItemsGrid.MultiSelect = false;
        workItemsGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        workItemsGrid.RowHeadersVisible = false;

        pagingStatusLabel.AutoSize = true;
        pagingStatusLabel.Location = new Point(24, 478);
        pagingStatusLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

        pagingFirstButton.Text = "|<";
        pagingFirstButton.Location = new Point(200, 474);
        pagingFirstButton.Size = new Size(36, 28);
        pagingFirstButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

        pagingPrevButton.Text = "<";
        pagingPrevButton.Location = new Point(242, 474);
        pagingPrevButton.Size = new Size(36, 28);
        pagingPrevButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

        pagingNextButton.Text = ">";
        pagingNextButton.Location = new Point(284, 474);
        pagingNextButton.Size = new Size(36, 28);
        pagingNextButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

        pagingLastButton.Text = ">|";
        pagingLastButton.Location = new Point(326, 474);
        pagingLastButton.Size = new Size(36, 28);
        pagingLastButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

        pageSizeComboBox.Location = new Point(380, 476);
        pageSizeComboBox.Size = new Size(64, 23);
        pageSizeComboBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

        emptyLabel.Text = "No items yet. Import a file or add a new item.";
        emptyLabel.ForeColor = SystemColors.GrayText;
        emptyLabel.AutoSize = true;
        emptyLabel.Location = new Point(24, 108);
        emptyLabel.Visible = false;

        errorLabel.ForeColor = Color.Firebrick;
        errorLabel.AutoSize = true;
        errorLabel.Location = new Point(24, 520);
        errorLabel.Visible = false;
        errorLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

        statusLabel.ForeColor = Color.FromArgb(30, 100, 60);
        statusLabel.AutoSize = true;
        statusLabel.Location = new Point(24, 540);
        statusLabel.Visible = false;
        statusLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

        busyProgressBar.Location = new Point(24, 560);
        busyProgressBar.Size = new Size(220, 8);
        busyProgressBar.Style = ProgressBarStyle.Marquee;
        busyProgressBar.Visible = false;
        busyProgressBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.AddRange(new Control[]
        {
            busyProgressBar, statusLabel, errorLabel, emptyLabel, pageSizeComboBox, pagingLastButton,
            pagingNextButton, pagingPrevButton, pagingFirstButton, pagingStatusLabel, workItemsGrid,
            exportButton, markPaidButton, openButton, newButton, searchButton, statusFilterComboBox,
            searchTextBox, titleLabel
        });
        Name = "WorkItemsView";
        Size = new Size(820, 580);
        Padding = new Padding(8);
        ((ISupportInitialize)workItemsGrid).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// The label stays hidden while a load is running, so "no items" does not flash before results
    /// arrive.
    /// </summary>
    private void UpdateEmptyState()
    {
        emptyLabel.Visible = !_viewModel.HasWorkItems && !_viewModel.IsBusy;
    }
}
