/*
 * Shows one customer's editable fields, bound two-way to the CustomerDetailViewModel passed to the
 * constructor. The designer controls are built first and WireViewModel then attaches bindings,
 * error labels, the busy bar and button handlers to them. The Save and Cancel buttons also serve
 * as the host's default, cancel and keyboard-shortcut actions.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.ViewModels;

namespace SELSAREN.Desktop.Views;

public partial class CustomerDetailView : UserControl, INavigationAware, IDefaultActionView, ICancelActionView, IKeyboardCommandsView
{
    private readonly CustomerDetailViewModel _viewModel;

    public CustomerDetailView(CustomerDetailViewModel viewModel)
    {
        _viewModel = viewModel;

        InitializeComponent();
        // The ampersand makes S an Alt mnemonic. This runs after InitializeComponent, which would
        // otherwise overwrite it with the plain designer text.
        saveButton.Text = "&Save";
        cancelButton.Text = "&Cancel";
        WireViewModel();
        WinFormsTabOrder.ApplyVisualOrder(this);
    }

    public IButtonControl? DefaultAction => saveButton;

    public IButtonControl? CancelAction => cancelButton;

    public bool TryProcessShortcut(Keys keyData)
    {
        return KeyboardCommands.TrySave(keyData, saveButton);
    }

    public void OnNavigatedTo(object? parameter)
    {
        // The returned task is discarded, so this returns without waiting for the view model to
        // finish applying the parameter.
        _viewModel.ApplyParameterAsync(parameter);
    }

    private void WireViewModel()
    {
        titleLabel.DataBindings.Add("Text", _viewModel, nameof(CustomerDetailViewModel.PageTitle), false, DataSourceUpdateMode.OnPropertyChanged);

        // OnPropertyChanged writes each keystroke into the view model rather than waiting for
        // focus to leave the box, so the view model already holds the typed text when Save is
        // clicked.
        nameTextBox.DataBindings.Add("Text", _viewModel, nameof(CustomerDetailViewModel.DisplayName), false, DataSourceUpdateMode.OnPropertyChanged);
        mobileTextBox.DataBindings.Add("Text", _viewModel, nameof(CustomerDetailViewModel.MobileNumber), false, DataSourceUpdateMode.OnPropertyChanged);
        emailTextBox.DataBindings.Add("Text", _viewModel, nameof(CustomerDetailViewModel.Email), false, DataSourceUpdateMode.OnPropertyChanged);
        languageTextBox.DataBindings.Add("Text", _viewModel, nameof(CustomerDetailViewModel.PreferredLanguage), false, DataSourceUpdateMode.OnPropertyChanged);

        // Items are set before the SelectedItem binding so the bound Status can match an entry.
        // ToList copies the options, so later changes to StatusOptions do not reach the list.
        statusComboBox.DataSource = _viewModel.StatusOptions.ToList();
        statusComboBox.DataBindings.Add("SelectedItem", _viewModel, nameof(CustomerDetailViewModel.Status), false, DataSourceUpdateMode.OnPropertyChanged);

        WinFormsViewBinding.BindFieldErrorLabel(
            nameErrorLabel,
            _viewModel,
            () => _viewModel.DisplayNameError,
            nameof(CustomerDetailViewModel.DisplayNameError));
        WinFormsViewBinding.BindFieldErrorLabel(
            mobileErrorLabel,
            _viewModel,
            () => _viewModel.MobileNumberError,
            nameof(CustomerDetailViewModel.MobileNumberError));
        WinFormsViewBinding.BindFieldErrorLabel(
            emailErrorLabel,
            _viewModel,
            () => _viewModel.EmailError,
            nameof(CustomerDetailViewModel.EmailError));

        WinFormsViewBinding.BindMessageLabel(
            errorLabel,
            _viewModel,
            () => _viewModel.ErrorMessage,
            () => _viewModel.HasErrorMessage,
            nameof(CustomerDetailViewModel.ErrorMessage),
            nameof(CustomerDetailViewModel.HasErrorMessage));

        WinFormsViewBinding.BindVisible(busyProgressBar, _viewModel, () => _viewModel.IsBusy, nameof(CustomerDetailViewModel.IsBusy));

        saveButton.Click += async (_, _) => await _viewModel.SaveCommand.ExecuteAsync(null);
        cancelButton.Click += (_, _) => _viewModel.CancelCommand.Execute(null);
    }
}
