/*
 * Numbers the ad-hoc compose wizard's three steps in order, from one.
 */
namespace SELSAREN.Desktop.ViewModels;

public enum AdHocComposeWizardStep
{
    File = 1,
    Body = 2,
    Preview = 3,
}
