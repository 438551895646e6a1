namespace SELSAREN.Desktop.Views;

partial class CustomerDetailView
{
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.Label titleLabel;
    private System.Windows.Forms.Label nameLabel;
    private System.Windows.Forms.TextBox nameTextBox;
    private System.Windows.Forms.Label nameErrorLabel;
    private System.Windows.Forms.Label mobileLabel;
    private System.Windows.Forms.TextBox mobileTextBox;
    private System.Windows.Forms.Label mobileErrorLabel;
    private System.Windows.Forms.Label emailLabel;
    private System.Windows.Forms.TextBox emailTextBox;
    private System.Windows.Forms.Label emailErrorLabel;
    private System.Windows.Forms.Label languageLabel;
    private System.Windows.Forms.TextBox languageTextBox;
    private System.Windows.Forms.Label statusLabel;
    private System.Windows.Forms.ComboBox statusComboBox;
    private System.Windows.Forms.Button saveButton;
    private System.Windows.Forms.Button cancelButton;
    private System.Windows.Forms.Label errorLabel;
    private System.Windows.Forms.ProgressBar busyProgressBar;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        titleLabel = new System.Windows.Forms.Label();
        nameLabel = new System.Windows.Forms.Label();
        nameTextBox = new System.Windows.Forms.TextBox();
        nameErrorLabel = new System.Windows.Forms.Label();
        mobileLabel = new System.Windows.Forms.Label();
        mobileTextBox = new System.Windows.Forms.TextBox();
        mobileErrorLabel = new System.Windows.Forms.Label();
        emailLabel = new System.Windows.Forms.Label();
        emailTextBox = new System.Windows.Forms.TextBox();
        emailErrorLabel = new System.Windows.Forms.Label();
        languageLabel = new System.Windows.Forms.Label();
        languageTextBox = new System.Windows.Forms.TextBox();
        statusLabel = new System.Windows.Forms.Label();
        statusComboBox = new System.Windows.Forms.ComboBox();
        saveButton = new System.Windows.Forms.Button();
        cancelButton = new System.Windows.Forms.Button();
        errorLabel = new System.Windows.Forms.Label();
        busyProgressBar = new System.Windows.Forms.ProgressBar();
        SuspendLayout();

        titleLabel.Text = "Customer";
        titleLabel.Font = new System.Drawing.Font("Segoe UI Semibold", 16f, System.Drawing.FontStyle.Bold);
        titleLabel.AutoSize = true;
        titleLabel.Location = new System.Drawing.Point(24, 20);

        nameLabel.Text = "Name";
        nameLabel.Location = new System.Drawing.Point(24, 70);
        nameLabel.AutoSize = true;
        nameTextBox.Location = new System.Drawing.Point(24, 92);
        nameTextBox.Size = new System.Drawing.Size(360, 23);
        nameErrorLabel.ForeColor = System.Drawing.Color.Firebrick;
        nameErrorLabel.Location = new System.Drawing.Point(24, 118);
        nameErrorLabel.AutoSize = true;
        nameErrorLabel.Visible = false;

        mobileLabel.Text = "Mobile";
        mobileLabel.Location = new System.Drawing.Point(24, 150);
        mobileLabel.AutoSize = true;
        mobileTextBox.Location = new System.Drawing.Point(24, 172);
        mobileTextBox.Size = new System.Drawing.Size(360, 23);
        mobileErrorLabel.ForeColor = System.Drawing.Color.Firebrick;
        mobileErrorLabel.Location = new System.Drawing.Point(24, 198);
        mobileErrorLabel.AutoSize = true;
        mobileErrorLabel.Visible = false;

        emailLabel.Text = "Email";
        emailLabel.Location = new System.Drawing.Point(24, 230);
        emailLabel.AutoSize = true;
        emailTextBox.Location = new System.Drawing.Point(24, 252);
        emailTextBox.Size = new System.Drawing.Size(360, 23);
        emailErrorLabel.ForeColor = System.Drawing.Color.Firebrick;
        emailErrorLabel.Location = new System.Drawing.Point(24, 278);
        emailErrorLabel.AutoSize = true;
        emailErrorLabel.Visible = false;

        languageLabel.Text = "Preferred language";
        languageLabel.Location = new System.Drawing.Point(24, 310);
        languageLabel.AutoSize = true;
        languageTextBox.Location = new System.Drawing.Point(24, 332);
        languageTextBox.Size = new System.Drawing.Size(180, 23);

        statusLabel.Text = "Status";
        statusLabel.Location = new System.Drawing.Point(24, 370);
        statusLabel.AutoSize = true;
        statusComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        statusComboBox.Location = new System.Drawing.Point(24, 392);
        statusComboBox.Size = new System.Drawing.Size(180, 23);

        saveButton.Text = "Save";
        saveButton.Location = new System.Drawing.Point(24, 440);
        saveButton.Size = new System.Drawing.Size(100, 32);

        cancelButton.Text = "Cancel";
        cancelButton.Location = new System.Drawing.Point(140, 440);
        cancelButton.Size = new System.Drawing.Size(100, 32);

        errorLabel.ForeColor = System.Drawing.Color.Firebrick;
        errorLabel.Location = new System.Drawing.Point(24, 490);
        errorLabel.AutoSize = true;
        errorLabel.Visible = false;

        busyProgressBar.Location = new System.Drawing.Point(24, 520);
        busyProgressBar.Size = new System.Drawing.Size(220, 8);
        busyProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
        busyProgressBar.Visible = false;

        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        Controls.AddRange(new System.Windows.Forms.Control[] {
            busyProgressBar, errorLabel, cancelButton, saveButton,
            statusComboBox, statusLabel, languageTextBox, languageLabel,
            emailErrorLabel, emailTextBox, emailLabel,
            mobileErrorLabel, mobileTextBox, mobileLabel,
            nameErrorLabel, nameTextBox, nameLabel,
            titleLabel
        });
        Name = "CustomerDetailView";
        Size = new System.Drawing.Size(720, 560);
        ResumeLayout(false);
        PerformLayout();
    }
}
