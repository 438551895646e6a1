namespace SELSAREN.Desktop.Navigation;

/// <summary>
/// Window-level shortcut policy (Ctrl+S save / Ctrl+N new / Ctrl+F search) as pure,
/// Form-free predicates so the "never steal a key the user is typing" rules are unit-testable
/// without a Form.
/// </summary>
public static class KeyboardCommands
{
    /// <summary>True for a multiline text box, where the user is typing free text.</summary>
    public static bool IsTypingInMultiline(Control? focused) =>
        focused is TextBox { Multiline: true };

    /// <summary>
    /// Save fires even inside a multiline text box, because Ctrl+S adds no text there. A disabled
    /// or hidden button leaves the key unhandled.
    /// </summary>
    public static bool TrySave(Keys keyData, IButtonControl? button)
    {
        // Exact Ctrl+S only — not Ctrl+Shift+S.
        if (keyData != (Keys.Control | Keys.S) || button is not Control { Enabled: true, Visible: true })
        {
            return false;
        }

        button.PerformClick();
        return true;
    }

    /// <summary>
    /// Ctrl+N is passed through while a multiline box has focus, so the shortcut does not take over
    /// a key the user is typing with.
    /// </summary>
    public static bool TryNew(Keys keyData, Control? focused, IButtonControl? button)
    {
        if (keyData != (Keys.Control | Keys.N) || IsTypingInMultiline(focused)
            || button is not Control { Enabled: true, Visible: true })
        {
            return false;
        }

        button.PerformClick();
        return true;
    }

    /// <summary>
    /// Returning false leaves the key for normal handling when there is no usable search box or the
    /// user is typing multiline text.
    /// </summary>
    public static bool TryFocusSearch(Keys keyData, Control? focused, Control? searchBox)
    {
        if (keyData != (Keys.Control | Keys.F) || IsTypingInMultiline(focused) || searchBox is null
            || searchBox is not { Enabled: true, Visible: true })
        {
            return false;
        }

        searchBox.Focus();
        if (searchBox is TextBox textBox)
        {
            textBox.SelectAll();   // ready to retype, like a browser's Ctrl+F
        }

        return true;
    }
}
