/*
 * Sends JSON requests through an injected HttpClient and turns every HTTP response into a Result.
 * Each verb method serializes the request with the shared options and awaits the response. It then
 * passes the response to ReadAsync and disposes it once the result is built. ReadAsync reads the
 * body as text and treats a successful empty-looking body as success with a default value.
 * Otherwise it deserializes the envelope and maps it through ApiEnvelopeMapper. When the body
 * cannot be parsed, the HTTP status decides between a default success and a status-based failure.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Api;

public static class PlatformApiJson
{
    /// <summary>
    /// The request side writes camelCase names, leaves out null properties and writes enums as
    /// camelCase strings. The read side ignores property case and still accepts enums sent as
    /// integers. BearerTokenHandler posts its refresh call with these same options.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };
}

public sealed class PlatformApiClient
{
    private readonly HttpClient _httpClient;

    public PlatformApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<Result<TResponse>> PutAsync<TRequest, TResponse>(string relativeUrl, TRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync(relativeUrl, request, PlatformApiJson.Options, cancellationToken);
        return await ReadAsync<TResponse>(response, cancellationToken);
    }

    public async Task<Result<TResponse>> PostAsync<TRequest, TResponse>(string relativeUrl, TRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(relativeUrl, request, PlatformApiJson.Options, cancellationToken);
        return await ReadAsync<TResponse>(response, cancellationToken);
    }

    public async Task<Result> PostEmptyAsync<TRequest>(string relativeUrl, TRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(relativeUrl, request, PlatformApiJson.Options, cancellationToken);
        // The body is read as an object envelope, so any returned value is discarded and only
        // success or error survives.
        var result = await ReadAsync<object>(response, cancellationToken);
        return result.IsSuccess ? Result.Success() : Result.Failure(result.Error);
    }

    public async Task<Result<TResponse>> GetAsync<TResponse>(string relativeUrl, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(relativeUrl, cancellationToken);
        return await ReadAsync<TResponse>(response, cancellationToken);
    }

    public async Task<Result<TResponse>> SendAsync<TResponse>(HttpRequestMessage request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        return await ReadAsync<TResponse>(response, cancellationToken);
    }

    private static async Task<Result<TResponse>> ReadAsync<TResponse>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var raw = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync(cancellationToken);

        // Checked before any parsing. A 2xx response with 204, a blank body, "null" or "{}"
        // returns success with default(TResponse) and never reaches the deserializer.
        if (IsSuccessfulEmptyBody(response, raw))
            return Result.Success<TResponse>(default!);

        try
        {
            // Only non-success statuses get here with a blank body, because successful blank
            // bodies already returned. Example: an empty 403 becomes an Authorization failure.
            if (string.IsNullOrWhiteSpace(raw))
                return ApiEnvelopeMapper.UnexpectedResponse<TResponse>(response.StatusCode);

            var envelope = JsonSerializer.Deserialize<ApiEnvelope<TResponse>>(raw, PlatformApiJson.Options);
            // A non-success body of "null" deserializes to null and lands in the failure branch.
            if (envelope == null)
                return response.IsSuccessStatusCode
                    ? Result.Success<TResponse>(default!)
                    : ApiEnvelopeMapper.UnexpectedResponse<TResponse>(response.StatusCode);

            return ApiEnvelopeMapper.ToResult(envelope);
        }
        catch (JsonException)
        {
            return response.IsSuccessStatusCode
                ? Result.Success<TResponse>(default!)
                : ApiEnvelopeMapper.UnexpectedResponse<TResponse>(response.StatusCode);
        }
        catch (NotSupportedException)
        {
            return response.IsSuccessStatusCode
                ? Result.Success<TResponse>(default!)
                : ApiEnvelopeMapper.UnexpectedResponse<TResponse>(response.StatusCode);
        }
    }

    /// <summary>
    /// Example: a 200 whose body is " null " is trimmed and matches. A 400 with an empty body does
    /// not match, because the status must be successful.
    /// </summary>
    private static bool IsSuccessfulEmptyBody(HttpResponseMessage response, string raw)
        => response.IsSuccessStatusCode &&
           (response.StatusCode == HttpStatusCode.NoContent ||
            string.IsNullOrWhiteSpace(raw) ||
            string.Equals(raw.Trim(), "null", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(raw.Trim(), "{}", StringComparison.Ordinal));
}
