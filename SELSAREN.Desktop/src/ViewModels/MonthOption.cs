namespace SELSAREN.Desktop.ViewModels;

/// <summary>
/// A month for the deadline pickers. Properties, not tuple fields, so combo boxes can bind
/// DisplayMember and ValueMember to them by name.
/// </summary>
public sealed record MonthOption(int Value, string Label);
