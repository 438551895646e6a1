using System.Windows.Forms;

namespace SELSAREN.Desktop.Navigation;

/// <summary>Views that support a default "Go" button (Enter key trigger).</summary>
public interface IDefaultActionView
{
    /// <summary>
    /// Button the host triggers when the user presses Enter.
    /// </summary>
    IButtonControl DefaultAction { get; }
}
