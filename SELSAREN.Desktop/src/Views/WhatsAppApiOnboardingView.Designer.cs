namespace SELSAREN.Desktop.Views;

public partial class WhatsAppApiOnboardingView
{
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        titleLabel = new Label();
        stepLabel = new Label();
        connectPanel = new Panel();
        chooseModePanel = new Panel();
        importPanel = new Panel();
        templatePanel = new Panel();
        getStartedPanel = new Panel();
        connectHelpLabel = new Label();
        phoneLabel = new Label();
        phoneTextBox = new TextBox();
        wabaLabel = new Label();
        wabaTextBox = new TextBox();
        tokenLabel = new Label();
        tokenTextBox = new TextBox();
        connectMetaButton = new Button();
        testConnectionButton = new Button();
        connectionStatusLabel = new Label();
        adHocModeRadio = new RadioButton();
        workflowModeRadio = new RadioButton();
        modeHelpLabel = new Label();
        filePathLabel = new Label();
        browseButton = new Button();
        importHelpLabel = new Label();
        headersListBox = new ListBox();
        templateStatusLabel = new Label();
        templateHelpLabel = new Label();
        templateNameLabel = new Label();
        templateNameTextBox = new TextBox();
        templateCodeLabel = new Label();
        templateCodeTextBox = new TextBox();
        templateLanguageLabel = new Label();
        templateLanguageTextBox = new TextBox();
        templateCategoryChannelLabel = new Label();
        templateBodyLabel = new Label();
        templateBodyTextBox = new TextBox();
        placeholdersLabel = new Label();
        placeholderChipsPanel = new FlowLayoutPanel();
        saveTemplateButton = new Button();
        submitTemplateButton = new Button();
        refreshTemplateButton = new Button();
        getStartedHelpLabel = new Label();
        backButton = new Button();
        nextButton = new Button();
        getStartedButton = new Button();
        errorLabel = new Label();
        statusLabel = new Label();
        busyProgressBar = new ProgressBar();

        connectPanel.SuspendLayout();
        chooseModePanel.SuspendLayout();
        importPanel.SuspendLayout();
        templatePanel.SuspendLayout();
        getStartedPanel.SuspendLayout();
        SuspendLayout();

        titleLabel.Text = "WhatsApp Business API Setup";
        titleLabel.Font = new System.Drawing.Font("Segoe UI Semibold", 16F, System.Drawing.FontStyle.Bold);
        titleLabel.AutoSize = true;
        titleLabel.Location = new System.Drawing.Point(24, 20);

        stepLabel.Text = "Step 1 of 5 — Connect";
        stepLabel.ForeColor = System.Drawing.SystemColors.GrayText;
        stepLabel.AutoSize = true;
        stepLabel.Location = new System.Drawing.Point(24, 52);

        connectPanel.Location = new System.Drawing.Point(24, 84);
        connectPanel.Size = new System.Drawing.Size(680, 360);
        connectPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        connectHelpLabel.Text = "Connect your WhatsApp Business account with Meta or enter credentials manually.";
        connectHelpLabel.ForeColor = System.Drawing.SystemColors.GrayText;
        connectHelpLabel.AutoSize = true;
        connectHelpLabel.Location = new System.Drawing.Point(0, 8);

        phoneLabel.Text = "Phone Number ID";
        phoneLabel.AutoSize = true;
        phoneLabel.Location = new System.Drawing.Point(0, 44);
        phoneTextBox.Location = new System.Drawing.Point(0, 64);
        phoneTextBox.Size = new System.Drawing.Size(420, 23);

        wabaLabel.Text = "WABA ID";
        wabaLabel.AutoSize = true;
        wabaLabel.Location = new System.Drawing.Point(0, 96);
        wabaTextBox.Location = new System.Drawing.Point(0, 116);
        wabaTextBox.Size = new System.Drawing.Size(420, 23);

        tokenLabel.Text = "Access token (optional if already stored)";
        tokenLabel.AutoSize = true;
        tokenLabel.Location = new System.Drawing.Point(0, 148);
        tokenTextBox.Location = new System.Drawing.Point(0, 168);
        tokenTextBox.Size = new System.Drawing.Size(420, 23);
        tokenTextBox.UseSystemPasswordChar = true;

        connectMetaButton.Text = "Connect with Meta…";
        connectMetaButton.Location = new System.Drawing.Point(0, 208);
        connectMetaButton.Size = new System.Drawing.Size(160, 28);

