namespace SELSAREN.Desktop.Navigation;

/// <summary>
/// Binds the host <see cref="Form"/> AcceptButton / CancelButton from the view's own
/// <see cref="IDefaultActionView"/> / <see cref="ICancelActionView"/>, so every screen gets
/// Enter / Esc wired from one place. Idempotent.
/// </summary>
public static class DefaultActionBinder
{
    /// <summary>
    /// Safe to call on every navigation: the buttons are reassigned each time, and a view without
    /// the interface sets them to null, so Enter and Esc never keep the previous screen's buttons.
    /// </summary>
    public static void Apply(Control view)
    {
        ArgumentNullException.ThrowIfNull(view);
        var form = view.FindForm();
        // A view that is not yet parented to a form has nothing to bind, so the call does nothing.
        if (form is null)
        {
            return;
        }

        form.AcceptButton = (view as IDefaultActionView)?.DefaultAction;
        form.CancelButton = (view as ICancelActionView)?.CancelAction;
    }
}
