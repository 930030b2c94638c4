using System.Text;
using System.Text.Json;
using DSLStatsNg.Core.Config;

namespace DSLStatsNg.Core.Upload;

/// <summary>
/// The outcome of an upload or a check. Error holds the site's message or the exception's when
/// Success is false.
/// </summary>
public sealed record UploadResult(bool Success, int Imported = 0, int Skipped = 0, string? Error = null, string? Message = null);

/// <summary>
/// Talks to the statistics site at Upload.Url: POST api/upload takes Stats.log lines as plain text
/// and GET api/check tells whether the key is accepted. The key goes in the X-Upload-Key header, and
/// the site answers JSON with imported, skipped, message or error.
/// </summary>
public sealed class StatsUploader
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly string _userAgent;

    public StatsUploader(string userAgent) => _userAgent = userAgent;

    public Task<UploadResult> UploadAsync(UploadConfig upload, IReadOnlyList<string> lines, CancellationToken cancellationToken) =>
        SendAsync(upload, HttpMethod.Post, "api/upload",
            new StringContent(string.Join('\n', lines) + "\n", Encoding.UTF8, "text/plain"), cancellationToken);

    public Task<UploadResult> CheckAsync(UploadConfig upload, CancellationToken cancellationToken) =>
        SendAsync(upload, HttpMethod.Get, "api/check", null, cancellationToken);

    private async Task<UploadResult> SendAsync(
        UploadConfig upload, HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(method, new Uri(new Uri(upload.Url.TrimEnd('/') + "/"), path));
            request.Content = content;
            request.Headers.TryAddWithoutValidation("User-Agent", _userAgent);
            request.Headers.Add("X-Upload-Key", upload.UploadKey);
            using var response = await Http.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            JsonElement json = default;
            try
            {
                json = JsonDocument.Parse(body).RootElement;
            }
            catch (JsonException)
            {
            }

            string? Text(string name) =>
                json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var value) ? value.ToString() : null;
            int Count(string name) => int.TryParse(Text(name), out var count) ? count : 0;

            return response.IsSuccessStatusCode
                ? new UploadResult(true, Count("imported"), Count("skipped"), Message: Text("message"))
                : new UploadResult(false, Error: Text("error") ?? $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}: {body}".Trim());
        }
        // A cancelled call propagates; a timed-out one is a failed upload.
        catch (Exception ex) when (ex is HttpRequestException or UriFormatException ||
                                   (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return new UploadResult(false, Error: ex.Message);
        }
    }
}
