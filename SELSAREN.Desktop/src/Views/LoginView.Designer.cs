using SELSAREN.Desktop.Branding;

namespace SELSAREN.Desktop.Views;

partial class LoginView
{
    private System.ComponentModel.IContainer? components = null;

    private System.Windows.Forms.Panel formPanel;
    private SELSAREN.Desktop.Branding.BrandingLogoPanel logoPanel;
    private System.Windows.Forms.Label titleLabel;
    private System.Windows.Forms.Label subtitleLabel;
    private System.Windows.Forms.Label emailLabel;
    private System.Windows.Forms.TextBox emailTextBox;
    private System.Windows.Forms.Label emailErrorLabel;
    private System.Windows.Forms.Label passwordLabel;
    private System.Windows.Forms.TextBox passwordTextBox;
    private System.Windows.Forms.Label passwordErrorLabel;
    private System.Windows.Forms.Label errorLabel;
    private System.Windows.Forms.Button signInButton;
    private System.Windows.Forms.LinkLabel forgotPasswordLink;
    private System.Windows.Forms.LinkLabel verifyEmailLink;
    private System.Windows.Forms.ProgressBar busyProgressBar;

    private void InitializeComponent()
    {
        formPanel = new Panel();
        logoPanel = new BrandingLogoPanel(BrandingAssets.LargeLogo, useSoftSurface: false);
        titleLabel = new Label();
        subtitleLabel = new Label();
        emailLabel = new Label();
        emailTextBox = new TextBox();
        emailErrorLabel = new Label();
        passwordLabel = new Label();
        passwordTextBox = new TextBox();
        passwordErrorLabel = new Label();
        errorLabel = new Label();
        signInButton = new Button();
        forgotPasswordLink = new LinkLabel();
        verifyEmailLink = new LinkLabel();
        busyProgressBar = new ProgressBar();
        formPanel.SuspendLayout();
        SuspendLayout();
        //
        // formPanel
        //
        formPanel.Anchor = AnchorStyles.None;
        formPanel.Controls.Add(busyProgressBar);
        formPanel.Controls.Add(verifyEmailLink);
        formPanel.Controls.Add(forgotPasswordLink);
        formPanel.Controls.Add(signInButton);
        formPanel.Controls.Add(errorLabel);
        formPanel.Controls.Add(passwordErrorLabel);
        formPanel.Controls.Add(passwordTextBox);
        formPanel.Controls.Add(passwordLabel);
        formPanel.Controls.Add(emailErrorLabel);
        formPanel.Controls.Add(emailTextBox);
        formPanel.Controls.Add(emailLabel);
        formPanel.Controls.Add(subtitleLabel);
        formPanel.Controls.Add(titleLabel);
        formPanel.Controls.Add(logoPanel);
        formPanel.Location = new Point(270, 40);
        formPanel.Name = "formPanel";
        formPanel.Size = new Size(420, 560);
        formPanel.TabIndex = 0;
        //
        // logoPanel
        //
        logoPanel.Location = new Point(162, 0);
        logoPanel.Name = "logoPanel";
        logoPanel.TabIndex = 0;
        //
        // titleLabel
        //
        titleLabel.AutoSize = true;
        titleLabel.Font = new Font("Segoe UI Semibold", 24F, FontStyle.Bold, GraphicsUnit.Point);
        titleLabel.Location = new Point(0, 112);
        titleLabel.Name = "titleLabel";
        titleLabel.Size = new Size(108, 45);
        titleLabel.TabIndex = 0;
        titleLabel.Text = "FlowDesk";
        //
        // subtitleLabel
        //
        subtitleLabel.AutoSize = true;
        subtitleLabel.ForeColor = SystemColors.GrayText;
        subtitleLabel.Location = new Point(3, 167);
        subtitleLabel.Name = "subtitleLabel";
        subtitleLabel.Size = new Size(108, 15);
        subtitleLabel.TabIndex = 1;
        subtitleLabel.Text = "Sign in to continue";
        //
        // emailLabel
        //
        emailLabel.AutoSize = true;
        emailLabel.Location = new Point(3, 207);
        emailLabel.Name = "emailLabel";
        emailLabel.Size = new Size(36, 15);
        emailLabel.TabIndex = 2;
        emailLabel.Text = "Email *";
        //
        // emailTextBox
        //
        emailTextBox.Location = new Point(3, 225);
        emailTextBox.Name = "emailTextBox";
        emailTextBox.Size = new Size(400, 23);
        emailTextBox.TabIndex = 3;
        //
        // emailErrorLabel
        //
        emailErrorLabel.AutoSize = true;
        emailErrorLabel.ForeColor = Color.Firebrick;
        emailErrorLabel.Location = new Point(3, 251);
        emailErrorLabel.MaximumSize = new Size(400, 0);
        emailErrorLabel.Name = "emailErrorLabel";
        emailErrorLabel.TabIndex = 4;
        emailErrorLabel.Visible = false;
        //
        // passwordLabel
        //
        passwordLabel.AutoSize = true;
        passwordLabel.Location = new Point(3, 277);
        passwordLabel.Name = "passwordLabel";
        passwordLabel.Size = new Size(57, 15);
        passwordLabel.TabIndex = 5;
        passwordLabel.Text = "Password *";
        //
        // passwordTextBox
        //
        passwordTextBox.Location = new Point(3, 295);
        passwordTextBox.Name = "passwordTextBox";
        passwordTextBox.Size = new Size(400, 23);
        passwordTextBox.TabIndex = 6;
        passwordTextBox.UseSystemPasswordChar = true;
        //
        // passwordErrorLabel
        //
        passwordErrorLabel.AutoSize = true;
        passwordErrorLabel.ForeColor = Color.Firebrick;
        passwordErrorLabel.Location = new Point(3, 321);
        passwordErrorLabel.MaximumSize = new Size(400, 0);
        passwordErrorLabel.Name = "passwordErrorLabel";
        passwordErrorLabel.TabIndex = 7;
        passwordErrorLabel.Visible = false;
        //
        // errorLabel
        //
        errorLabel.AutoSize = true;
        errorLabel.ForeColor = Color.Firebrick;
        errorLabel.Location = new Point(3, 347);
        errorLabel.MaximumSize = new Size(400, 0);
        errorLabel.Name = "errorLabel";
        errorLabel.TabIndex = 8;
        errorLabel.Visible = false;
        //
        // signInButton
        //
        signInButton.Location = new Point(3, 387);
        signInButton.Name = "signInButton";
        signInButton.Size = new Size(400, 32);
        signInButton.TabIndex = 9;
        signInButton.Text = "Sign in";
        signInButton.UseVisualStyleBackColor = true;
        //
        // forgotPasswordLink
        //
        forgotPasswordLink.AutoSize = true;
        forgotPasswordLink.Location = new Point(3, 432);
        forgotPasswordLink.Name = "forgotPasswordLink";
        forgotPasswordLink.Size = new Size(97, 15);
        forgotPasswordLink.TabIndex = 10;
        forgotPasswordLink.TabStop = true;
        forgotPasswordLink.Text = "Forgot password?";
        //
        // verifyEmailLink
        //
        verifyEmailLink.AutoSize = true;
        verifyEmailLink.Location = new Point(3, 457);
        verifyEmailLink.Name = "verifyEmailLink";
        verifyEmailLink.Size = new Size(70, 15);
        verifyEmailLink.TabIndex = 11;
        verifyEmailLink.TabStop = true;
        verifyEmailLink.Text = "Verify email";
        //
        // busyProgressBar
        //
        busyProgressBar.Location = new Point(3, 492);
        busyProgressBar.Name = "busyProgressBar";
        busyProgressBar.Size = new Size(400, 8);
        busyProgressBar.Style = ProgressBarStyle.Marquee;
        busyProgressBar.TabIndex = 12;
        busyProgressBar.Visible = false;
        //
        // LoginView
        //
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(formPanel);
        Name = "LoginView";
        Size = new Size(960, 640);
        formPanel.ResumeLayout(false);
        formPanel.PerformLayout();
        ResumeLayout(false);
    }
}
