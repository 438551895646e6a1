namespace SELSAREN.Desktop.Views;

partial class VerifyEmailView
{
    private System.ComponentModel.IContainer? components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components is not null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Component Designer generated code

    private void InitializeComponent()
    {
        formPanel = new System.Windows.Forms.Panel();
        titleLabel = new System.Windows.Forms.Label();
        subtitleLabel = new System.Windows.Forms.Label();
        emailLabel = new System.Windows.Forms.Label();
        emailTextBox = new System.Windows.Forms.TextBox();
        emailErrorLabel = new System.Windows.Forms.Label();
        resendButton = new System.Windows.Forms.Button();
        tokenLabel = new System.Windows.Forms.Label();
        tokenTextBox = new System.Windows.Forms.TextBox();
        tokenErrorLabel = new System.Windows.Forms.Label();
        verifyButton = new System.Windows.Forms.Button();
        errorLabel = new System.Windows.Forms.Label();
        infoLabel = new System.Windows.Forms.Label();
        backLink = new System.Windows.Forms.LinkLabel();
        busyProgressBar = new System.Windows.Forms.ProgressBar();
        formPanel.SuspendLayout();
        SuspendLayout();
        // 
        // formPanel
        // 
        formPanel.Anchor = System.Windows.Forms.AnchorStyles.None;
        formPanel.Controls.Add(busyProgressBar);
        formPanel.Controls.Add(backLink);
        formPanel.Controls.Add(infoLabel);
        formPanel.Controls.Add(errorLabel);
        formPanel.Controls.Add(verifyButton);
        formPanel.Controls.Add(tokenErrorLabel);
        formPanel.Controls.Add(tokenTextBox);
        formPanel.Controls.Add(tokenLabel);
        formPanel.Controls.Add(resendButton);
        formPanel.Controls.Add(emailErrorLabel);
        formPanel.Controls.Add(emailTextBox);
        formPanel.Controls.Add(emailLabel);
        formPanel.Controls.Add(subtitleLabel);
        formPanel.Controls.Add(titleLabel);
        formPanel.Location = new System.Drawing.Point(270, 40);
        formPanel.Name = "formPanel";
        formPanel.Size = new System.Drawing.Size(420, 560);
        // 
        // titleLabel
        // 
        titleLabel.AutoSize = true;
        titleLabel.Font = new System.Drawing.Font("Segoe UI Semibold", 18F, System.Drawing.FontStyle.Bold);
        titleLabel.Location = new System.Drawing.Point(0, 0);
        titleLabel.Text = "Verify email";
        // 
        // subtitleLabel
        // 
        subtitleLabel.ForeColor = System.Drawing.SystemColors.GrayText;
        subtitleLabel.Location = new System.Drawing.Point(0, 40);
        subtitleLabel.Size = new System.Drawing.Size(400, 35);
        subtitleLabel.Text = "Enter your email and resend a verification message. Then paste the token from your email.";
        // 
        // emailLabel
        // 
        emailLabel.AutoSize = true;
        emailLabel.Location = new System.Drawing.Point(0, 90);
        emailLabel.Text = "Email *";
        // 
        // emailTextBox
        // 
        emailTextBox.Location = new System.Drawing.Point(0, 108);
        emailTextBox.Size = new System.Drawing.Size(400, 23);
        // 
        // emailErrorLabel
        // 
        emailErrorLabel.AutoSize = true;
        emailErrorLabel.ForeColor = System.Drawing.Color.Firebrick;
        emailErrorLabel.Location = new System.Drawing.Point(0, 134);
        emailErrorLabel.MaximumSize = new System.Drawing.Size(400, 0);
        emailErrorLabel.Visible = false;
        // 
        // resendButton
        // 
        resendButton.Location = new System.Drawing.Point(0, 165);
        resendButton.Size = new System.Drawing.Size(400, 30);
        resendButton.Text = "Resend verification email";
        // 
        // tokenLabel
        // 
        tokenLabel.AutoSize = true;
        tokenLabel.Location = new System.Drawing.Point(0, 215);
        tokenLabel.Text = "Verification token *";
        tokenLabel.Visible = false;
        // 
        // tokenTextBox
        // 
        tokenTextBox.Location = new System.Drawing.Point(0, 233);
        tokenTextBox.Multiline = true;
        tokenTextBox.Size = new System.Drawing.Size(400, 70);
        tokenTextBox.Visible = false;
        // 
        // tokenErrorLabel
        // 
        tokenErrorLabel.AutoSize = true;
        tokenErrorLabel.ForeColor = System.Drawing.Color.Firebrick;
        tokenErrorLabel.Location = new System.Drawing.Point(0, 306);
        tokenErrorLabel.MaximumSize = new System.Drawing.Size(400, 0);
        tokenErrorLabel.Visible = false;
        // 
        // verifyButton
        // 
        verifyButton.Location = new System.Drawing.Point(0, 335);
        verifyButton.Size = new System.Drawing.Size(400, 32);
        verifyButton.Text = "Verify";
        verifyButton.Visible = false;
        // 
        // errorLabel
        // 
        errorLabel.AutoSize = true;
        errorLabel.ForeColor = System.Drawing.Color.Firebrick;
        errorLabel.Location = new System.Drawing.Point(0, 380);
        errorLabel.MaximumSize = new System.Drawing.Size(400, 0);
        errorLabel.Visible = false;
        // 
        // infoLabel
        // 
        infoLabel.AutoSize = true;
        infoLabel.ForeColor = System.Drawing.Color.DarkSlateGray;
        infoLabel.Location = new System.Drawing.Point(0, 420);
        infoLabel.MaximumSize = new System.Drawing.Size(400, 0);
        infoLabel.Visible = false;
        // 
        // backLink
        // 
        backLink.AutoSize = true;
        backLink.Location = new System.Drawing.Point(0, 465);
        backLink.Text = "Back to sign in";
        // 
        // busyProgressBar
        // 
        busyProgressBar.Location = new System.Drawing.Point(0, 500);
        busyProgressBar.Size = new System.Drawing.Size(400, 8);
        busyProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
        busyProgressBar.Visible = false;
        // 
        // VerifyEmailView
        // 
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        Controls.Add(formPanel);
        Name = "VerifyEmailView";
        Size = new System.Drawing.Size(960, 640);
        formPanel.ResumeLayout(false);
        formPanel.PerformLayout();
        ResumeLayout(false);
    }

    #endregion

    private System.Windows.Forms.Panel formPanel;
    private System.Windows.Forms.Label titleLabel;
    private System.Windows.Forms.Label subtitleLabel;
    private System.Windows.Forms.Label emailLabel;
    private System.Windows.Forms.TextBox emailTextBox;
    private System.Windows.Forms.Label emailErrorLabel;
    private System.Windows.Forms.Button resendButton;
    private System.Windows.Forms.Label tokenLabel;
    private System.Windows.Forms.TextBox tokenTextBox;
    private System.Windows.Forms.Label tokenErrorLabel;
    private System.Windows.Forms.Button verifyButton;
    private System.Windows.Forms.Label errorLabel;
    private System.Windows.Forms.Label infoLabel;
    private System.Windows.Forms.LinkLabel backLink;
    private System.Windows.Forms.ProgressBar busyProgressBar;
}
