using System.ComponentModel;

namespace SELSAREN.Desktop.Views;

/// <summary>
/// Binds ViewModel properties to WinForms controls through a single
/// <see cref="INotifyPropertyChanged.PropertyChanged"/> handler per binding instead of
/// control DataBindings, retaining reactive updates (e.g. validation messages shown after save).
/// </summary>
internal static class WinFormsViewBinding
{
    /// <summary>
    /// Label text reflects the ViewModel whenever one of the listed properties changes.
    /// </summary>
    public static void BindMessageLabel(
        Label label,
        INotifyPropertyChanged source,
        Func<string?> getMessage,
        Func<bool> hasMessage,
        params string[] propertyNames)
    {
        // Text and visibility change together so a hidden label never shows stale text.
        void Update()
        {
            label.Text = getMessage() ?? string.Empty;
            label.Visible = hasMessage();
        }

        // Runs once now so controls show the current state before any change event arrives.
        Update();
        // The handler is never removed; the source keeps the label alive as long as the source
        // lives.
        source.PropertyChanged += (_, e) =>
        {
            // A null PropertyName means "all properties changed", so it always refreshes.
            if (e.PropertyName is null || propertyNames.Contains(e.PropertyName))
                Update();
        };
    }

    /// <summary>Convenience overload for per-field ModelState errors.</summary>
    public static void BindFieldErrorLabel(
        Label label,
        INotifyPropertyChanged source,
        Func<string?> getError,
        string propertyName) =>
        BindMessageLabel(
            label,
            source,
            getError,
            () => !string.IsNullOrWhiteSpace(getError()),
            propertyName);

    public static void BindVisible(
        Control control,
        INotifyPropertyChanged source,
        Func<bool> getVisible,
        params string[] propertyNames)
    {
        void Update() => control.Visible = getVisible();

        Update();
        source.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is null || propertyNames.Contains(e.PropertyName))
                Update();
        };
    }

    public static void BindEnabled(
        Control control,
        INotifyPropertyChanged source,
        Func<bool> getEnabled,
        params string[] propertyNames)
    {
        void Update() => control.Enabled = getEnabled();

        Update();
        source.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is null || propertyNames.Contains(e.PropertyName))
                Update();
        };
    }

    /// <summary>
    /// Stops DataGridView from emitting unhandled "Cannot complete this action" dialogs
    /// when selection/binding transiently lands on an invalid row index during a list
    /// refresh. Pair with <see cref="ResetGridDataSource"/> after replacing a bound list.
    /// </summary>
    public static void ConfigureDataGrid(DataGridView grid)
    {
        ArgumentNullException.ThrowIfNull(grid);
        // Removing before adding keeps one handler even when this runs before each of many resets.
        grid.DataError -= HandleDataError;
        grid.DataError += HandleDataError;
    }

    /// <summary>
    /// Detaches the grid's <see cref="System.Windows.Forms.BindingContext"/> from the
    /// old list before assigning a replacement, which avoids PropertyDescriptor
    /// collision exceptions when observable collections are rebuilt repeatedly.
    /// </summary>
    public static void ResetGridDataSource(DataGridView grid, object? list)
    {
        ArgumentNullException.ThrowIfNull(grid);
        // The DataError handler is attached before the rebind, which is when stale row indexes
        // show up.
        ConfigureDataGrid(grid);
        try
        {
            grid.ClearSelection();
            grid.CurrentCell = null;
        }
        catch (Exception exception) when (
            exception is ArgumentOutOfRangeException or IndexOutOfRangeException or InvalidOperationException)
        {
            // Grid not yet bound — safe to ignore before the first data source assignment.
        }

        // Clearing to null first detaches the old list before a new BindingContext is made.
        grid.DataSource = null;
        // Cached currency managers keep PropertyDescriptors between assignments, which
        // triggers "already contains property" when the observable list instance is new.
        grid.BindingContext = new BindingContext();
        grid.DataSource = list;
    }

    private static void HandleDataError(object? sender, DataGridViewDataErrorEventArgs e)
    {
        // Selection or currency updates can briefly reference a stale row during
        // initial bind; suppress the runtime dialog and let the grid settle on the
        // next layout pass.
        e.ThrowException = false;
    }

    /// <summary>
    /// Picks the row whose bound item satisfies <paramref name="predicate"/>.
    /// Safe when the grid has no columns yet or the row index is stale — avoids
    /// unhandled "Cannot complete this action" dialogs from selection timing races.
    /// </summary>
    public static bool TrySelectBoundRow(DataGridView grid, Func<object?, bool> predicate)
    {
        ArgumentNullException.ThrowIfNull(grid);
        ArgumentNullException.ThrowIfNull(predicate);

        // With no columns, row cells cannot become current, so selection is skipped and false is
        // returned.
        if (grid.Rows.Count == 0 || grid.Columns.Count == 0)
            return false;

        foreach (DataGridViewRow row in grid.Rows)
        {
            // The new-row placeholder and unbound rows never reach the predicate.
            if (row.IsNewRow || row.DataBoundItem is null)
                continue;
            if (!predicate(row.DataBoundItem))
                continue;

            try
            {
                grid.ClearSelection();
                row.Selected = true;
                // The first visible cell becomes current; if all are hidden, the row is selected
                // but CurrentCell stays unchanged.
                DataGridViewCell? firstCell = row.Cells.Cast<DataGridViewCell>()
                    .FirstOrDefault(c => c.Visible);
                if (firstCell is not null)
                    grid.CurrentCell = firstCell;
                // Only the first matching row is selected.
                return true;
            }
            catch (Exception exception) when (
                exception is ArgumentOutOfRangeException or IndexOutOfRangeException or InvalidOperationException)
            {
                // Grid not ready to accept selection yet; retry on the next layout pass.
                return false;
            }
        }

        return false;
    }
}
