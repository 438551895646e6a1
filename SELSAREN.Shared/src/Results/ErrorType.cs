namespace SELSAREN.Shared.Results;

/// <summary>
/// Broad error categories. The values are implicit from 0, so inserting a member shifts every value
/// after it.
/// </summary>
public enum ErrorType
{
    Validation,
    Authentication,
    Authorization,
    NotFound,
    Conflict,
    Business,
    Configuration,
    Provider,
    System,
    /// <summary>
    /// A general failure that names no narrower category; the default for two-argument errors.
    /// </summary>
    Failure
}
