using System.Text.Json;

namespace DSLStatsNg.Core.Upload;

/// <summary>
/// How far the Stats.log files have been uploaded, and how the last attempts went. File is the
/// daily Stats.log relative to the data folder; Position is its byte offset.
/// </summary>
public sealed class UploadState
{
    public DateTime? LastSuccessUtc { get; set; }
    public int ConsecutiveFailures { get; set; }
    public DateTime? NextAttemptUtc { get; set; }
    public string? LastError { get; set; }
    public string? File { get; set; }
    public long Position { get; set; }
    public string? LastLineHash { get; set; }
}

/// <summary>
/// Keeps the UploadState in upload-state.json in the data folder.
/// </summary>
public sealed class UploadStateStore
{
    public const string FileName = "upload-state.json";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _path;

    private UploadStateStore(string path, UploadState state)
    {
        _path = path;
        State = state;
    }

    public UploadState State { get; }

    /// <summary>
    /// A missing file gives a new state; nothing is written until Save.
    /// </summary>
    public static UploadStateStore Load(string dataDirectory)
    {
        var path = Path.Combine(dataDirectory, FileName);
        var state = File.Exists(path)
            ? JsonSerializer.Deserialize<UploadState>(File.ReadAllText(path), JsonOptions) ?? new UploadState()
            : new UploadState();
        return new UploadStateStore(path, state);
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(State, JsonOptions));
    }
}
