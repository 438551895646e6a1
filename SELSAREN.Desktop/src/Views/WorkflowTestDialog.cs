/*
 * Lets the user edit sample placeholder values, preview a workflow step rendered with them, and
 * send one step live through IWorkflowTestService. The constructor builds the controls, and each
 * sample text box mirrors one property of a single WorkflowTestSampleData instance. Every preview
 * first copies the box texts into that instance and then renders the selected grid row. The Shown
 * handler loads module vocabulary labels and then produces the first preview. Loading from a work
 * item overwrites the sample and pushes it back into the boxes. The _busy flag keeps a load and a
 * live send from overlapping.
 */
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Services.WorkItems;
using SELSAREN.Desktop.Services.Workflows;
using WinFormsPoint = System.Drawing.Point;

namespace SELSAREN.Desktop.Views;

/// <summary>
/// Sandbox for testing a workflow's steps: edit sample placeholder data,
/// preview a step, or send it live to the sample mobile (messages are NOT
/// recorded in History).
/// </summary>
public sealed class WorkflowTestDialog : Form
{
    private readonly IWorkflowTestService _testService;
    private readonly IWorkItemService _workItemService;
    private readonly IModuleUiVocabulary _vocabulary;
    private readonly string _moduleType;
    private readonly WorkflowTestSampleData _sample;
    private readonly List<StepRow> _steps;
    /// <summary>
    /// Keyed by sample property name, case-insensitive, and filled by BuildSampleFields. A field
    /// skipped for the module gets no entry here, so its sample value is never synced from or shown
    /// in a box.
    /// </summary>
    private readonly Dictionary<string, TextBox> _fieldBoxes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each label's Tag holds the vocabulary key used by ApplyVocabularyAsync to relabel it.
    /// </summary>
    private readonly Dictionary<string, Label> _fieldLabels = new(StringComparer.OrdinalIgnoreCase);
    private readonly DataGridView _stepsGrid;
    private readonly TextBox _previewTextBox;
    private readonly Label _statusLabel;
    private readonly Label _hintLabel;
    private readonly Button _loadButton;
    /// <summary>
    /// Set while a work-item load or a live send is in progress. LoadFromWorkItemAsync,
    /// OnStepGridClickAsync and RunStepAsync return early while it is true.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Starts empty, so ResolveLabel returns its fallbacks until ApplyVocabularyAsync replaces it.
    /// The picker dialog also receives it.
    /// </summary>
    private IReadOnlyDictionary<string, ModuleUiFieldVocabulary> _labels =
        new Dictionary<string, ModuleUiFieldVocabulary>(StringComparer.OrdinalIgnoreCase);

