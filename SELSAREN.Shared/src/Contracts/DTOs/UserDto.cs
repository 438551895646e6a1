namespace SELSAREN.Shared.Contracts.DTOs;

/// <summary>
/// The signed-in user as /auth/me returns it; ids are strings as in LoginResponse.
/// </summary>
public record UserDto
{
    public string? Id { get; init; }
    public string? OrganizationId { get; init; }
    public string Email { get; init; } = string.Empty;
    public string? FirstName { get; init; }
    public string? LastName { get; init; }
}
