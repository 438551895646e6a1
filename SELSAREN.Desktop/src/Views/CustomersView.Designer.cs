namespace SELSAREN.Desktop.Views;

partial class CustomersView
{
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.Label titleLabel;
    private System.Windows.Forms.TextBox searchTextBox;
    private System.Windows.Forms.ComboBox statusFilterComboBox;
    private System.Windows.Forms.Button searchButton;
    private System.Windows.Forms.Button newButton;
    private System.Windows.Forms.Button openButton;
    private System.Windows.Forms.DataGridView customersGrid;
    private System.Windows.Forms.Label emptyLabel;
    private System.Windows.Forms.Label errorLabel;
    private System.Windows.Forms.ProgressBar busyProgressBar;
    private System.Windows.Forms.Label pagingStatusLabel;
    private System.Windows.Forms.Button pagingFirstButton;
    private System.Windows.Forms.Button pagingPrevButton;
    private System.Windows.Forms.Button pagingNextButton;
    private System.Windows.Forms.Button pagingLastButton;
    private System.Windows.Forms.ComboBox pageSizeComboBox;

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
        searchTextBox = new System.Windows.Forms.TextBox();
        statusFilterComboBox = new System.Windows.Forms.ComboBox();
        searchButton = new System.Windows.Forms.Button();
        newButton = new System.Windows.Forms.Button();
        openButton = new System.Windows.Forms.Button();
        customersGrid = new System.Windows.Forms.DataGridView();
        emptyLabel = new System.Windows.Forms.Label();
        errorLabel = new System.Windows.Forms.Label();
        busyProgressBar = new System.Windows.Forms.ProgressBar();
        pagingStatusLabel = new System.Windows.Forms.Label();
        pagingFirstButton = new System.Windows.Forms.Button();
        pagingPrevButton = new System.Windows.Forms.Button();
        pagingNextButton = new System.Windows.Forms.Button();
        pagingLastButton = new System.Windows.Forms.Button();
        pageSizeComboBox = new System.Windows.Forms.ComboBox();
        ((System.ComponentModel.ISupportInitialize)customersGrid).BeginInit();
        SuspendLayout();

        titleLabel.Text = "Customers";
        titleLabel.Font = new System.Drawing.Font("Segoe UI Semibold", 16f, System.Drawing.FontStyle.Bold);
        titleLabel.AutoSize = true;
        titleLabel.Location = new System.Drawing.Point(24, 20);

        searchTextBox.PlaceholderText = "Search name, mobile, email";
        searchTextBox.Location = new System.Drawing.Point(24, 64);
        searchTextBox.Size = new System.Drawing.Size(260, 23);

        statusFilterComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        statusFilterComboBox.Location = new System.Drawing.Point(296, 64);
        statusFilterComboBox.Size = new System.Drawing.Size(120, 23);

        searchButton.Text = "Search";
        searchButton.Location = new System.Drawing.Point(428, 62);
        searchButton.Size = new System.Drawing.Size(80, 28);

        newButton.Text = "New";
        newButton.Location = new System.Drawing.Point(520, 62);
        newButton.Size = new System.Drawing.Size(80, 28);

        openButton.Text = "Open";
        openButton.Location = new System.Drawing.Point(612, 62);
        openButton.Size = new System.Drawing.Size(80, 28);

        customersGrid.Location = new System.Drawing.Point(24, 108);
        customersGrid.Size = new System.Drawing.Size(680, 380);
        customersGrid.Anchor =
            System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left |
            System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Bottom;

        customersGrid.AllowUserToAddRows = false;
        customersGrid.AllowUserToDeleteRows = false;
        customersGrid.ReadOnly = true;
        customersGrid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
        customersGrid.MultiSelect = false;
        customersGrid.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
        customersGrid.RowHeadersVisible = false;

        pagingStatusLabel.AutoSize = true;
        pagingStatusLabel.Location = new System.Drawing.Point(24, 498);
        pagingStatusLabel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;

        pagingFirstButton.Text = "|<";
        pagingFirstButton.Location = new System.Drawing.Point(200, 494);
        pagingFirstButton.Size = new System.Drawing.Size(36, 28);
        pagingFirstButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;

        pagingPrevButton.Text = "<";
        pagingPrevButton.Location = new System.Drawing.Point(242, 494);
        pagingPrevButton.Size = new System.Drawing.Size(36, 28);
        pagingPrevButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;

        pagingNextButton.Text = ">";
        pagingNextButton.Location = new System.Drawing.Point(284, 494);
        pagingNextButton.Size = new System.Drawing.Size(36, 28);
        pagingNextButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;

        pagingLastButton.Text = ">|";
        pagingLastButton.Location = new System.Drawing.Point(326, 494);
        pagingLastButton.Size = new System.Drawing.Size(36, 28);
        pagingLastButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;

        pageSizeComboBox.Location = new System.Drawing.Point(380, 496);
        pageSizeComboBox.Size = new System.Drawing.Size(64, 23);
        pageSizeComboBox.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;

        emptyLabel.Text = "No customers yet. Import policies or add a customer.";
        emptyLabel.ForeColor = System.Drawing.SystemColors.GrayText;
        emptyLabel.AutoSize = true;
        emptyLabel.Location = new System.Drawing.Point(24, 108);
        emptyLabel.Visible = false;

        errorLabel.ForeColor = System.Drawing.Color.Firebrick;
        errorLabel.AutoSize = true;
        errorLabel.Location = new System.Drawing.Point(24, 530);
        errorLabel.Visible = false;
        errorLabel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;

        busyProgressBar.Location = new System.Drawing.Point(24, 552);
        busyProgressBar.Size = new System.Drawing.Size(220, 8);
        busyProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
        busyProgressBar.Visible = false;
        busyProgressBar.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;

        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        Controls.AddRange(new System.Windows.Forms.Control[] {
            busyProgressBar, errorLabel, emptyLabel, pageSizeComboBox,
            pagingLastButton, pagingNextButton, pagingPrevButton, pagingFirstButton, pagingStatusLabel,
            customersGrid, openButton, newButton, searchButton,
            statusFilterComboBox, searchTextBox, titleLabel
        });
        Name = "CustomersView";
        Size = new System.Drawing.Size(740, 580);
        Padding = new System.Windows.Forms.Padding(8);
        ((System.ComponentModel.ISupportInitialize)customersGrid).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
