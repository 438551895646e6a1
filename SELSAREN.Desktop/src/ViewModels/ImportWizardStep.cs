/*
 * Numbers the import wizard's five steps in order, starting at one.
 */
namespace SELSAREN.Desktop.ViewModels;

public enum ImportWizardStep
{
    Mode = 1,
    File = 2,
    Mapping = 3,
    Preview = 4,
    Summary = 5,
}
