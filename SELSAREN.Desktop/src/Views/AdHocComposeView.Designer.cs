using System.Drawing;
using System.Windows.Forms;

namespace SELSAREN.Desktop.Views;

partial class AdHocComposeView
{
    private System.ComponentModel.IContainer components = null;
    private Label titleLabel = null!;
    private Label stepLabel = null!;
    private Panel filePanel = null!;
    private Panel mappingPanel = null!;
    private Panel bodyPanel = null!;
    private Panel bodyScrollPanel = null!;
    private Panel previewPanel = null!;
    private Button browseButton = null!;
    private Label filePathLabel = null!;
    private Label mobileHeaderLabel = null!;
    private ComboBox mobileHeaderComboBox = null!;
    private Label mobileHeaderHintLabel = null!;
    private Label batchNameLabel = null!;
    private TextBox batchNameTextBox = null!;
    private Panel mappingScrollPanel = null!;
    private Label channelLabel = null!;
    private ComboBox channelComboBox = null!;
    private Button autoSendToggleButton = null!;
    private CheckBox autoSendCheckBox = null!;
    private Button folderBrowseButton = null!;
    private Label folderPathLabel = null!;
    private Label autoSendStatusLabel = null!;
    private Button stopAutoSendButton = null!;
    private Button resumeAutoSendButton = null!;
    private Label templatePickerLabel = null!;
    private ComboBox templateComboBox = null!;
    private Button saveTemplateButton = null!;
    private Button createApiTemplateButton = null!;
    private Button refreshApiTemplateButton = null!;
    private Label pendingApiTemplateStatusLabel = null!;
    private Label placeholderHintLabel = null!;
    private Label introLabel = null!;
    private TextBox introTextBox = null!;
    private Label mainMessage1Label = null!;
    private TextBox mainMessage1TextBox = null!;
    private Label mainMessage2Label = null!;
    private TextBox mainMessage2TextBox = null!;
    private Label mainMessage3Label = null!;
    private TextBox mainMessage3TextBox = null!;
    private Label mainMessage4Label = null!;
    private TextBox mainMessage4TextBox = null!;
    private Label mainMessage5Label = null!;
    private TextBox mainMessage5TextBox = null!;
    private Label previewCountsLabel = null!;
    private CheckBox sendImmediatelyCheckBox = null!;
    private Label preferredSendTimeLabel = null!;
    private DateTimePicker preferredSendTimePicker = null!;
    private Label preferredSendTimeHintLabel = null!;
    private DataGridView previewGrid = null!;
    private Button backButton = null!;
    private Button nextButton = null!;
    private Button sendButton = null!;
    private Button cancelButton = null!;
    private Label errorLabel = null!;
    private Label statusLabel = null!;
    private ProgressBar busyProgressBar = null!;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        titleLabel = new Label();
        stepLabel = new Label();
        filePanel = new Panel();
        mappingPanel = new Panel();
        bodyPanel = new Panel();
        bodyScrollPanel = new Panel();
        previewPanel = new Panel();
        browseButton = new Button();
        filePathLabel = new Label();
        mobileHeaderLabel = new Label();
        mobileHeaderComboBox = new ComboBox();
        mobileHeaderHintLabel = new Label();
        batchNameLabel = new Label();
        batchNameTextBox = new TextBox();
        channelLabel = new Label();
        channelComboBox = new ComboBox();
        mappingScrollPanel = new Panel();
        autoSendToggleButton = new Button();
        autoSendCheckBox = new CheckBox();
        folderBrowseButton = new Button();
        folderPathLabel = new Label();
        autoSendStatusLabel = new Label();
        stopAutoSendButton = new Button();
        resumeAutoSendButton = new Button();
        templatePickerLabel = new Label();
        templateComboBox = new ComboBox();
        saveTemplateButton = new Button();
        createApiTemplateButton = new Button();
        refreshApiTemplateButton = new Button();
        pendingApiTemplateStatusLabel = new Label();
        placeholderHintLabel = new Label();
        introLabel = new Label();
        introTextBox = new TextBox();
        mainMessage1Label = new Label();
        mainMessage1TextBox = new TextBox();
        mainMessage2Label = new Label();
        mainMessage2TextBox = new TextBox();
        mainMessage3Label = new Label();
        mainMessage3TextBox = new TextBox();
        mainMessage4Label = new Label();
        mainMessage4TextBox = new TextBox();
        mainMessage5Label = new Label();
        mainMessage5TextBox = new TextBox();
        previewCountsLabel = new Label();
        sendImmediatelyCheckBox = new CheckBox();
        preferredSendTimeLabel = new Label();
        preferredSendTimePicker = new DateTimePicker();
        preferredSendTimeHintLabel = new Label();
        previewGrid = new DataGridView();
        backButton = new Button();
        nextButton = new Button();
        sendButton = new Button();
        cancelButton = new Button();
        errorLabel = new Label();
        statusLabel = new Label();
        busyProgressBar = new ProgressBar();
        ((System.ComponentModel.ISupportInitialize)previewGrid).BeginInit();
        filePanel.SuspendLayout();
        mappingPanel.SuspendLayout();
        bodyPanel.SuspendLayout();
        bodyScrollPanel.SuspendLayout();
        previewPanel.SuspendLayout();
        SuspendLayout();
        //
        // titleLabel
        //
        titleLabel.Text = "One-Time Send";
        titleLabel.Font = new Font("Segoe UI Semibold", 16F, FontStyle.Bold);
        titleLabel.AutoSize = true;
        titleLabel.Location = new Point(24, 16);
        //
        // stepLabel
        //
        stepLabel.Text = "Step 1 of 3 — File";
        stepLabel.AutoSize = true;
        stepLabel.Location = new Point(24, 48);
        //
        // filePanel
        //
        filePanel.Location = new Point(24, 80);
        filePanel.Size = new Size(880, 420);
        filePanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        //
        // batchNameLabel / batchNameTextBox
        //
        batchNameLabel.Text = "Batch name";
        batchNameLabel.AutoSize = true;
        batchNameLabel.Location = new Point(0, 8);
        batchNameTextBox.Location = new Point(0, 32);
        batchNameTextBox.Size = new Size(420, 23);
        batchNameTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        //
        // channelLabel / channelComboBox
        //
        channelLabel.Text = "Channel";
        channelLabel.AutoSize = true;
        channelLabel.Location = new Point(0, 64);
        channelComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        channelComboBox.Location = new Point(0, 88);
        channelComboBox.Size = new Size(280, 23);
        //
        // browseButton
        //
        browseButton.Text = "Choose file…";
        browseButton.Location = new Point(0, 128);
        browseButton.Size = new Size(120, 28);
        filePathLabel.Text = "No file selected";
        filePathLabel.AutoSize = false;
        filePathLabel.Location = new Point(130, 132);
        filePathLabel.Size = new Size(720, 24);
        filePathLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        //
        // Hide legacy column controls for zero-mapping one-time flow.
        //
        mobileHeaderLabel.Text = "Mobile number column";
        mobileHeaderLabel.AutoSize = true;
        mobileHeaderLabel.Location = new Point(0, 168);
        mobileHeaderLabel.Visible = false;
        mobileHeaderComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        mobileHeaderComboBox.Location = new Point(0, 192);
        mobileHeaderComboBox.Size = new Size(320, 23);
        mobileHeaderComboBox.Visible = false;
        mobileHeaderHintLabel.AutoSize = false;
        mobileHeaderHintLabel.Location = new Point(330, 194);
        mobileHeaderHintLabel.Size = new Size(520, 24);
        mobileHeaderHintLabel.ForeColor = System.Drawing.Color.DimGray;
        mobileHeaderHintLabel.Visible = false;
        autoSendToggleButton.Text = "Automatic sends from a folder (watch folder) ▸";
        autoSendToggleButton.FlatStyle = FlatStyle.Flat;
        autoSendToggleButton.FlatAppearance.BorderSize = 0;
        autoSendToggleButton.TextAlign = ContentAlignment.MiddleLeft;
        autoSendToggleButton.Location = new Point(0, 232);
        autoSendToggleButton.Size = new Size(360, 28);
        autoSendToggleButton.ForeColor = System.Drawing.Color.FromArgb(25, 55, 109);

