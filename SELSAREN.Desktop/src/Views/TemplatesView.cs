/*
 * Presents a searchable, filterable grid of message templates backed by a view model, and a modal
 * dialog for creating or editing one template. The TemplatesView constructor wires its controls to
 * TemplatesViewModel through data bindings and WinFormsViewBinding helpers. The view model's Can*,
 * message and busy properties drive button visibility, labels and the progress bar. Navigation
 * starts LoadAsync, which reloads the data and then rebinds the grid while restoring the selected
 * row. Before each command, the row highlighted in the grid is copied into the view model's
 * SelectedTemplate. TemplateEditDialog collects the fields, and EditAsync saves them and reloads
 * only when the dialog closes with OK.
 */
using System.ComponentModel;
using System.Drawing;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.Templates;
using SELSAREN.Desktop.ViewModels;
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Views;

/// <summary>
/// Modal form that is prefilled from an optional existing request; when it is closed with OK,
/// ToRequest reads the edited values back into a new request.
/// </summary>
public sealed class TemplateEditDialog : Form
{
    private readonly TextBox codeTextBox;
    private readonly TextBox nameTextBox;
    private readonly TextBox languageTextBox;
    private readonly ComboBox categoryComboBox;
    private readonly ComboBox channelComboBox;
    private readonly TextBox contentTextBox;
    private readonly Label statusLabel;

    public TemplateEditDialog(UpsertDesktopTemplateRequest? existing = null, bool focusCode = false)
    {
        Text = existing is null ? "New template" : "Edit template";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(560, 460);
        AutoScaleMode = AutoScaleMode.Font;

        // Captured so that ToRequest returns the same Id, which turns the save into an update; it
        // is null for a new template.
        ExistingId = existing?.Id;

        var codeLabel = new Label { Text = "Code", AutoSize = true, Location = new Point(16, 20) };
        codeTextBox = new TextBox { Location = new Point(140, 16), Size = new Size(380, 23), Text = existing?.Code ?? string.Empty };

        var nameLabel = new Label { Text = "Name", AutoSize = true, Location = new Point(16, 56) };
        nameTextBox = new TextBox { Location = new Point(140, 52), Size = new Size(380, 23), Text = existing?.Name ?? string.Empty };

        var languageLabel = new Label { Text = "Language", AutoSize = true, Location = new Point(16, 92) };
        // Defaults to "en" when there is no existing request or its Language is null.
        languageTextBox = new TextBox { Location = new Point(140, 88), Size = new Size(120, 23), Text = existing?.Language ?? "en" };

        var categoryLabel = new Label { Text = "Category", AutoSize = true, Location = new Point(280, 92) };
        categoryComboBox = new ComboBox
        {
            Location = new Point(360, 88),
            Size = new Size(160, 23),
            DropDownStyle = ComboBoxStyle.DropDownList,
        };
        categoryComboBox.Items.AddRange(["UTILITY", "MARKETING", "AUTHENTICATION"]);
        // The existing category is upper-cased so that a stored value such as "marketing" matches
        // the "MARKETING" item; a blank category selects "UTILITY".
        categoryComboBox.SelectedItem = string.IsNullOrWhiteSpace(existing?.MetaCategory)
            ? "UTILITY"
            : existing!.MetaCategory!.ToUpperInvariant();

        var channelLabel = new Label { Text = "Channel", AutoSize = true, Location = new Point(16, 128) };
        channelComboBox = new ComboBox
        {
            Location = new Point(140, 124),
            Size = new Size(200, 23),
            DropDownStyle = ComboBoxStyle.DropDownList,
        };
        // The items are the enum member names, so Channel.ToString() selects the matching item and
        // Enum.TryParse in ToRequest round-trips it; for example CommunicationProvider.Sms becomes
        // "Sms" and back.
        channelComboBox.Items.AddRange([nameof(CommunicationProvider.WhatsApp), nameof(CommunicationProvider.Sms)]);
        channelComboBox.SelectedItem = (existing?.Channel ?? CommunicationProvider.WhatsApp).ToString();

        var contentLabel = new Label { Text = "Body", AutoSize = true, Location = new Point(16, 164) };
        contentTextBox = new TextBox
        {
            Location = new Point(16, 188),
            Size = new Size(504, 180),
            Multiline = true,
            AcceptsReturn = true,
            ScrollBars = ScrollBars.Vertical,
            Text = existing?.Content ?? "Dear {{CustomerName}}, ...",
        };

        statusLabel = new Label
        {
            ForeColor = Color.Firebrick,
            AutoSize = false,
            Location = new Point(16, 378),
            Size = new Size(360, 40),
        };

        // DialogResult.None keeps the form open on click, so the handler below can validate and
        // refuse to close.
        var saveButton = new Button
        {
            Text = "Save",
            DialogResult = DialogResult.None,
            Location = new Point(360, 390),
            Size = new Size(80, 30),
        };
        saveButton.Click += (_, _) =>
        {
            // Whitespace-only text counts as empty; the dialog stays open and shows the message in
            // statusLabel.
            if (string.IsNullOrWhiteSpace(codeTextBox.Text)
                || string.IsNullOrWhiteSpace(nameTextBox.Text)
                || string.IsNullOrWhiteSpace(contentTextBox.Text))
            {
                statusLabel.Text = "Code, name, and body are required.";
                return;
            }

            // Setting OK before Close is what the caller checks; any other close result discards
            // the edits.
            DialogResult = DialogResult.OK;
            Close();
        };

        var cancelButton = new Button
        {
            Text = "Cancel",
            DialogResult = DialogResult.Cancel,
            Location = new Point(450, 390),
            Size = new Size(80, 30),
        };

        Controls.AddRange(new Control[]
        {
            codeLabel, codeTextBox,
            nameLabel, nameTextBox,
            languageLabel, languageTextBox,
            categoryLabel, categoryComboBox,
            channelLabel, channelComboBox,
            contentLabel, contentTextBox,
            statusLabel, saveButton, cancelButton,
        });

        // Enter activates Save, but in the multiline body box AcceptsReturn makes Enter insert a
        // new line instead.
        AcceptButton = saveButton;
        CancelButton = cancelButton;

        // Focus and selection are applied in Shown, once the form is visible, so the code text is
        // highlighted ready for retyping.
        if (focusCode)
        {
            Shown += (_, _) =>
            {
                codeTextBox.Focus();
                codeTextBox.SelectAll();
            };
        }
    }

