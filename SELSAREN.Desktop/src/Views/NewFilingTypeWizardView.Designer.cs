namespace SELSAREN.Desktop.Views;

partial class NewFilingTypeWizardView
{
    private System.ComponentModel.IContainer components = null;

    private System.Windows.Forms.Label titleLabel = null!;
    private System.Windows.Forms.Label progressLabel = null!;
    private System.Windows.Forms.Panel filingPanel = null!;
    private System.Windows.Forms.Panel stepsPanel = null!;
    private System.Windows.Forms.Panel completePanel = null!;
    private System.Windows.Forms.Label codeLabel = null!;
    private System.Windows.Forms.TextBox codeTextBox = null!;
    private System.Windows.Forms.Label nameLabel = null!;
    private System.Windows.Forms.TextBox nameTextBox = null!;
    private System.Windows.Forms.Label descriptionLabel = null!;
    private System.Windows.Forms.TextBox descriptionTextBox = null!;
    private System.Windows.Forms.Label frequencyLabel = null!;
    private System.Windows.Forms.ComboBox frequencyCombo = null!;
    private System.Windows.Forms.Label monthLabel = null!;
    private System.Windows.Forms.ComboBox monthCombo = null!;
    private System.Windows.Forms.Label dayLabel = null!;
    private System.Windows.Forms.NumericUpDown dayNumeric = null!;
    private System.Windows.Forms.CheckBox filingActiveCheckBox = null!;
    private System.Windows.Forms.Label workflowNameLabel = null!;
    private System.Windows.Forms.TextBox workflowNameTextBox = null!;
    private System.Windows.Forms.Label workflowDescriptionLabel = null!;
    private System.Windows.Forms.TextBox workflowDescriptionTextBox = null!;
    private System.Windows.Forms.CheckBox workflowActiveCheckBox = null!;
    private System.Windows.Forms.Label stepNameLabel = null!;
    private System.Windows.Forms.TextBox stepNameTextBox = null!;
    private System.Windows.Forms.Label offsetLabel = null!;
    private System.Windows.Forms.NumericUpDown offsetNumeric = null!;
    private System.Windows.Forms.CheckBox stepActiveCheckBox = null!;
    private System.Windows.Forms.Label templateLabel = null!;
    private System.Windows.Forms.TextBox templateTextBox = null!;
    private System.Windows.Forms.Label approvalLabel = null!;
    private System.Windows.Forms.Button submitTemplateButton = null!;
    private System.Windows.Forms.Label completeMessageLabel = null!;
    private System.Windows.Forms.Button backButton = null!;
    private System.Windows.Forms.Button nextButton = null!;
    private System.Windows.Forms.Button finishButton = null!;
    private System.Windows.Forms.Button cancelButton = null!;
    private System.Windows.Forms.Label errorLabel = null!;
    private System.Windows.Forms.Label statusLabel = null!;
    private System.Windows.Forms.ProgressBar busyProgressBar = null!;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();

        titleLabel = new System.Windows.Forms.Label();
        progressLabel = new System.Windows.Forms.Label();
        filingPanel = new System.Windows.Forms.Panel();
        stepsPanel = new System.Windows.Forms.Panel();
        completePanel = new System.Windows.Forms.Panel();
        codeLabel = new System.Windows.Forms.Label();
        codeTextBox = new System.Windows.Forms.TextBox();
        nameLabel = new System.Windows.Forms.Label();
        nameTextBox = new System.Windows.Forms.TextBox();
        descriptionLabel = new System.Windows.Forms.Label();
        descriptionTextBox = new System.Windows.Forms.TextBox();
        frequencyLabel = new System.Windows.Forms.Label();
        frequencyCombo = new System.Windows.Forms.ComboBox();
        monthLabel = new System.Windows.Forms.Label();
        monthCombo = new System.Windows.Forms.ComboBox();
        dayLabel = new System.Windows.Forms.Label();
        dayNumeric = new System.Windows.Forms.NumericUpDown();
        filingActiveCheckBox = new System.Windows.Forms.CheckBox();
        workflowNameLabel = new System.Windows.Forms.Label();
        workflowNameTextBox = new System.Windows.Forms.TextBox();
        workflowDescriptionLabel = new System.Windows.Forms.Label();
        workflowDescriptionTextBox = new System.Windows.Forms.TextBox();
        workflowActiveCheckBox = new System.Windows.Forms.CheckBox();
        stepNameLabel = new System.Windows.Forms.Label();
        stepNameTextBox = new System.Windows.Forms.TextBox();
        offsetLabel = new System.Windows.Forms.Label();
        offsetNumeric = new System.Windows.Forms.NumericUpDown();
        stepActiveCheckBox = new System.Windows.Forms.CheckBox();
        templateLabel = new System.Windows.Forms.Label();
        templateTextBox = new System.Windows.Forms.TextBox();
        approvalLabel = new System.Windows.Forms.Label();
        submitTemplateButton = new System.Windows.Forms.Button();
        completeMessageLabel = new System.Windows.Forms.Label();
        backButton = new System.Windows.Forms.Button();
        nextButton = new System.Windows.Forms.Button();
        finishButton = new System.Windows.Forms.Button();
        cancelButton = new System.Windows.Forms.Button();
        errorLabel = new System.Windows.Forms.Label();
        statusLabel = new System.Windows.Forms.Label();
        busyProgressBar = new System.Windows.Forms.ProgressBar();
        SuspendLayout();

