using System.Windows.Forms.Layout;

namespace SELSAREN.Desktop.Views;

/// <summary>
/// Assigns TabIndex by visual layout order (top-left to bottom-right) so keyboard
/// navigation follows the screen instead of designer button order.
/// </summary>
public static class WinFormsTabOrder
{
    /// <summary>
    /// Call after InitializeComponent.
    /// </summary>
    public static void ApplyVisualOrder(Control root)
    {
        ArgumentNullException.ThrowIfNull(root);
        // Tab stops are disabled first, so labels still receive a TabIndex but are skipped by Tab.
        DisableChromeTabStops(root);
        OrderChildren(root);
    }

    /// <summary>
    /// Labels, progress bars and pictures are informational, so Tab does not stop at them.
    /// </summary>
    private static void DisableChromeTabStops(Control root)
    {
        foreach (Control control in EnumerateDescendants(root))
        {
            if (control is Label or ProgressBar or PictureBox)
                control.TabStop = false;
        }
    }

    private static void OrderChildren(Control parent)
    {
        // Sorted by Top then Left, so a control one pixel higher comes first even when it sits
        // further right. Ties keep the Controls order.
        List<Control> children = parent.Controls.Cast<Control>()
            .OrderBy(control => control.Top)
            .ThenBy(control => control.Left)
            .ToList();

        for (int index = 0; index < children.Count; index++)
        {
            // TabIndex is relative to the parent, so each container is numbered from 0 again.
            children[index].TabIndex = index;
            if (children[index].HasChildren)
                OrderChildren(children[index]);
        }
    }

    private static IEnumerable<Control> EnumerateDescendants(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (Control descendant in EnumerateDescendants(child))
                yield return descendant;
        }
    }
}