    public WorkflowTestDialog(
        string workflowName,
        string moduleType,
        IReadOnlyList<WorkflowStepOverrideItem> steps,
        IWorkflowTestService testService,
        IWorkItemService workItemService,
        IModuleUiVocabulary vocabulary)
    {
        ArgumentNullException.ThrowIfNull(steps);
        _testService = testService;
        _workItemService = workItemService;
        _vocabulary = vocabulary;
        // A blank or whitespace module type becomes "LIC". Every later use sees the trimmed value.
        _moduleType = string.IsNullOrWhiteSpace(moduleType) ? "LIC" : moduleType.Trim();
        // This one instance is mutated in place for the dialog's lifetime; edits and loads write
        // into it rather than replacing it.
        _sample = WorkflowTestSampleData.CreateDefaults(_moduleType);
        // The grid is bound to this list, so a grid row index is used directly as an index into it
        // by GetSelectedStep and OnStepGridClickAsync.
        _steps = steps
            .OrderBy(step => step.Sequence)
            .Select(step => new StepRow(step))
            .ToList();

        Text = "Test workflow — " + workflowName;
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = true;
        ShowInTaskbar = false;
        MinimumSize = new System.Drawing.Size(860, 620);
        ClientSize = new System.Drawing.Size(920, 640);
        AutoScaleMode = AutoScaleMode.Font;

        Label headerLabel = new()
        {
            Text = workflowName,
            Font = new System.Drawing.Font("Segoe UI Semibold", 12F, System.Drawing.FontStyle.Bold),
            AutoSize = true,
            Location = new WinFormsPoint(16, 12),
        };
        _hintLabel = new Label
        {
            Text = "Fill sample data (or load a work item), preview a step, then Run to send a real message.",
            ForeColor = SystemColors.GrayText,
            AutoSize = true,
            Location = new WinFormsPoint(16, 40),
        };

        GroupBox sampleGroup = new()
        {
            Text = "Sample data",
            Location = new WinFormsPoint(16, 68),
            Size = new System.Drawing.Size(430, 360),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Bottom,
        };
        Panel fieldHost = new()
        {
            Location = new WinFormsPoint(10, 24),
            Size = new System.Drawing.Size(410, 292),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
            AutoScroll = true,
        };
        // Reads _sample and _moduleType, so it must stay after both are assigned above.
        BuildSampleFields(fieldHost);

        _loadButton = new Button
        {
            Text = "Load from work item…",
            Location = new WinFormsPoint(10, 324),
            Size = new System.Drawing.Size(180, 28),
            Anchor = AnchorStyles.Left | AnchorStyles.Bottom,
        };
        _loadButton.Click += async (_, _) => await LoadFromWorkItemAsync();

        sampleGroup.Controls.Add(fieldHost);
        sampleGroup.Controls.Add(_loadButton);

        GroupBox stepsGroup = new()
        {
            Text = "Steps",
            Location = new WinFormsPoint(460, 68),
            Size = new System.Drawing.Size(440, 360),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
        };

        _stepsGrid = new DataGridView
        {
            Location = new WinFormsPoint(12, 24),
            Size = new System.Drawing.Size(416, 324),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            ReadOnly = true,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            RowHeadersVisible = false,
            AutoGenerateColumns = false,
        };
        _stepsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(StepRow.Sequence),
            HeaderText = "#",
            FillWeight = 8f,
        });
        _stepsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(StepRow.Name),
            HeaderText = "Name",
            FillWeight = 28f,
        });
        _stepsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(StepRow.ActionType),
            HeaderText = "Action",
            FillWeight = 22f,
        });
        _stepsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(StepRow.Status),
            HeaderText = "Status",
            FillWeight = 24f,
        });
        // The Run button column is recognised by this Name in OnStepGridClickAsync, so the two
        // strings must match.
        _stepsGrid.Columns.Add(new DataGridViewButtonColumn
        {
            Name = "RunColumn",
            HeaderText = "",
            Text = "Run",
            UseColumnTextForButtonValue = true,
            FillWeight = 12f,
        });
        // AutoGenerateColumns is false, so only the five declared columns appear, each bound to a
        // StepRow property through DataPropertyName.
        _stepsGrid.DataSource = _steps;
        WinFormsViewBinding.ConfigureDataGrid(_stepsGrid);
        _stepsGrid.CellContentClick += async (_, e) => await OnStepGridClickAsync(e);
        // Changing the selected row re-renders the preview for the newly selected step.
        _stepsGrid.SelectionChanged += async (_, _) => await RefreshPreviewAsync();
        stepsGroup.Controls.Add(_stepsGrid);

        GroupBox previewGroup = new()
        {
            Text = "Message preview",
            Location = new WinFormsPoint(16, 440),
            Size = new System.Drawing.Size(884, 140),
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
        };
        _previewTextBox = new TextBox
        {
            Location = new WinFormsPoint(12, 24),
            Size = new System.Drawing.Size(860, 100),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
        };
        previewGroup.Controls.Add(_previewTextBox);

        _statusLabel = new Label
        {
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Location = new WinFormsPoint(16, 590),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
            MaximumSize = new System.Drawing.Size(760, 0),
        };

        Button closeButton = new()
        {
            Text = "Close",
            DialogResult = DialogResult.Cancel,
            Location = new WinFormsPoint(820, 586),
            Size = new System.Drawing.Size(90, 28),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
        };

        // Escape triggers the Close button, which closes the dialog with DialogResult.Cancel.
        CancelButton = closeButton;
        Controls.AddRange(
        [
            headerLabel,
            _hintLabel,
            sampleGroup,
            stepsGroup,
            previewGroup,
            _statusLabel,
            closeButton,
        ]);

        // Both steps are awaited in order, so vocabulary labels are resolved before the first
        // preview is rendered.
        Shown += async (_, _) =>
        {
            await ApplyVocabularyAsync();
            await RefreshPreviewAsync();
        };
    }

    /// <summary>
    /// Builds one label and text box per sample field. Each tuple holds the sample key, a fallback
    /// label and a vocabulary key; DueDate is labelled through the "StartDate" vocabulary key. Rows
    /// are 30 pixels apart, so the fifth row sits at y = 120, and its label is 3 pixels lower to
    /// line up with the box.
    /// </summary>
    private void BuildSampleFields(Panel host)
    {
        (string Key, string Label, string VocabKey)[] fields =
        [
            ("CustomerName", "Customer name", "CustomerName"),
            ("MobileNumber", "Mobile", "MobileNumber"),
            ("Email", "Email", "Email"),
            ("ReferenceNumber", "Reference", "ReferenceNumber"),
            ("Title", "Title", "Title"),
            ("Amount", "Amount", "Amount"),
            ("DueDate", "Due", "StartDate"),
            ("PaymentFrequency", "Frequency", "PaymentFrequency"),
            ("PolicyStatus", "Status", "PolicyStatus"),
            ("PolicyStartDate", "Start date", "PolicyStartDate"),
            ("EndDate", "End date", "EndDate"),
            ("AgentReference", "Agent reference", "AgentReference"),
        ];

        int y = 0;
        // For module "CA" the Amount row is skipped, leaving eleven rows.
        bool isCrop = string.Equals(_moduleType, "CA", StringComparison.OrdinalIgnoreCase);
        foreach ((string key, string labelText, string vocabKey) in fields)
        {
            if (isCrop && key == "Amount")
            {
                continue;
            }

            Label label = new()
            {
                Text = labelText,
                AutoSize = false,
                Location = new WinFormsPoint(0, y + 3),
                Size = new System.Drawing.Size(140, 23),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Tag = vocabKey,
            };
            host.Controls.Add(label);

            TextBox box = new()
            {
                Location = new WinFormsPoint(150, y),
                Size = new System.Drawing.Size(230, 23),
                Text = GetSampleValue(key),
            };
            // When focus leaves a box, its text is stored in the sample and the preview is
            // re-rendered without being awaited.
            box.Leave += (_, _) =>
            {
                SetSampleValue(key, box.Text);
                _ = RefreshPreviewAsync();
            };
            _fieldBoxes[key] = box;
            _fieldLabels[key] = label;
            host.Controls.Add(box);
            y += 30;
        }
    }

    /// <summary>
    /// Fetches the module vocabulary and keeps it in _labels. It then rewrites the hint and the
    /// load button with the module's singular work-item noun, and relabels every field through its
    /// Tag key. A key missing from the vocabulary leaves the current label text in place.
    /// </summary>
    private async System.Threading.Tasks.Task ApplyVocabularyAsync()
    {
        IReadOnlyDictionary<string, ModuleUiFieldVocabulary> vocabulary =
            await _vocabulary.GetVocabularyAsync(_moduleType);
        _labels = vocabulary;

        // If the vocabulary has no "WorkItemSingular" entry, the fallback is the module's singular
        // noun with its first letter uppercased. The sentences below use it in lower case.
        string singular = ResolveLabel("WorkItemSingular", TitleCase(ModuleWorkItemCopy.Singular(_moduleType)));
        _hintLabel.Text = $"Fill sample data (or load a {singular.ToLowerInvariant()}), preview a step, then Run to send a real message.";
        _loadButton.Text = $"Load from {singular.ToLowerInvariant()}…";

        foreach ((string _, Label fieldLabel) in _fieldLabels)
        {
            if (fieldLabel.Tag is string fieldKey)
            {
                fieldLabel.Text = ResolveLabel(fieldKey, fieldLabel.Text);
            }
        }
    }

    private string ResolveLabel(string key, string fallback)
        => _labels.TryGetValue(key, out ModuleUiFieldVocabulary? descriptor) ? descriptor.DisplayLabel : fallback;

    /// <summary>
    /// Uppercases only the first character, so "policy" becomes "Policy". A null or empty value is
    /// returned unchanged.
    /// </summary>
    private static string TitleCase(string value) =>
        string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value[1..];

    /// <summary>
    /// Maps a field key to the matching sample property. An unknown key yields an empty string.
    /// </summary>
    private string GetSampleValue(string key) => key switch
    {
        "CustomerName" => _sample.CustomerName,
        "MobileNumber" => _sample.MobileNumber,
        "Email" => _sample.Email,
        "ReferenceNumber" => _sample.ReferenceNumber,
        "Title" => _sample.Title,
        "Amount" => _sample.Amount,
        "DueDate" => _sample.DueDate,
        "PaymentFrequency" => _sample.PaymentFrequency,
        "PolicyStatus" => _sample.PolicyStatus,
        "PolicyStartDate" => _sample.PolicyStartDate,
        "EndDate" => _sample.EndDate,
        "AgentReference" => _sample.AgentReference,
        _ => string.Empty,
    };

    /// <summary>
    /// Writes a value to the sample property named by the key. An unknown key is ignored.
    /// </summary>
    private void SetSampleValue(string key, string value)
    {
        switch (key)
        {
            case "CustomerName": _sample.CustomerName = value; break;
            case "MobileNumber": _sample.MobileNumber = value; break;
            case "Email": _sample.Email = value; break;
            case "ReferenceNumber": _sample.ReferenceNumber = value; break;
            case "Title": _sample.Title = value; break;
            case "Amount": _sample.Amount = value; break;
            case "DueDate": _sample.DueDate = value; break;
            case "PaymentFrequency": _sample.PaymentFrequency = value; break;
            case "PolicyStatus": _sample.PolicyStatus = value; break;
            case "PolicyStartDate": _sample.PolicyStartDate = value; break;
            case "EndDate": _sample.EndDate = value; break;
            case "AgentReference": _sample.AgentReference = value; break;
        }
    }

    /// <summary>
    /// Copies the current text of every field box into the sample.
    /// </summary>
    private void SyncSampleFromFields()
    {
        foreach ((string key, TextBox box) in _fieldBoxes)
        {
            SetSampleValue(key, box.Text);
        }
    }

    /// <summary>
    /// Pushes every sample value back into its field box, the reverse of SyncSampleFromFields.
    /// </summary>
    private void ApplySampleToFields()
    {
        foreach ((string key, TextBox box) in _fieldBoxes)
        {
            box.Text = GetSampleValue(key);
        }
    }

    /// <summary>
    /// Shows the work-item picker modally and loads sample data from the chosen item. Cancelling,
    /// or closing without a selected id, returns before _busy is set. On failure a warning box is
    /// shown and the sample stays unchanged.
    /// </summary>
    private async System.Threading.Tasks.Task LoadFromWorkItemAsync()
    {
        if (_busy)
        {
            return;
        }

        using LoadFromWorkItemDialog picker = new(_workItemService, _moduleType, _labels);
        if (picker.ShowDialog(this) != DialogResult.OK || picker.SelectedWorkItemId is not Guid workItemId)
        {
            return;
        }

        _busy = true;
        string singular = ResolveLabel("WorkItemSingular", TitleCase(ModuleWorkItemCopy.Singular(_moduleType)));
        try
        {
            var result = await _testService.LoadSampleFromWorkItemAsync(workItemId, _moduleType);
            if (result.IsFailure)
            {
                _ = MessageBox.Show(
                    this,
                    result.Error.Message,
                    "Load from " + singular.ToLowerInvariant(),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Values are copied property by property into the existing _sample, because that field
            // is readonly and other code holds it.
            WorkflowTestSampleData loaded = result.Value;
            _sample.CustomerName = loaded.CustomerName;
            _sample.MobileNumber = loaded.MobileNumber;
            _sample.Email = loaded.Email;
            _sample.ReferenceNumber = loaded.ReferenceNumber;
            _sample.Title = loaded.Title;
            _sample.Amount = loaded.Amount;
            _sample.DueDate = loaded.DueDate;
            _sample.PaymentFrequency = loaded.PaymentFrequency;
            _sample.PolicyStatus = loaded.PolicyStatus;
            _sample.PolicyStartDate = loaded.PolicyStartDate;
            _sample.EndDate = loaded.EndDate;
            _sample.AgentReference = loaded.AgentReference;
            // The boxes must be updated before the refresh, because RefreshPreviewAsync first
            // syncs from the boxes and would otherwise overwrite the loaded values with the old
            // text.
            ApplySampleToFields();
            await RefreshPreviewAsync();
            _statusLabel.Text = $"Loaded sample from {singular.ToLowerInvariant()} {_sample.ReferenceNumber}.";
            _statusLabel.ForeColor = SystemColors.GrayText;
        }
        finally
        {
            // Runs even if the service call throws, so the dialog cannot stay locked as busy.
            _busy = false;
        }
    }

    /// <summary>
    /// Returns the grid's current row when its index is within the list, otherwise the first step,
    /// or null when there are no steps.
    /// </summary>
    private StepRow? GetSelectedStep()
    {
        if (_stepsGrid.CurrentRow?.Index is int index && index >= 0 && index < _steps.Count)
        {
            return _steps[index];
        }

        return _steps.Count > 0 ? _steps[0] : null;
    }

    /// <summary>
    /// Syncs the boxes into the sample, renders the selected step with it and shows the text. A
    /// failed render is shown inline with a "(Preview unavailable)" prefix instead of raising an
    /// error.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshPreviewAsync()
    {
        SyncSampleFromFields();
        StepRow? step = GetSelectedStep();
        if (step is null)
        {
            _previewTextBox.Text = string.Empty;
            return;
        }

        var result = await _testService.RenderStepAsync(step.ToInput(), _sample);
        _previewTextBox.Text = result.IsSuccess
            ? result.Value
            : "(Preview unavailable) " + result.Error.Message;
    }

    private async System.Threading.Tasks.Task OnStepGridClickAsync(DataGridViewCellEventArgs e)
    {
        // Ignores clicks while busy and clicks on header cells, whose row or column index is -1.
        if (_busy || e.RowIndex < 0 || e.ColumnIndex < 0)
        {
            return;
        }

        string columnName = _stepsGrid.Columns[e.ColumnIndex].Name;
        if (columnName != "RunColumn")
        {
            return;
        }

        StepRow step = _steps[e.RowIndex];
        await RunStepAsync(step);
    }

    /// <summary>
    /// Syncs and previews the step so the user can see the text before confirming, then asks for
    /// confirmation with No as the default button. It marks the step as sending, sends it through
    /// the service and records Sent or Failed. The result text or error goes to the preview box and
    /// the status label.
    /// </summary>
    private async System.Threading.Tasks.Task RunStepAsync(StepRow step)
    {
        if (_busy)
        {
            return;
        }

        SyncSampleFromFields();
        await RefreshPreviewAsync();

        DialogResult confirm = MessageBox.Show(
            this,
            $"Send a real {step.ActionType} message for step \"{step.Name}\" to {_sample.MobileNumber}?\n\nThis will not appear in History.",
            "Confirm live send",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        _busy = true;
        // StepRow raises no change events, so the new status only appears after RefreshStepsGrid
        // rebinds the grid.
        step.Status = "Sending…";
        RefreshStepsGrid();
        _statusLabel.Text = $"Sending step {step.Sequence}…";
        _statusLabel.ForeColor = SystemColors.GrayText;

        try
        {
            var result = await _testService.SendStepAsync(step.ToInput(), _sample);
            if (result.IsFailure)
            {
                step.Status = "Failed";
                _previewTextBox.Text = result.Error.Message;
                _statusLabel.Text = result.Error.Message;
                _statusLabel.ForeColor = Color.Firebrick;
                // Returning here still runs the finally block, which clears _busy and rebinds the
                // grid so "Failed" is displayed.
                return;
            }

            step.Status = "Sent";
            _previewTextBox.Text = result.Value;
            _statusLabel.Text = $"Step {step.Sequence} sent to {_sample.MobileNumber}.";
            _statusLabel.ForeColor = Color.DarkGreen;
        }
        finally
        {
            _busy = false;
            RefreshStepsGrid();
        }
    }

    /// <summary>
    /// Rebinds the grid to _steps and restores the previous selection, defaulting to row 0. The
    /// remembered index is clamped into range: with 3 steps and a remembered index of 5, row 2 is
    /// selected.
    /// </summary>
    private void RefreshStepsGrid()
    {
        int selected = _stepsGrid.CurrentRow?.Index ?? 0;
        WinFormsViewBinding.ResetGridDataSource(_stepsGrid, _steps);
        if (_steps.Count > 0)
        {
            int clamped = Math.Clamp(selected, 0, _steps.Count - 1);
            if (clamped < _stepsGrid.Rows.Count && !_stepsGrid.Rows[clamped].IsNewRow)
            {
                try
                {
                    // Errors from the grid while the selection is restored are caught and ignored,
                    // leaving the rebound grid as it is.
                    _stepsGrid.ClearSelection();
                    _stepsGrid.Rows[clamped].Selected = true;
                    _stepsGrid.CurrentCell = _stepsGrid.Rows[clamped].Cells[0];
                }
                catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException or InvalidOperationException)
                {
                    // tolerate grid state drift.
                }
            }
        }
    }

    /// <summary>
    /// Grid row view of one workflow step. A blank name becomes "Step " plus the sequence, so
    /// sequence 3 shows "Step 3". Status starts as "Idle" or "Inactive" and is the only property
    /// that can change.
    /// </summary>
    private sealed class StepRow
    {
        public StepRow(WorkflowStepOverrideItem source)
        {
            StepId = source.Id;
            Sequence = source.Sequence;
            Name = string.IsNullOrWhiteSpace(source.Name) ? $"Step {source.Sequence}" : source.Name;
            ActionType = source.ActionType;
            TemplateId = source.TemplateId;
            TemplateContent = source.TemplateContent;
            Status = source.IsActive ? "Idle" : "Inactive";
        }

        public Guid StepId { get; }
        public int Sequence { get; }
        public string Name { get; }
        public string ActionType { get; }
        public Guid? TemplateId { get; }
        public string TemplateContent { get; }
        public string Status { get; set; }

        /// <summary>
        /// Builds the service input from the step's fields; the display-only Status is not passed.
        /// </summary>
        public WorkflowTestStepInput ToInput() => new()
        {
            StepId = StepId,
            Sequence = Sequence,
            Name = Name,
            ActionType = ActionType,
            TemplateContent = TemplateContent,
            TemplateId = TemplateId,
        };
    }
}