        testConnectionButton.Text = "Test connection";
        testConnectionButton.Location = new System.Drawing.Point(168, 208);
        testConnectionButton.Size = new System.Drawing.Size(120, 28);

        connectionStatusLabel.Text = "Status: Not connected";
        connectionStatusLabel.AutoSize = true;
        connectionStatusLabel.Location = new System.Drawing.Point(0, 248);

        connectPanel.Controls.AddRange(
        [
            connectionStatusLabel,
            testConnectionButton, connectMetaButton,
            tokenTextBox, tokenLabel,
            wabaTextBox, wabaLabel,
            phoneTextBox, phoneLabel,
            connectHelpLabel,
        ]);

        chooseModePanel.Location = new System.Drawing.Point(24, 84);
        chooseModePanel.Size = new System.Drawing.Size(680, 360);
        chooseModePanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        chooseModePanel.Visible = false;

        adHocModeRadio.Text = "Ad hoc sends (spreadsheet one-time messages)";
        adHocModeRadio.AutoSize = true;
        adHocModeRadio.Location = new System.Drawing.Point(0, 8);
        adHocModeRadio.Checked = true;

        workflowModeRadio.Text = "Workflow reminders (automated due-date messages)";
        workflowModeRadio.AutoSize = true;
        workflowModeRadio.Location = new System.Drawing.Point(0, 40);

        modeHelpLabel.Text = "Choose how you will use WhatsApp Cloud API. Workflow mode requires an assigned business module.";
        modeHelpLabel.ForeColor = System.Drawing.SystemColors.GrayText;
        modeHelpLabel.AutoSize = true;
        modeHelpLabel.Location = new System.Drawing.Point(0, 80);

        chooseModePanel.Controls.AddRange([modeHelpLabel, workflowModeRadio, adHocModeRadio]);

        importPanel.Location = new System.Drawing.Point(24, 84);
        importPanel.Size = new System.Drawing.Size(680, 360);
        importPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        importPanel.Visible = false;

        browseButton.Text = "Browse…";
        browseButton.Location = new System.Drawing.Point(0, 8);
        browseButton.Size = new System.Drawing.Size(100, 28);

        filePathLabel.Text = "No file selected";
        filePathLabel.AutoSize = true;
        filePathLabel.Location = new System.Drawing.Point(112, 14);

        importHelpLabel.Text = "Select a sample spreadsheet. Columns are validated for ad-hoc sending.";
        importHelpLabel.ForeColor = System.Drawing.SystemColors.GrayText;
        importHelpLabel.AutoSize = true;
        importHelpLabel.Location = new System.Drawing.Point(0, 52);

        headersListBox.Location = new System.Drawing.Point(0, 84);
        headersListBox.Size = new System.Drawing.Size(420, 180);

        importPanel.Controls.AddRange([headersListBox, importHelpLabel, filePathLabel, browseButton]);

        templatePanel.Location = new System.Drawing.Point(24, 84);
        templatePanel.Size = new System.Drawing.Size(680, 420);
        templatePanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        templatePanel.Visible = false;

        templateHelpLabel.Text = "Create your first WhatsApp template, then save and submit it to Meta. Next is enabled after approval.";
        templateHelpLabel.ForeColor = System.Drawing.SystemColors.GrayText;
        templateHelpLabel.AutoSize = false;
        templateHelpLabel.Location = new System.Drawing.Point(0, 0);
        templateHelpLabel.Size = new System.Drawing.Size(640, 36);

        templateStatusLabel.Text = "Status: Not created";
        templateStatusLabel.AutoSize = true;
        templateStatusLabel.Location = new System.Drawing.Point(0, 36);

        templateNameLabel.Text = "Name";
        templateNameLabel.AutoSize = true;
        templateNameLabel.Location = new System.Drawing.Point(0, 64);
        templateNameTextBox.Location = new System.Drawing.Point(80, 60);
        templateNameTextBox.Size = new System.Drawing.Size(560, 23);

        templateCodeLabel.Text = "Code";
        templateCodeLabel.AutoSize = true;
        templateCodeLabel.Location = new System.Drawing.Point(0, 96);
        templateCodeTextBox.Location = new System.Drawing.Point(80, 92);
        templateCodeTextBox.Size = new System.Drawing.Size(280, 23);

