/*
 * Numbers the setup guide's phases from 1 to 10 and the new-filing wizard's phases from 0 to 2;
 * each enum ends at Complete.
 */
namespace SELSAREN.Desktop.Services.CaSetup;

public enum CaSetupPhase
{
    Intro = 1,
    FilingType = 2,
    Workflow = 3,
    WorkflowStep = 4,
    AddNewPrompt = 5,
    AddNewFiling = 6,
    AddNewSteps = 7,
    DocumentsRoot = 8,
    Keywords = 9,
    Complete = 10
}

/// <summary>Wizard phases for "Add New Filing Type".</summary>
public enum NewFilingTypeWizardPhase
{
    Filing = 0,
    Steps = 1,
    Complete = 2
}
