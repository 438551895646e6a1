/*
 * Contract for producing text, asynchronously, from a template or a content string and a read-only
 * map of named values.
 */
namespace SELSAREN.Shared.Abstractions.Communication;

public interface ITemplateRenderer
{
    Task<string> RenderAsync(
        string template,
        IReadOnlyDictionary<string, object> values,
        CancellationToken cancellationToken = default);

    Task<string> ReplaceVariablesAsync(
        string content,
        IReadOnlyDictionary<string, object> values,
        CancellationToken cancellationToken = default);
}
