namespace SELSAREN.Desktop.Services.Ops;

/// <summary>
/// One attention chip on Home: a stable code, the text shown, and where its button leads.
/// </summary>
public sealed class OpsHealthItem
{
    public string Code { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public OpsHealthAction Action { get; init; }

    /// <summary>
    /// True when the chip has a button to press.
    /// </summary>
    public bool IsActive => Action != OpsHealthAction.None;

    public override string ToString() => Message;
}