        templateLanguageLabel.Text = "Language";
        templateLanguageLabel.AutoSize = true;
        templateLanguageLabel.Location = new System.Drawing.Point(380, 96);
        templateLanguageTextBox.Location = new System.Drawing.Point(456, 92);
        templateLanguageTextBox.Size = new System.Drawing.Size(184, 23);

        templateCategoryChannelLabel.Text = "Category: UTILITY  ·  Channel: WhatsAppApi  (locked)";
        templateCategoryChannelLabel.ForeColor = System.Drawing.SystemColors.GrayText;
        templateCategoryChannelLabel.AutoSize = true;
        templateCategoryChannelLabel.Location = new System.Drawing.Point(0, 124);

        templateBodyLabel.Text = "Body";
        templateBodyLabel.AutoSize = true;
        templateBodyLabel.Location = new System.Drawing.Point(0, 148);
        templateBodyTextBox.Location = new System.Drawing.Point(0, 168);
        templateBodyTextBox.Size = new System.Drawing.Size(640, 96);
        templateBodyTextBox.Multiline = true;
        templateBodyTextBox.ScrollBars = ScrollBars.Vertical;
        templateBodyTextBox.AcceptsReturn = true;

        placeholdersLabel.Text = "Placeholders (click to insert)";
        placeholdersLabel.ForeColor = System.Drawing.SystemColors.GrayText;
        placeholdersLabel.AutoSize = true;
        placeholdersLabel.Location = new System.Drawing.Point(0, 272);
        placeholderChipsPanel.Location = new System.Drawing.Point(0, 292);
        placeholderChipsPanel.Size = new System.Drawing.Size(640, 56);
        placeholderChipsPanel.WrapContents = true;
        placeholderChipsPanel.AutoScroll = true;

        saveTemplateButton.Text = "Save locally";
        saveTemplateButton.Location = new System.Drawing.Point(0, 356);
        saveTemplateButton.Size = new System.Drawing.Size(120, 28);

        submitTemplateButton.Text = "Submit for Meta approval";
        submitTemplateButton.Location = new System.Drawing.Point(128, 356);
        submitTemplateButton.Size = new System.Drawing.Size(176, 28);

        refreshTemplateButton.Text = "Refresh status";
        refreshTemplateButton.Location = new System.Drawing.Point(312, 356);
        refreshTemplateButton.Size = new System.Drawing.Size(120, 28);

        templatePanel.Controls.AddRange(
        [
            refreshTemplateButton, submitTemplateButton, saveTemplateButton,
            placeholderChipsPanel, placeholdersLabel,
            templateBodyTextBox, templateBodyLabel,
            templateCategoryChannelLabel,
            templateLanguageTextBox, templateLanguageLabel,
            templateCodeTextBox, templateCodeLabel,
            templateNameTextBox, templateNameLabel,
            templateStatusLabel,
            templateHelpLabel,
        ]);

        getStartedPanel.Location = new System.Drawing.Point(24, 84);
        getStartedPanel.Size = new System.Drawing.Size(680, 360);
        getStartedPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        getStartedPanel.Visible = false;

        getStartedHelpLabel.Text = "Your WhatsApp template is approved. Click Get started to open the app.";
        getStartedHelpLabel.ForeColor = System.Drawing.SystemColors.GrayText;
        getStartedHelpLabel.AutoSize = true;
        getStartedHelpLabel.Location = new System.Drawing.Point(0, 8);
        getStartedPanel.Controls.Add(getStartedHelpLabel);

        backButton.Text = "Back";
        backButton.Location = new System.Drawing.Point(24, 520);
        backButton.Size = new System.Drawing.Size(88, 32);
        backButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

        nextButton.Text = "Next";
        nextButton.Location = new System.Drawing.Point(120, 520);
        nextButton.Size = new System.Drawing.Size(88, 32);
        nextButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

        getStartedButton.Text = "Get started";
        getStartedButton.Location = new System.Drawing.Point(120, 520);
        getStartedButton.Size = new System.Drawing.Size(120, 32);
        getStartedButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        getStartedButton.Visible = false;

        errorLabel.ForeColor = System.Drawing.Color.Firebrick;
        errorLabel.AutoSize = true;
        errorLabel.Location = new System.Drawing.Point(24, 560);
        errorLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

        statusLabel.ForeColor = System.Drawing.SystemColors.GrayText;
        statusLabel.AutoSize = true;
        statusLabel.Location = new System.Drawing.Point(24, 584);
        statusLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

