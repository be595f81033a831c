using System.Text;

namespace QuameRix.Core;

/// <summary>
/// Posts telemetry json over the caller's <see cref="HttpClient" /> and gives back the status
/// code, or null when the request fails.
/// </summary>
public sealed class HttpTelemetryTransport : ITelemetryTransport
{
    private readonly HttpClient http;

    public HttpTelemetryTransport(HttpClient http) => this.http = http;

    public async Task<int?> PostAsync(Uri endpoint, string json, CancellationToken cancel = default)
    {
        try
        {
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(endpoint, content, cancel).ConfigureAwait(false);
            return (int)response.StatusCode;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }
}