    public Guid? ExistingId { get; }

    /// <summary>
    /// Code, name and language are trimmed; the body is kept as typed. With nothing selected the
    /// category falls back to "UTILITY", and the channel falls back to WhatsApp when parsing fails.
    /// </summary>
    public UpsertDesktopTemplateRequest ToRequest() => new()
    {
        Id = ExistingId,
        Code = codeTextBox.Text.Trim(),
        Name = nameTextBox.Text.Trim(),
        Language = languageTextBox.Text.Trim(),
        MetaCategory = categoryComboBox.SelectedItem?.ToString() ?? "UTILITY",
        Channel = Enum.TryParse<CommunicationProvider>(channelComboBox.SelectedItem?.ToString(), out var channel)
            ? channel
            : CommunicationProvider.WhatsApp,
        Content = contentTextBox.Text,
    };
}

public class TemplatesView : UserControl, INavigationAware, IDefaultActionView
{
    private readonly TemplatesViewModel _viewModel;
    /// <summary>
    /// Set while BindGridAndSelection resets the grid, so transient SelectionChanged events do not
    /// overwrite the view model's selection.
    /// </summary>
    private bool _suppressSelectionChanged;

    private IContainer components = null!;
    private Label titleLabel = null!;
    private TextBox searchTextBox = null!;
    private ComboBox approvalFilterComboBox = null!;
    private ComboBox channelFilterComboBox = null!;
    private Button searchButton = null!;
    private DataGridView templatesGrid = null!;
    private Button refreshButton = null!;
    private Button newButton = null!;
    private Button editButton = null!;
    private Button deleteButton = null!;
    private Button submitButton = null!;
    private Button refreshStatusButton = null!;
    private Label errorLabel = null!;
    private Label statusLabel = null!;
    private ProgressBar busyProgressBar = null!;