        busyProgressBar.Style = ProgressBarStyle.Marquee;
        busyProgressBar.MarqueeAnimationSpeed = 30;
        busyProgressBar.Size = new System.Drawing.Size(680, 8);
        busyProgressBar.Location = new System.Drawing.Point(24, 508);
        busyProgressBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        busyProgressBar.Visible = false;

        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.AddRange(
        [
            busyProgressBar, statusLabel, errorLabel,
            getStartedButton, nextButton, backButton,
            getStartedPanel, templatePanel, importPanel, chooseModePanel, connectPanel,
            stepLabel, titleLabel,
        ]);
        Name = "WhatsAppApiOnboardingView";
        Size = new System.Drawing.Size(760, 620);

        connectPanel.ResumeLayout(false);
        connectPanel.PerformLayout();
        chooseModePanel.ResumeLayout(false);
        chooseModePanel.PerformLayout();
        importPanel.ResumeLayout(false);
        importPanel.PerformLayout();
        templatePanel.ResumeLayout(false);
        templatePanel.PerformLayout();
        getStartedPanel.ResumeLayout(false);
        getStartedPanel.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }

    private System.Windows.Forms.Label titleLabel = null!;
    private System.Windows.Forms.Label stepLabel = null!;
    private System.Windows.Forms.Panel connectPanel = null!;
    private System.Windows.Forms.Panel chooseModePanel = null!;
    private System.Windows.Forms.Panel importPanel = null!;
    private System.Windows.Forms.Panel templatePanel = null!;
    private System.Windows.Forms.Panel getStartedPanel = null!;
    private System.Windows.Forms.Label connectHelpLabel = null!;
    private System.Windows.Forms.Label phoneLabel = null!;
    private System.Windows.Forms.TextBox phoneTextBox = null!;
    private System.Windows.Forms.Label wabaLabel = null!;
    private System.Windows.Forms.TextBox wabaTextBox = null!;
    private System.Windows.Forms.Label tokenLabel = null!;
    private System.Windows.Forms.TextBox tokenTextBox = null!;
    private System.Windows.Forms.Button connectMetaButton = null!;
    private System.Windows.Forms.Button testConnectionButton = null!;
    private System.Windows.Forms.Label connectionStatusLabel = null!;
    private System.Windows.Forms.RadioButton adHocModeRadio = null!;
    private System.Windows.Forms.RadioButton workflowModeRadio = null!;
    private System.Windows.Forms.Label modeHelpLabel = null!;
    private System.Windows.Forms.Label filePathLabel = null!;
    private System.Windows.Forms.Button browseButton = null!;
    private System.Windows.Forms.Label importHelpLabel = null!;
    private System.Windows.Forms.ListBox headersListBox = null!;
    private System.Windows.Forms.Label templateStatusLabel = null!;
    private System.Windows.Forms.Label templateHelpLabel = null!;
    private System.Windows.Forms.Label templateNameLabel = null!;
    private System.Windows.Forms.TextBox templateNameTextBox = null!;
    private System.Windows.Forms.Label templateCodeLabel = null!;
    private System.Windows.Forms.TextBox templateCodeTextBox = null!;
    private System.Windows.Forms.Label templateLanguageLabel = null!;
    private System.Windows.Forms.TextBox templateLanguageTextBox = null!;
    private System.Windows.Forms.Label templateCategoryChannelLabel = null!;
    private System.Windows.Forms.Label templateBodyLabel = null!;
    private System.Windows.Forms.TextBox templateBodyTextBox = null!;
    private System.Windows.Forms.Label placeholdersLabel = null!;
    private System.Windows.Forms.FlowLayoutPanel placeholderChipsPanel = null!;
    private System.Windows.Forms.Button saveTemplateButton = null!;
    private System.Windows.Forms.Button submitTemplateButton = null!;
    private System.Windows.Forms.Button refreshTemplateButton = null!;
    private System.Windows.Forms.Label getStartedHelpLabel = null!;
    private System.Windows.Forms.Button backButton = null!;
    private System.Windows.Forms.Button nextButton = null!;
    private System.Windows.Forms.Button getStartedButton = null!;
    private System.Windows.Forms.Label errorLabel = null!;
    private System.Windows.Forms.Label statusLabel = null!;
    private System.Windows.Forms.ProgressBar busyProgressBar = null!;
}
