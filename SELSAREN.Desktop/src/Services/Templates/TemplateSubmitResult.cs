using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Services.Templates;

/// <summary>
/// Outcome of a template create or update, carrying the user-facing text and UI hints for the form.
/// </summary>
public sealed class TemplateSubmitResult
{
    public required TemplateSubmitOutcome Outcome { get; init; }

    /// <summary>User-facing message for this operation (success or failure).</summary>
    public required string Message { get; init; }

    /// <summary>Non-blocking advisory once the template already persisted.</summary>
    public string? Warning { get; init; }

    /// <summary>
    /// Set when the form should move focus to the Code field.
    /// </summary>
    public bool ShouldFocusCode { get; init; }
}

/// <summary>
/// Template create/update request. Code is operator-supplied (no client-side
/// generation). Channel reuses the shared <see cref="CommunicationProvider"/> enum.
/// MetaCategory is one of MARKETING | UTILITY | AUTHENTICATION.
/// </summary>
public sealed class UpsertDesktopTemplateRequest
{
    /// <summary>Null for create, non-null for update.</summary>
    public Guid? Id { get; init; }

    public string Code { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    /// <summary>ISO 639-1 culture code.</summary>
    public string Language { get; init; } = "en";

    public string Content { get; init; } = string.Empty;

    /// <summary>
    /// Must be MARKETING, UTILITY or AUTHENTICATION; defaults to UTILITY.
    /// </summary>
    public string MetaCategory { get; init; } = "UTILITY";

    public CommunicationProvider Channel { get; init; } = CommunicationProvider.Telerivet;
}
