// Stand-in for the statistics site that the agent uploads Stats.log lines to. It takes the lines
// with the upload key (X-Upload-Key header), refuses a wrong key with an error, imports each new
// sample into its store file and counts a sample it already holds (same date and time) or a
// malformed line as skipped. GET /api/check answers whether the key is accepted.
//
//   dotnet run --project stubs/UploadSite -- --urls http://127.0.0.1:5080 --key KEY [--store uploads.log]
using System.Globalization;

namespace UploadSite;

public static class UploadSiteServer
{
    private const int FieldCount = 141;

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var key = app.Configuration["key"] ?? throw new ArgumentException("--key is required");
        var store = Path.GetFullPath(app.Configuration["store"] ?? "uploads.log");
        var held = File.Exists(store) ? File.ReadLines(store).Select(SampleTime).OfType<string>().ToHashSet() : [];
        var gate = new object();

        bool KeyAccepted(HttpRequest request) => request.Headers["X-Upload-Key"] == key;
        IResult Refused() => Results.Json(new { error = "The upload key is not valid." }, statusCode: 401);

        app.MapGet("/api/check", (HttpRequest request) => KeyAccepted(request)
            ? Results.Json(new { message = $"Upload key accepted; {held.Count} samples held." })
            : Refused());

        app.MapPost("/api/upload", async (HttpRequest request) =>
        {
            if (!KeyAccepted(request)) return Refused();
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            int imported = 0, skipped = 0;
            lock (gate)
            {
                foreach (var line in body.Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line.Length > 0))
                {
                    if (SampleTime(line) is { } time && held.Add(time))
                    {
                        File.AppendAllText(store, line + "\n");
                        imported++;
                    }
                    else
                    {
                        skipped++;
                    }
                }
            }

            return Results.Json(new { imported, skipped });
        });
        return app;
    }

    /// <summary>
    /// The date and time that identify a sample, or null for a malformed line.
    /// </summary>
    private static string? SampleTime(string line)
    {
        var fields = line.Split(',');
        return fields.Length == FieldCount && DateTime.TryParseExact($"{fields[0]} {fields[1]}",
            "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
            ? $"{fields[0]} {fields[1]}"
            : null;
    }
}
