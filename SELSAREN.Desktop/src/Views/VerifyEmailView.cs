/*
 * Runs the email-verification screen as a thin user control over a view model: the email and token
 * boxes are two-way bound, labels and the progress bar follow view-model properties, and button or
 * link clicks run its commands. The token label, token box and Verify button stay hidden until
 * IsTokenEntryVisible turns true, and the default action switches from Resend to Verify at that
 * same moment. Navigation parameters go straight to the view model's ApplyParameter.
 */
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.ViewModels;

namespace SELSAREN.Desktop.Views;

public partial class VerifyEmailView : UserControl, INavigationAware, IDefaultActionView
{
    private readonly VerifyEmailViewModel _viewModel;

    public VerifyEmailView(VerifyEmailViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        // Must follow InitializeComponent, because every binding and handler attaches to controls
        // that InitializeComponent creates.
        WireViewModel();
    }

    /// <inheritdoc />
    public IButtonControl? DefaultAction => _viewModel.IsTokenEntryVisible ? verifyButton : resendButton;

    /// <inheritdoc />
    public void OnNavigatedTo(object? parameter) => _viewModel.ApplyParameter(parameter);

    private void WireViewModel()
    {
        // OnPropertyChanged writes each keystroke to the view model, so a command sees the current
        // text even while the box still has focus.
        emailTextBox.DataBindings.Add("Text", _viewModel, nameof(VerifyEmailViewModel.Email), false, DataSourceUpdateMode.OnPropertyChanged);
        tokenTextBox.DataBindings.Add("Text", _viewModel, nameof(VerifyEmailViewModel.Token), false, DataSourceUpdateMode.OnPropertyChanged);

        WinFormsViewBinding.BindFieldErrorLabel(
            emailErrorLabel,
            _viewModel,
            () => _viewModel.EmailError,
            nameof(VerifyEmailViewModel.EmailError));

        // Both property names are listed because the visibility test reads IsTokenEntryVisible as
        // well as TokenError, so a change to either must re-run it.
        WinFormsViewBinding.BindMessageLabel(
            tokenErrorLabel,
            _viewModel,
            () => _viewModel.TokenError,
            () => _viewModel.IsTokenEntryVisible && !string.IsNullOrWhiteSpace(_viewModel.TokenError),
            nameof(VerifyEmailViewModel.TokenError),
            nameof(VerifyEmailViewModel.IsTokenEntryVisible));

        WinFormsViewBinding.BindMessageLabel(
            errorLabel,
            _viewModel,
            () => _viewModel.ErrorMessage,
            () => _viewModel.HasErrorMessage,
            nameof(VerifyEmailViewModel.ErrorMessage),
            nameof(VerifyEmailViewModel.HasErrorMessage));

        WinFormsViewBinding.BindMessageLabel(
            infoLabel,
            _viewModel,
            () => _viewModel.InfoMessage,
            () => _viewModel.HasInfoMessage,
            nameof(VerifyEmailViewModel.InfoMessage),
            nameof(VerifyEmailViewModel.HasInfoMessage));

        WinFormsViewBinding.BindVisible(busyProgressBar, _viewModel, () => _viewModel.IsBusy, nameof(VerifyEmailViewModel.IsBusy));
        WinFormsViewBinding.BindVisible(tokenLabel, _viewModel, () => _viewModel.IsTokenEntryVisible, nameof(VerifyEmailViewModel.IsTokenEntryVisible));
        WinFormsViewBinding.BindVisible(tokenTextBox, _viewModel, () => _viewModel.IsTokenEntryVisible, nameof(VerifyEmailViewModel.IsTokenEntryVisible));
        WinFormsViewBinding.BindVisible(verifyButton, _viewModel, () => _viewModel.IsTokenEntryVisible, nameof(VerifyEmailViewModel.IsTokenEntryVisible));

        resendButton.Click += async (_, _) => await _viewModel.ResendCommand.ExecuteAsync(null);
        verifyButton.Click += async (_, _) => await _viewModel.VerifyCommand.ExecuteAsync(null);
        backLink.LinkClicked += (_, _) => _viewModel.BackToLoginCommand.Execute(null);

        // Re-applies the default action when the token step appears, so Verify replaces Resend.
        _viewModel.PropertyChanged += (_, e) =>
        {
            // A null property name means every property may have changed, so it is handled too.
            if (e.PropertyName is null or nameof(VerifyEmailViewModel.IsTokenEntryVisible))
            {
                DefaultActionBinder.Apply(this);
            }
        };
    }
}
