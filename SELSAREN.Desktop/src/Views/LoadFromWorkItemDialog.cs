/*
 * Shows a modal picker that lists active work items of one module type and returns the Id of the
 * chosen row. Entries in the vocabulary dictionary override the column headers and the noun used
 * in the title and messages, with built-in fallbacks when a key is missing. When the dialog is
 * first shown it makes Load the accept button and runs an initial search. After that, the Search
 * button reruns the query with the trimmed box text. Load or a row double-click records the
 * selection and closes with OK, and Cancel closes through CancelButton.
 */
using System.Drawing;
using System.Windows.Forms;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Services.WorkItems;
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Views;

public sealed class LoadFromWorkItemDialog : Form
{
    private readonly IWorkItemService _workItemService;
    private readonly string _moduleType;
    private readonly string _singular;
    private readonly TextBox _searchTextBox;
    private readonly DataGridView _grid;
    private readonly BindingSource _bindingSource = new();
    /// <summary>
    /// Holds the latest search results, and the same list instance is refilled on each search.
    /// </summary>
    private readonly List<LicWorkItemListItem> _rows = [];

    /// <summary>
    /// Stays null unless AcceptSelection succeeds, so callers should read it only after the dialog
    /// returns OK.
    /// </summary>
    public Guid? SelectedWorkItemId { get; private set; }

    public LoadFromWorkItemDialog(
        IWorkItemService workItemService,
        string moduleType,
        IReadOnlyDictionary<string, ModuleUiFieldVocabulary> labels)
    {
        _workItemService = workItemService;
        _moduleType = moduleType;
        // Without a "WorkItemSingular" entry, the module's default singular is used with its first
        // letter upper-cased; for example, "task" becomes "Task", and the title then reads "Load
        // from task".
        _singular = labels.TryGetValue("WorkItemSingular", out var row)
            ? row.DisplayLabel
            : TitleCase(ModuleWorkItemCopy.Singular(moduleType));

        Text = $"Load from {_singular.ToLowerInvariant()}";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(640, 420);
        AutoScaleMode = AutoScaleMode.Font;

        var searchLabel = new Label { Text = "Search", AutoSize = true, Location = new Point(16, 18) };
        _searchTextBox = new TextBox { Location = new Point(70, 14), Size = new Size(420, 23) };
        var searchButton = new Button { Text = "Search", Location = new Point(500, 12), Size = new Size(90, 28) };
        searchButton.Click += async (_, _) => await SearchAsync();

        // AutoGenerateColumns is off, so only the five columns added below appear, each bound
        // through its DataPropertyName.
        _grid = new DataGridView
        {
            Location = new Point(16, 52),
            Size = new Size(608, 310),
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            ReadOnly = true,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            RowHeadersVisible = false,
            AutoGenerateColumns = false,
        };
        // In Fill mode the weights 22+28+20+16+24 total 110 and are shared out proportionally, so
        // Reference gets 22/110, which is 20% of the width.
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(LicWorkItemListItem.ReferenceNumber),
            HeaderText = Label(labels, "ReferenceNumber", "Reference"),
            FillWeight = 22,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(LicWorkItemListItem.CustomerName),
            HeaderText = Label(labels, "CustomerName", "Customer"),
            FillWeight = 28,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(LicWorkItemListItem.CustomerMobile),
            HeaderText = Label(labels, "MobileNumber", "Mobile"),
            FillWeight = 20,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(LicWorkItemListItem.NextDueDate),
            HeaderText = Label(labels, "StartDate", "Due"),
            FillWeight = 16,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(LicWorkItemListItem.Title),
            HeaderText = Label(labels, "Title", "Title"),
            FillWeight = 24,
        });
        _grid.DataSource = _bindingSource;
        WinFormsViewBinding.ConfigureDataGrid(_grid);
        _grid.CellDoubleClick += (_, e) =>
        {
            // A RowIndex of -1 is the header row, so double-clicking a column header does not
            // accept anything.
            if (e.RowIndex >= 0)
            {
                AcceptSelection();
            }
        };

        var okButton = new Button { Text = "Load", Location = new Point(434, 376), Size = new Size(90, 28) };
        okButton.Click += (_, _) => AcceptSelection();
        // Setting DialogResult on the button lets a click close the modal dialog with Cancel
        // without any handler.
        var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(534, 376), Size = new Size(90, 28) };

        // Enter does not trigger Load during construction; the Shown handler assigns the accept
        // button once the dialog is visible.
        AcceptButton = null;
        CancelButton = cancelButton;

        Controls.AddRange(
        [
            searchLabel,
            _searchTextBox,
            searchButton,
            _grid,
            okButton,
            cancelButton,
        ]);

        Shown += async (_, _) =>
        {
            AcceptButton = okButton;
            // The first search runs with an empty box, listing active items without a text filter.
            await SearchAsync();
        };
    }

    private async Task SearchAsync()
    {
        // Asks only for Active items of this module, starting at offset 0 and capped at 100 rows.
        var rows = await _workItemService.SearchAsync(_searchTextBox.Text.Trim(), WorkItemStatus.Active, 0, 100, moduleType: _moduleType);
        // The list is cleared only after the await returns, so the grid keeps its old rows until
        // new results arrive.
        _rows.Clear();
        _rows.AddRange(rows);
        // The grid is rebound as the other views rebind theirs, since the same _rows list is
        // assigned again after its contents change.
        _bindingSource.DataSource = _rows;
        WinFormsViewBinding.ResetGridDataSource(_grid, _bindingSource);
    }

    private void AcceptSelection()
    {
        // Accepts when the binding source's current item is a work item, or when the grid's
        // current row index falls inside _rows; otherwise it prompts the user and leaves the
        // dialog open.
        if (_bindingSource.Current is not LicWorkItemListItem &&
            !(_grid.CurrentRow?.Index is int index &&
              index >= 0 &&
              index < _rows.Count))
        {
            MessageBox.Show(this, $"Select a {_singular.ToLowerInvariant()} first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Prefers the binding source's current item and falls back to indexing _rows with the grid
        // row, which the check above has already bounded.
        var selected = _bindingSource.Current as LicWorkItemListItem ?? _rows[_grid.CurrentRow!.Index];
        SelectedWorkItemId = selected.Id;
        DialogResult = DialogResult.OK;
        // DialogResult is set before Close so the caller of ShowDialog receives OK.
        Close();
    }

    private static string Label(IReadOnlyDictionary<string, ModuleUiFieldVocabulary> labels, string key, string fallback) =>
        labels.TryGetValue(key, out var row) ? row.DisplayLabel : fallback;

    /// <summary>
    /// Upper-cases only the first character and returns an empty or null value unchanged.
    /// </summary>
    private static string TitleCase(string value) =>
        string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value[1..];
}