    public TemplatesView(TemplatesViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        WireViewModel();
    }

    /// <summary>
    /// Lets the host treat the Search button as this screen's default action.
    /// </summary>
    public IButtonControl? DefaultAction => searchButton;

    /// <summary>
    /// Fire-and-forget; LoadAsync itself checks IsDisposed before touching controls after the
    /// await.
    /// </summary>
    public void OnNavigatedTo(object? parameter) => _ = LoadAsync();

    /// <summary>
    /// The view can be disposed while the view model loads, for example after navigating away, so
    /// the grid is only rebound if the view still exists.
    /// </summary>
    private async Task LoadAsync()
    {
        await _viewModel.LoadAsync();
        if (!IsDisposed)
        {
            BindGridAndSelection();
        }
    }

    private void WireViewModel()
    {
        // OnPropertyChanged pushes every keystroke into SearchText, so a search run from Enter or
        // the button sees the current text.
        searchTextBox.DataBindings.Add("Text", _viewModel, nameof(TemplatesViewModel.SearchText), false, DataSourceUpdateMode.OnPropertyChanged);
        // The combo binds to the raw filter strings; the Format handler only changes the displayed
        // text, so ApprovalFilter still receives the raw value.
        approvalFilterComboBox.DataSource = _viewModel.ApprovalFilters.ToList();
        approvalFilterComboBox.FormattingEnabled = true;
        approvalFilterComboBox.Format += (_, e) =>
        {
            if (e.ListItem is string value)
            {
                e.Value = UiDisplayNames.ApprovalStatus(value);
            }
        };
        approvalFilterComboBox.DataBindings.Add("SelectedItem", _viewModel, nameof(TemplatesViewModel.ApprovalFilter), false, DataSourceUpdateMode.OnPropertyChanged);

        channelFilterComboBox.DataSource = _viewModel.ChannelFilters.ToList();
        channelFilterComboBox.FormattingEnabled = true;
        channelFilterComboBox.Format += (_, e) =>
        {
            if (e.ListItem is string value)
            {
                e.Value = UiDisplayNames.Channel(value);
            }
        };
        channelFilterComboBox.DataBindings.Add("SelectedItem", _viewModel, nameof(TemplatesViewModel.ChannelFilter), false, DataSourceUpdateMode.OnPropertyChanged);

        searchButton.Click += async (_, _) => await _viewModel.SearchCommand.ExecuteAsync(null);
        // Handled and SuppressKeyPress stop the Enter key from reaching the text box, so it only
        // triggers the search.
        searchTextBox.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
            {
                return;
            }

            e.Handled = true;
            e.SuppressKeyPress = true;
            await _viewModel.SearchCommand.ExecuteAsync(null);
        };