        titleLabel.AutoSize = true;
        titleLabel.Font = new System.Drawing.Font("Segoe UI Semibold", 16F, System.Drawing.FontStyle.Bold);
        titleLabel.Location = new System.Drawing.Point(24, 16);
        titleLabel.Text = "New filing type";

        progressLabel.AutoSize = true;
        progressLabel.UseMnemonic = false;
        progressLabel.Location = new System.Drawing.Point(24, 52);
        progressLabel.ForeColor = System.Drawing.SystemColors.GrayText;

        filingPanel.Location = new System.Drawing.Point(24, 84);
        filingPanel.Size = new System.Drawing.Size(720, 420);
        filingPanel.AutoScroll = true;

        PlaceField(filingPanel, codeLabel, "Code", codeTextBox, 0);
        PlaceField(filingPanel, nameLabel, "Name", nameTextBox, 1);
        PlaceMultiline(filingPanel, descriptionLabel, "Description", descriptionTextBox, 2);
        PlaceCombo(filingPanel, frequencyLabel, "Frequency", frequencyCombo, 3);
        PlaceCombo(filingPanel, monthLabel, "Month", monthCombo, 4);
        PlaceNumeric(filingPanel, dayLabel, "Day of month", dayNumeric, 5, 1, 31);
        filingActiveCheckBox.Text = "Filing type active";
        filingActiveCheckBox.Location = new System.Drawing.Point(140, 336);
        filingActiveCheckBox.AutoSize = true;
        filingPanel.Controls.Add(filingActiveCheckBox);
        PlaceField(filingPanel, workflowNameLabel, "Workflow name", workflowNameTextBox, 7);
        PlaceMultiline(filingPanel, workflowDescriptionLabel, "Workflow description", workflowDescriptionTextBox, 8, 60);
        workflowActiveCheckBox.Text = "Workflow active";
        workflowActiveCheckBox.Location = new System.Drawing.Point(140, 524);
        workflowActiveCheckBox.AutoSize = true;
        filingPanel.Controls.Add(workflowActiveCheckBox);

        stepsPanel.Location = new System.Drawing.Point(24, 84);
        stepsPanel.Size = new System.Drawing.Size(720, 420);
        stepsPanel.Visible = false;
        PlaceField(stepsPanel, stepNameLabel, "Step name", stepNameTextBox, 0);
        PlaceNumeric(stepsPanel, offsetLabel, "Offset days", offsetNumeric, 1, -365, 365);
        offsetNumeric.Value = 0;
        stepActiveCheckBox.Text = "Step active";
        stepActiveCheckBox.Location = new System.Drawing.Point(140, 112);
        stepActiveCheckBox.AutoSize = true;
        stepsPanel.Controls.Add(stepActiveCheckBox);
        templateLabel.Text = "Template body";
        templateLabel.Location = new System.Drawing.Point(0, 168);
        templateLabel.AutoSize = true;
        templateTextBox.Multiline = true;
        templateTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
        templateTextBox.Location = new System.Drawing.Point(140, 168);
        templateTextBox.Size = new System.Drawing.Size(520, 140);
        approvalLabel.AutoSize = true;
        approvalLabel.Location = new System.Drawing.Point(140, 318);
        approvalLabel.ForeColor = System.Drawing.SystemColors.GrayText;
        submitTemplateButton.Text = "Submit template";
        submitTemplateButton.Location = new System.Drawing.Point(140, 348);
        submitTemplateButton.Size = new System.Drawing.Size(140, 32);
        stepsPanel.Controls.Add(templateLabel);
        stepsPanel.Controls.Add(templateTextBox);
        stepsPanel.Controls.Add(approvalLabel);
        stepsPanel.Controls.Add(submitTemplateButton);

