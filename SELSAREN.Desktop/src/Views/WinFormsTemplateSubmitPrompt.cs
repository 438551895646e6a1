/*
 * Implements ITemplateSubmitPrompt as three yes/no message boxes about a WhatsApp template that
 * already exists. Each box is shown through the injected dispatcher, so it runs on the UI thread
 * even when called from a background thread. Every method checks cancellation only before showing
 * its box, blocks until the user answers, and returns an already-completed task. Yes maps to true
 * and any other answer to false.
 */
using SELSAREN.Desktop.Services.Templates;

namespace SELSAREN.Desktop.Views;

internal sealed class WinFormsTemplateSubmitPrompt : ITemplateSubmitPrompt
{
    private readonly IUiDispatcher _dispatcher;

    public WinFormsTemplateSubmitPrompt(IUiDispatcher uiDispatcher)
    {
        _dispatcher = uiDispatcher;
    }

    public Task<bool> ConfirmReuseApprovedAsync(string metaName, string language, string? warning, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string message = $"A WhatsApp template named {metaName} ({language}) is already Approved.";
        // A blank or whitespace warning is skipped. Otherwise it sits between the status line and
        // the choices, separated by blank lines, for example "...is already Approved.", the
        // warning, then the Yes/No lines.
        if (!string.IsNullOrWhiteSpace(warning))
            message += Environment.NewLine + Environment.NewLine + warning;
        message += Environment.NewLine + Environment.NewLine
            + "Yes: Reuse this approved template" + Environment.NewLine
            + "No: Use a different code";
        // The box has no owner window, so it is parented by the system rather than by a specific
        // form.
        bool result = _dispatcher.Invoke(() => MessageBox.Show(
            message,
            "WhatsApp template already approved",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question) == DialogResult.Yes);
        return Task.FromResult(result);
    }

    public Task<bool> ConfirmDeletePendingAndResubmitAsync(string metaName, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        bool result = _dispatcher.Invoke(() => MessageBox.Show(
            $"WhatsApp cannot edit a template while it is in review. Delete the in-review template '{metaName}' and submit this new body?",
            "Template already in review",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning) == DialogResult.Yes);
        return Task.FromResult(result);
    }

    public Task<bool> ConfirmReusePausedAsync(string metaName, string status, CancellationToken cancellationToken = default)
    {
        // The status text is inserted as given, so the wording of the sentence depends on what the
        // caller passes.
        cancellationToken.ThrowIfCancellationRequested();
        bool result = _dispatcher.Invoke(() => MessageBox.Show(
            $"WhatsApp template '{metaName}' is {status}. Paused templates cannot be sent." +
            Environment.NewLine + Environment.NewLine +
            "Yes: Reuse this template (status Paused)" + Environment.NewLine +
            "No: Use a different code",
            "WhatsApp template paused",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning) == DialogResult.Yes);
        return Task.FromResult(result);
    }
}