        autoSendCheckBox.Text = "Enable automatic sends from this folder";
        autoSendCheckBox.AutoSize = true;
        autoSendCheckBox.Location = new Point(0, 270);
        autoSendCheckBox.Visible = false;
        folderBrowseButton.Text = "Watch folder…";
        folderBrowseButton.Location = new Point(0, 304);
        folderBrowseButton.Size = new Size(120, 28);
        folderBrowseButton.Enabled = false;
        folderBrowseButton.Visible = false;
        folderPathLabel.Text = "No watch folder selected";
        folderPathLabel.AutoSize = false;
        folderPathLabel.Location = new Point(130, 308);
        folderPathLabel.Size = new Size(720, 24);
        folderPathLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        folderPathLabel.Enabled = false;
        folderPathLabel.Visible = false;
        autoSendStatusLabel.AutoSize = true;
        autoSendStatusLabel.Location = new Point(0, 350);
        autoSendStatusLabel.ForeColor = System.Drawing.Color.DimGray;
        autoSendStatusLabel.Text = "Auto Send is OFF.";
        autoSendStatusLabel.Visible = false;
        stopAutoSendButton.Text = "Stop Auto Send";
        stopAutoSendButton.Location = new Point(0, 384);
        stopAutoSendButton.Size = new Size(140, 28);
        stopAutoSendButton.Visible = false;
        resumeAutoSendButton.Text = "Resume Auto Send";
        resumeAutoSendButton.Location = new Point(150, 384);
        resumeAutoSendButton.Size = new Size(150, 28);
        resumeAutoSendButton.Visible = false;
        filePanel.Controls.Add(batchNameLabel);
        filePanel.Controls.Add(batchNameTextBox);
        filePanel.Controls.Add(channelLabel);
        filePanel.Controls.Add(channelComboBox);
        filePanel.Controls.Add(browseButton);
        filePanel.Controls.Add(filePathLabel);
        filePanel.Controls.Add(mobileHeaderLabel);
        filePanel.Controls.Add(mobileHeaderComboBox);
        filePanel.Controls.Add(mobileHeaderHintLabel);
        filePanel.Controls.Add(autoSendToggleButton);
        filePanel.Controls.Add(autoSendCheckBox);
        filePanel.Controls.Add(folderBrowseButton);
        filePanel.Controls.Add(folderPathLabel);
        filePanel.Controls.Add(autoSendStatusLabel);
        filePanel.Controls.Add(stopAutoSendButton);
        filePanel.Controls.Add(resumeAutoSendButton);
        //
        // mappingPanel
        //
        mappingPanel.Location = new Point(24, 80);
        mappingPanel.Size = new Size(880, 420);
        mappingPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        mappingPanel.Visible = false;
        mappingScrollPanel.Dock = DockStyle.Fill;
        mappingScrollPanel.AutoScroll = true;
        mappingPanel.Controls.Add(mappingScrollPanel);
        //
        // bodyPanel
        //
        bodyPanel.Location = new Point(24, 80);
        bodyPanel.Size = new Size(880, 420);
        bodyPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        bodyPanel.Visible = false;
        bodyScrollPanel.Dock = DockStyle.Fill;
        bodyScrollPanel.AutoScroll = true;
        //
        // templatePickerLabel / templateComboBox / saveTemplateButton
        //
        templatePickerLabel.Text = "Template preset (max 5; each stores intro + mains)";
        templatePickerLabel.AutoSize = true;
        templatePickerLabel.Location = new Point(0, 8);
        templateComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        templateComboBox.Location = new Point(0, 32);
        templateComboBox.Size = new Size(420, 23);
        saveTemplateButton.Text = "Save as template";
        saveTemplateButton.Location = new Point(440, 30);
        saveTemplateButton.Size = new Size(130, 28);
        createApiTemplateButton.Text = "Create new template…";
        createApiTemplateButton.Location = new Point(440, 30);
        createApiTemplateButton.Size = new Size(160, 28);
        createApiTemplateButton.Visible = false;
        refreshApiTemplateButton.Text = "Refresh status";
        refreshApiTemplateButton.Location = new Point(610, 30);
        refreshApiTemplateButton.Size = new Size(120, 28);
        refreshApiTemplateButton.Visible = false;
        pendingApiTemplateStatusLabel.AutoSize = true;
        pendingApiTemplateStatusLabel.Location = new Point(740, 34);
        pendingApiTemplateStatusLabel.ForeColor = System.Drawing.Color.DimGray;
        pendingApiTemplateStatusLabel.Visible = false;
        placeholderHintLabel.AutoSize = false;
        placeholderHintLabel.Location = new Point(0, 68);
        placeholderHintLabel.Size = new Size(840, 36);
        placeholderHintLabel.ForeColor = System.Drawing.Color.DimGray;
        introLabel.Text = "Intro message (unsaved contacts — optional)";
        introLabel.AutoSize = true;
        introLabel.Location = new Point(0, 112);
        introTextBox.Multiline = true;
        introTextBox.ScrollBars = ScrollBars.Vertical;
        introTextBox.Location = new Point(0, 136);
        introTextBox.Size = new Size(840, 64);

