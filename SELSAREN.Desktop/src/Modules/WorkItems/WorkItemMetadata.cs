/*
 * Holds policy details for one work item and round-trips them as JSON in camelCase, leaving out
 * null properties when writing and matching property names case-insensitively when reading.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SELSAREN.Desktop.Modules.WorkItems;

/// <summary>JSON body for <see cref="SELSAREN.Desktop.Infrastructure.Persistence.Entities.WorkItem.Metadata"/> on a policy work item.</summary>
public sealed class WorkItemMetadata
{
    public DateOnly? PolicyStartDate { get; set; }

    public string? PolicyStatus { get; set; }

    public string? PaymentFrequency { get; set; }

    public string? AgentReference { get; set; }

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true
    };

    public string ToJson() => JsonSerializer.Serialize(this, SerializerOptions);

    public static WorkItemMetadata FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new WorkItemMetadata();
        }

        // Blank input and a JSON literal null both yield an empty instance rather than null;
        // malformed JSON still makes the serializer throw.
        return JsonSerializer.Deserialize<WorkItemMetadata>(json, SerializerOptions) ?? new WorkItemMetadata();
    }
}