        // With auto-generation off, only the columns added below appear. FillWeight sets each
        // column's share of the width: the weights total 108, so Name gets 22/108, about 20%.
        templatesGrid.AutoGenerateColumns = false;
        WinFormsViewBinding.ConfigureDataGrid(templatesGrid);
        templatesGrid.DataSource = _viewModel.Templates;
        templatesGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(TemplateListItem.Code), HeaderText = "Code", FillWeight = 16 });
        templatesGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(TemplateListItem.Name), HeaderText = "Name", FillWeight = 22 });
        templatesGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(TemplateListItem.ChannelDisplay), HeaderText = "Channel", FillWeight = 14 });
        templatesGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(TemplateListItem.Category), HeaderText = "Category", FillWeight = 12 });
        templatesGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(TemplateListItem.ApprovalStatusDisplay), HeaderText = "Approval", FillWeight = 16 });
        templatesGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(TemplateListItem.MetaTemplateName), HeaderText = "WhatsApp name", FillWeight = 14 });
        templatesGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(TemplateListItem.RejectionReason), HeaderText = "Rejection", FillWeight = 14 });

        templatesGrid.SelectionChanged += (_, _) =>
        {
            if (!_suppressSelectionChanged)
            {
                SyncSelectionFromGrid();
            }
        };

        // A negative RowIndex means the header row was double-clicked, which does not open the
        // editor.
        templatesGrid.CellDoubleClick += async (_, e) =>
        {
            if (e.RowIndex < 0)
            {
                return;
            }

            SyncSelectionFromGrid();
            await EditAsync(createNew: false);
        };

        // Enter on the grid opens the editor only when a template is selected.
        templatesGrid.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter || _viewModel.SelectedTemplate is null)
            {
                return;
            }

            e.Handled = true;
            e.SuppressKeyPress = true;
            await EditAsync(createNew: false);
        };

        refreshButton.Click += async (_, _) => await _viewModel.SearchCommand.ExecuteAsync(null);
        newButton.Click += async (_, _) => await EditAsync(createNew: true);
        // Syncing first makes the confirmation and the soft delete apply to the highlighted row;
        // the grid is rebound only when the view model reports a deletion.
        deleteButton.Click += async (_, _) =>
        {
            SyncSelectionFromGrid();
            if (MessageBox.Show(this, "Remove this template?", "Templates", MessageBoxButtons.YesNo) != DialogResult.Yes)
            {
                return;
            }

            var deleted = await _viewModel.SoftDeleteSelectedAsync();
            if (deleted && !IsDisposed)
            {
                BindGridAndSelection();
            }
        };

        // When the view model asks for the code to be focused after a submit, the editor opens
        // with the code selected and the normal rebind is skipped, because EditAsync reloads on
        // save.
        submitButton.Click += async (_, _) =>
        {
            SyncSelectionFromGrid();
            var switchToEdit = await _viewModel.SubmitSelectedAsync();
            if (_viewModel.ShouldFocusCode)
            {
                await EditAsync(createNew: false, focusCode: true);
                return;
            }

            if (switchToEdit && !IsDisposed)
            {
                BindGridAndSelection();
            }
        };

        // Re-queries the selected template's approval status and rebinds only when the view model
        // reports a change.
        refreshStatusButton.Click += async (_, _) =>
        {
            SyncSelectionFromGrid();
            var refreshed = await _viewModel.RefreshSelectedAsync();
            if (refreshed && !IsDisposed)
            {
                BindGridAndSelection();
            }
        };

        // Each visibility is re-evaluated when one of the listed property names changes;
        // SelectedTemplate is included so that changing the row updates the buttons.
        WinFormsViewBinding.BindVisible(deleteButton, _viewModel, () => _viewModel.CanDelete, nameof(TemplatesViewModel.CanDelete), nameof(TemplatesViewModel.SelectedTemplate));
        WinFormsViewBinding.BindVisible(submitButton, _viewModel, () => _viewModel.CanSubmit, nameof(TemplatesViewModel.CanSubmit), nameof(TemplatesViewModel.SelectedTemplate));
        WinFormsViewBinding.BindVisible(refreshStatusButton, _viewModel, () => _viewModel.CanRefreshStatus, nameof(TemplatesViewModel.CanRefreshStatus), nameof(TemplatesViewModel.SelectedTemplate));
        WinFormsViewBinding.BindMessageLabel(errorLabel, _viewModel, () => _viewModel.ErrorMessage, () => _viewModel.HasErrorMessage, nameof(TemplatesViewModel.ErrorMessage), nameof(TemplatesViewModel.HasErrorMessage));
        WinFormsViewBinding.BindMessageLabel(statusLabel, _viewModel, () => _viewModel.StatusMessage, () => _viewModel.HasStatusMessage, nameof(TemplatesViewModel.StatusMessage), nameof(TemplatesViewModel.HasStatusMessage));
        WinFormsViewBinding.BindVisible(busyProgressBar, _viewModel, () => _viewModel.IsBusy, nameof(TemplatesViewModel.IsBusy));
    }

    /// <summary>
    /// Remembers the selected Id, or the first template's Id when nothing is selected. It then
    /// resets the data source with selection events suppressed and reselects the row by Id rather
    /// than by position. The try/finally clears the flag even if binding throws. The final sync
    /// publishes the restored row once.
    /// </summary>
    private void BindGridAndSelection()
    {
        var selectedId = _viewModel.SelectedTemplate?.Id ?? _viewModel.Templates.FirstOrDefault()?.Id;
        _suppressSelectionChanged = true;
        try
        {
            WinFormsViewBinding.ResetGridDataSource(templatesGrid, _viewModel.Templates);
            if (selectedId.HasValue)
            {
                WinFormsViewBinding.TrySelectBoundRow(templatesGrid, item => item is TemplateListItem t && t.Id == selectedId.Value);
            }
        }
        finally
        {
            _suppressSelectionChanged = false;
        }

        SyncSelectionFromGrid();
    }

    private void SyncSelectionFromGrid()
    {
        _viewModel.SelectedTemplate = ReadSelectedListItem();
    }

    /// <summary>
    /// Tries the sources in order: the current row, the first selected row, a scan for any selected
    /// bound row, then an index into Templates, and finally the first template. It returns null
    /// only when Templates is empty.
    /// </summary>
    private TemplateListItem? ReadSelectedListItem()
    {
        if (templatesGrid.CurrentRow?.DataBoundItem is TemplateListItem current)
        {
            return current;
        }

        if (templatesGrid.SelectedRows.Count > 0 &&
            templatesGrid.SelectedRows[0].DataBoundItem is TemplateListItem selected)
        {
            return selected;
        }

        foreach (DataGridViewRow row in templatesGrid.Rows)
        {
            if (!row.IsNewRow && row.Selected && row.DataBoundItem is TemplateListItem bound)
            {
                return bound;
            }
        }

        // With no current row and no selected rows the index is -1 and is skipped; for example, an
        // index of 3 with only 2 templates also falls through to the first template.
        var index = templatesGrid.CurrentRow?.Index
            ?? (templatesGrid.SelectedRows.Count > 0 ? templatesGrid.SelectedRows[0].Index : -1);
        if (index >= 0 && index < _viewModel.Templates.Count)
        {
            return _viewModel.Templates[index];
        }

        return _viewModel.Templates.Count > 0 ? _viewModel.Templates[0] : null;
    }

    /// <summary>
    /// For edits, the full entity is fetched from the view model, because the dialog needs fields
    /// such as Content; a null entity shows a prompt and aborts.
    /// </summary>
    private async Task EditAsync(bool createNew, bool focusCode = false)
    {
        SyncSelectionFromGrid();

        UpsertDesktopTemplateRequest? existing = null;
        if (!createNew)
        {
            var entity = await _viewModel.GetSelectedEntityAsync();
            if (entity is null)
            {
                MessageBox.Show(this, "Select a template first.", "Templates", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            existing = new UpsertDesktopTemplateRequest
            {
                Id = entity.Id,
                Code = entity.Code,
                Name = entity.Name,
                Language = entity.Language,
                Content = entity.Content,
                MetaCategory = entity.MetaCategory,
                Channel = entity.Channel,
            };
        }

        // The using statement disposes the dialog when EditAsync returns; ToRequest is read before
        // that, while its controls still exist.
        using var dialog = new TemplateEditDialog(existing, focusCode);
        if (WinFormsUiThread.ShowDialog(dialog, this) != DialogResult.OK)
        {
            return;
        }

        // The save is followed by LoadAsync, which reloads the data and rebinds the grid with the
        // edited row reselected by Id.
        await _viewModel.SaveAsync(dialog.ToRequest());
        await LoadAsync();
    }

    /// <summary>
    /// Disposes the designer component container before the base control disposes its child
    /// controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds a fixed-position layout in which only the grid is anchored to resize with the view.
    /// The grid is read-only with single full-row selection, so at most one row is selected.
    /// Delete, Submit and Refresh status start hidden until their visibility bindings show them.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        titleLabel = new Label();
        searchTextBox = new TextBox();
        approvalFilterComboBox = new ComboBox();
        channelFilterComboBox = new ComboBox();
        searchButton = new Button();
        templatesGrid = new DataGridView();
        refreshButton = new Button();
        newButton = new Button();
        editButton = new Button();
        deleteButton = new Button();
        submitButton = new Button();
        refreshStatusButton = new Button();
        errorLabel = new Label();
        statusLabel = new Label();
        busyProgressBar = new ProgressBar();
        SuspendLayout();

        titleLabel.Text = "Templates";
        titleLabel.Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold);
        titleLabel.AutoSize = true;
        titleLabel.Location = new Point(24, 20);

        searchTextBox.PlaceholderText = "Search name, code, Meta name";
        searchTextBox.Location = new Point(24, 60);
        searchTextBox.Size = new Size(220, 23);

        approvalFilterComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        approvalFilterComboBox.Location = new Point(252, 60);
        approvalFilterComboBox.Size = new Size(120, 23);

        channelFilterComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        channelFilterComboBox.Location = new Point(380, 60);
        channelFilterComboBox.Size = new Size(140, 23);

        searchButton.Text = "Search";
        searchButton.Location = new Point(528, 58);
        searchButton.Size = new Size(80, 30);

        refreshButton.Text = "Refresh";
        refreshButton.Location = new Point(616, 58);
        refreshButton.Size = new Size(90, 30);

        newButton.Text = "New";
        newButton.Location = new Point(714, 58);
        newButton.Size = new Size(90, 30);

        editButton.Text = "Edit";
        editButton.Location = new Point(812, 58);
        editButton.Size = new Size(90, 30);
        editButton.Visible = false;

        deleteButton.Text = "Delete";
        deleteButton.Location = new Point(24, 96);
        deleteButton.Size = new Size(90, 30);
        deleteButton.Visible = false;

        submitButton.Text = "Submit to WhatsApp";
        submitButton.Location = new Point(124, 96);
        submitButton.Size = new Size(150, 30);
        submitButton.Visible = false;

        refreshStatusButton.Text = "Refresh status";
        refreshStatusButton.Location = new Point(284, 96);
        refreshStatusButton.Size = new Size(120, 30);
        refreshStatusButton.Visible = false;

        templatesGrid.Location = new Point(24, 140);
        templatesGrid.Size = new Size(860, 384);
        templatesGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        templatesGrid.AllowUserToAddRows = false;
        templatesGrid.AllowUserToDeleteRows = false;
        templatesGrid.ReadOnly = true;
        templatesGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        templatesGrid.MultiSelect = false;
        templatesGrid.RowHeadersVisible = false;
        templatesGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

        errorLabel.Location = new Point(24, 536);
        errorLabel.Size = new Size(600, 24);
        errorLabel.ForeColor = Color.Firebrick;

        statusLabel.Location = new Point(24, 560);
        statusLabel.Size = new Size(600, 24);
        statusLabel.ForeColor = Color.FromArgb(0, 100, 0);

        busyProgressBar.Location = new Point(640, 540);
        busyProgressBar.Size = new Size(240, 18);
        busyProgressBar.Style = ProgressBarStyle.Marquee;
        busyProgressBar.Visible = false;

        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.AddRange(new Control[]
        {
            titleLabel, searchTextBox, approvalFilterComboBox, channelFilterComboBox,
            searchButton, refreshButton, newButton, editButton,
            deleteButton, submitButton, refreshStatusButton,
            templatesGrid, errorLabel, statusLabel, busyProgressBar,
        });
        Name = "TemplatesView";
        Size = new Size(920, 600);
        ResumeLayout(false);
        PerformLayout();
    }
}