        completePanel.Location = new System.Drawing.Point(24, 84);
        completePanel.Size = new System.Drawing.Size(720, 200);
        completePanel.Visible = false;
        completeMessageLabel.Text = "Your filing type and reminder workflow are ready. You can create filings from Home.";
        completeMessageLabel.Location = new System.Drawing.Point(0, 20);
        completeMessageLabel.Size = new System.Drawing.Size(680, 60);
        completePanel.Controls.Add(completeMessageLabel);

        backButton.Text = "Back";
        backButton.Location = new System.Drawing.Point(24, 520);
        backButton.Size = new System.Drawing.Size(100, 32);
        nextButton.Text = "Next";
        nextButton.Location = new System.Drawing.Point(136, 520);
        nextButton.Size = new System.Drawing.Size(100, 32);
        finishButton.Text = "Finish";
        finishButton.Location = new System.Drawing.Point(136, 520);
        finishButton.Size = new System.Drawing.Size(100, 32);
        finishButton.Visible = false;
        cancelButton.Text = "Cancel";
        cancelButton.Location = new System.Drawing.Point(248, 520);
        cancelButton.Size = new System.Drawing.Size(100, 32);

        statusLabel.Location = new System.Drawing.Point(24, 564);
        statusLabel.Size = new System.Drawing.Size(700, 24);
        statusLabel.ForeColor = System.Drawing.SystemColors.GrayText;
        errorLabel.AutoSize = true;
        errorLabel.ForeColor = System.Drawing.Color.Firebrick;
        errorLabel.Location = new System.Drawing.Point(24, 592);
        errorLabel.MaximumSize = new System.Drawing.Size(700, 0);
        errorLabel.Visible = false;
        busyProgressBar.Location = new System.Drawing.Point(24, 628);
        busyProgressBar.Size = new System.Drawing.Size(280, 8);
        busyProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
        busyProgressBar.Visible = false;

        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        Controls.Add(titleLabel);
        Controls.Add(progressLabel);
        Controls.Add(filingPanel);
        Controls.Add(stepsPanel);
        Controls.Add(completePanel);
        Controls.Add(backButton);
        Controls.Add(nextButton);
        Controls.Add(finishButton);
        Controls.Add(cancelButton);
        Controls.Add(statusLabel);
        Controls.Add(errorLabel);
        Controls.Add(busyProgressBar);
        Name = "NewFilingTypeWizardView";
        Size = new System.Drawing.Size(800, 680);
        ResumeLayout(false);
        PerformLayout();
    }

    private static void PlaceField(System.Windows.Forms.Panel panel, System.Windows.Forms.Label label,
        string text, System.Windows.Forms.TextBox textBox, int row)
    {
        label.Text = text;
        label.AutoSize = true;
        label.Location = new System.Drawing.Point(0, row * 56);
        textBox.Location = new System.Drawing.Point(140, row * 56);
        textBox.Size = new System.Drawing.Size(400, 23);
        panel.Controls.Add(label);
        panel.Controls.Add(textBox);
    }

    private static void PlaceMultiline(System.Windows.Forms.Panel panel, System.Windows.Forms.Label label,
        string text, System.Windows.Forms.TextBox textBox, int row, int height = 48)
    {
        label.Text = text;
        label.AutoSize = true;
        label.Location = new System.Drawing.Point(0, row * 56);
        textBox.Multiline = true;
        textBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
        textBox.Location = new System.Drawing.Point(140, row * 56);
        textBox.Size = new System.Drawing.Size(400, height);
        panel.Controls.Add(label);
        panel.Controls.Add(textBox);
    }

    private static void PlaceCombo(System.Windows.Forms.Panel panel, System.Windows.Forms.Label label,
        string text, System.Windows.Forms.ComboBox combo, int row)
    {
        label.Text = text;
        label.AutoSize = true;
        label.Location = new System.Drawing.Point(0, row * 56);
        combo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        combo.Location = new System.Drawing.Point(140, row * 56);
        combo.Size = new System.Drawing.Size(200, 23);
        panel.Controls.Add(label);
        panel.Controls.Add(combo);
    }

    private static void PlaceNumeric(System.Windows.Forms.Panel panel, System.Windows.Forms.Label label,
        string text, System.Windows.Forms.NumericUpDown numeric, int row, int min, int max)
    {
        label.Text = text;
        label.AutoSize = true;
        label.Location = new System.Drawing.Point(0, row * 56);
        numeric.Minimum = min;
        numeric.Maximum = max;
        numeric.Location = new System.Drawing.Point(140, row * 56);
        numeric.Size = new System.Drawing.Size(100, 23);
        panel.Controls.Add(label);
        panel.Controls.Add(numeric);
    }
}