        ConfigureMainMessageEditor(mainMessage1Label, mainMessage1TextBox, "Main message 1", 212);
        ConfigureMainMessageEditor(mainMessage2Label, mainMessage2TextBox, "Main message 2", 318);
        ConfigureMainMessageEditor(mainMessage3Label, mainMessage3TextBox, "Main message 3", 424);
        ConfigureMainMessageEditor(mainMessage4Label, mainMessage4TextBox, "Main message 4", 530);
        ConfigureMainMessageEditor(mainMessage5Label, mainMessage5TextBox, "Main message 5", 636);

        bodyScrollPanel.Controls.Add(templatePickerLabel);
        bodyScrollPanel.Controls.Add(templateComboBox);
        bodyScrollPanel.Controls.Add(saveTemplateButton);
        bodyScrollPanel.Controls.Add(createApiTemplateButton);
        bodyScrollPanel.Controls.Add(refreshApiTemplateButton);
        bodyScrollPanel.Controls.Add(pendingApiTemplateStatusLabel);
        bodyScrollPanel.Controls.Add(placeholderHintLabel);
        bodyScrollPanel.Controls.Add(introLabel);
        bodyScrollPanel.Controls.Add(introTextBox);
        bodyScrollPanel.Controls.Add(mainMessage1Label);
        bodyScrollPanel.Controls.Add(mainMessage1TextBox);
        bodyScrollPanel.Controls.Add(mainMessage2Label);
        bodyScrollPanel.Controls.Add(mainMessage2TextBox);
        bodyScrollPanel.Controls.Add(mainMessage3Label);
        bodyScrollPanel.Controls.Add(mainMessage3TextBox);
        bodyScrollPanel.Controls.Add(mainMessage4Label);
        bodyScrollPanel.Controls.Add(mainMessage4TextBox);
        bodyScrollPanel.Controls.Add(mainMessage5Label);
        bodyScrollPanel.Controls.Add(mainMessage5TextBox);
        bodyPanel.Controls.Add(bodyScrollPanel);
        //
        // previewPanel
        //
        previewPanel.Location = new Point(24, 80);
        previewPanel.Size = new Size(880, 420);
        previewPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        previewPanel.Visible = false;
        previewCountsLabel.AutoSize = true;
        previewCountsLabel.Location = new Point(0, 8);
        sendImmediatelyCheckBox.Text = "Send immediately";
        sendImmediatelyCheckBox.AutoSize = true;
        sendImmediatelyCheckBox.Location = new Point(0, 36);
        sendImmediatelyCheckBox.Checked = true;
        preferredSendTimeLabel.Text = "Preferred send time";
        preferredSendTimeLabel.AutoSize = true;
        preferredSendTimeLabel.Location = new Point(160, 38);
        preferredSendTimePicker.Format = DateTimePickerFormat.Time;
        preferredSendTimePicker.ShowUpDown = true;
        preferredSendTimePicker.Location = new Point(290, 34);
        preferredSendTimePicker.Size = new Size(100, 23);
        preferredSendTimePicker.Value = DateTime.Today.AddHours(10);
        preferredSendTimePicker.Enabled = false;
        preferredSendTimeHintLabel.AutoSize = true;
        preferredSendTimeHintLabel.ForeColor = System.Drawing.Color.DimGray;
        preferredSendTimeHintLabel.Location = new Point(400, 38);
        preferredSendTimeHintLabel.MaximumSize = new Size(460, 0);
        previewGrid.Location = new Point(0, 68);
        previewGrid.Size = new Size(880, 328);
        previewGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        previewGrid.AllowUserToAddRows = false;
        previewGrid.AllowUserToDeleteRows = false;
        previewGrid.ReadOnly = true;
        previewGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        previewGrid.MultiSelect = false;
        previewGrid.RowHeadersVisible = false;
        previewGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        previewPanel.Controls.Add(previewCountsLabel);
        previewPanel.Controls.Add(sendImmediatelyCheckBox);
        previewPanel.Controls.Add(preferredSendTimeLabel);
        previewPanel.Controls.Add(preferredSendTimePicker);
        previewPanel.Controls.Add(preferredSendTimeHintLabel);
        previewPanel.Controls.Add(previewGrid);
        //
        // Command row
        //
        backButton.Text = "Back";
        backButton.Location = new Point(24, 520);
        backButton.Size = new Size(80, 28);
        backButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        nextButton.Text = "Next";
        nextButton.Location = new Point(112, 520);
        nextButton.Size = new Size(80, 28);
        nextButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        sendButton.Text = "Send";
        sendButton.Location = new Point(200, 520);
        sendButton.Size = new Size(90, 28);
        sendButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        sendButton.Enabled = false;
        cancelButton.Text = "Cancel";
        cancelButton.Location = new Point(300, 520);
        cancelButton.Size = new Size(80, 28);
        cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        errorLabel.AutoSize = false;
        errorLabel.ForeColor = System.Drawing.Color.Firebrick;
        errorLabel.Location = new Point(24, 560);
        errorLabel.Size = new Size(600, 40);
        errorLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        errorLabel.Visible = false;
        statusLabel.AutoSize = false;
        statusLabel.ForeColor = System.Drawing.Color.FromArgb(0, 100, 0);
        statusLabel.Location = new Point(640, 560);
        statusLabel.Size = new Size(264, 40);
        statusLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        statusLabel.Visible = false;
        busyProgressBar.Style = ProgressBarStyle.Marquee;
        busyProgressBar.Location = new Point(24, 608);
        busyProgressBar.Size = new Size(880, 8);
        busyProgressBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        busyProgressBar.Visible = false;
        //
        // View
        //
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(busyProgressBar);
        Controls.Add(statusLabel);
        Controls.Add(errorLabel);
        Controls.Add(cancelButton);
        Controls.Add(sendButton);
        Controls.Add(nextButton);
        Controls.Add(backButton);
        Controls.Add(previewPanel);
        Controls.Add(bodyPanel);
        Controls.Add(mappingPanel);
        Controls.Add(filePanel);
        Controls.Add(stepLabel);
        Controls.Add(titleLabel);
        Name = "AdHocComposeView";
        Size = new Size(940, 640);
        ((System.ComponentModel.ISupportInitialize)previewGrid).EndInit();
        filePanel.ResumeLayout(false);
        mappingPanel.ResumeLayout(false);
        bodyScrollPanel.ResumeLayout(false);
        bodyPanel.ResumeLayout(false);
        previewPanel.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }

    private static void ConfigureMainMessageEditor(Label label, TextBox textBox, string caption, int top)
    {
        label.Text = caption;
        label.AutoSize = true;
        label.Location = new Point(0, top);
        textBox.Multiline = true;
        textBox.ScrollBars = ScrollBars.Vertical;
        textBox.Location = new Point(0, top + 24);
        textBox.Size = new Size(840, 72);
    }
}
