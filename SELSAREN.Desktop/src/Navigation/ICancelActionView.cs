using System.Windows.Forms;

namespace SELSAREN.Desktop.Navigation;

/// <summary>Views that support a cancel action.</summary>
public interface ICancelActionView
{
    /// <summary>
    /// Button the host triggers when the user cancels, typically on Escape.
    /// </summary>
    IButtonControl CancelAction { get; }
}
