/*
 * Lets a view try to handle a key combination and report whether it did.
 */
using System.Windows.Forms;

namespace SELSAREN.Desktop.Navigation;

public interface IKeyboardCommandsView
{
    bool TryProcessShortcut(Keys keyData);
}
