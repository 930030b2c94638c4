using DSLStatsNg.Core.Stats;
using DSLStatsNg.Core.Upload;

namespace DSLStatsNg.Agent.Commands;

/// <summary>
///     Stats.log content not yet uploaded.
/// </summary>
public sealed record PendingData(long Lines, long Bytes);

/// <summary>
///     Reads the data and log folders for <c>status</c> and <c>diagnose</c>.
/// </summary>
public static class Diagnostics
{
    /// <summary>
    ///     The Stats.log of the newest daily folder that has one, or null.
    /// </summary>
    public static string? GetLatestStatsLog(string dataDirectory) =>
        StatsLogReader.GetDailyFiles(dataDirectory).LastOrDefault();

    /// <summary>
    ///     The last non-empty line, or null for an empty file.
    /// </summary>
    public static string? GetLastLine(string path) => ReadLines(path).LastOrDefault(line => line.Trim().Length > 0);

    /// <summary>
    ///     Short text such as "45 s", "3 min", "2 h 5 min" or "1 d 3 h".
    /// </summary>
    public static string Humanize(TimeSpan span) => span switch
    {
        { TotalMinutes: < 1 } => $"{(int)span.TotalSeconds} s",
        { TotalHours: < 1 } => $"{(int)span.TotalMinutes} min",
        { TotalDays: < 1 } => $"{span.Hours} h {span.Minutes} min",
        _ => $"{(int)span.TotalDays} d {span.Hours} h"
    };

    /// <summary>
    ///     The lines and bytes past the upload position: the rest of the current file and every
    ///     later daily file.
    /// </summary>
    public static PendingData GetPending(string dataDirectory, UploadState state)
    {
        long lines = 0, bytes = 0;
        foreach (var path in StatsLogReader.GetDailyFiles(dataDirectory))
        {
            var order = string.CompareOrdinal(Path.GetRelativePath(dataDirectory, path), state.File);
            if (order < 0) continue;
            var content = File.ReadAllBytes(path);
            var start = order == 0 && state.Position <= content.Length ? (int)state.Position : 0;
            bytes += content.Length - start;
            lines += content.AsSpan(start).Count((byte)'\n');
        }

        return new PendingData(lines, bytes);
    }

    /// <summary>
    ///     The most recently written file in the log folder, or null.
    /// </summary>
    public static string? GetNewestLogFile(string logDirectory) => Directory.Exists(logDirectory)
        ? Directory.GetFiles(logDirectory).OrderBy(File.GetLastWriteTimeUtc).LastOrDefault()
        : null;

    /// <summary>
    ///     The last count lines of a file, which may still be open for writing.
    /// </summary>
    public static IReadOnlyList<string> Tail(string path, int count) => ReadLines(path).TakeLast(count).ToList();

    private static List<string> ReadLines(string path)
    {
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        var lines = new List<string>();
        while (reader.ReadLine() is { } line) lines.Add(line);
        return lines;
    }
}
