/*
 * Locates the per-day Stats.log files under a data folder and reads them incrementally. A caller
 * keeps a byte offset per file and passes it to ReadNewLines. That call returns only the whole
 * lines written since the offset, moves the offset past them, and reports the SHA-256 of the last
 * line through HashLine.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DSLStatsNg.Core.Stats;

public static class StatsLogReader
{
    /// <summary>
    /// Only the date part names the folder, in the same yyyy-MM-dd form that GetDailyFiles accepts.
    /// </summary>
    public static string GetDailyFolder(string dataDirectory, DateTime localDate) =>
        Path.Combine(dataDirectory, localDate.ToString("yyyy-MM-dd"));

    public static string GetFilePath(string dataDirectory, DateTime localDate) =>
        Path.Combine(GetDailyFolder(dataDirectory, localDate), "Stats.log");

    /// <summary>
    /// The Stats.log of every daily folder (named yyyy-MM-dd) that has one, oldest first. A missing
    /// data folder gives none.
    /// </summary>
    public static IReadOnlyList<string> GetDailyFiles(string dataDirectory) => Directory.Exists(dataDirectory)
        ? Directory.GetDirectories(dataDirectory)
            .Where(folder => DateTime.TryParseExact(Path.GetFileName(folder), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            .Order(StringComparer.Ordinal)
            .Select(folder => Path.Combine(folder, "Stats.log"))
            .Where(File.Exists)
            .ToList()
        : [];

    /// <summary>
    /// position is a byte offset into the file, and on return it points just past the last newline
    /// consumed. It resets to 0 when the file is missing or shorter than position, as happens after
    /// truncation or replacement.
    /// </summary>
    public static IReadOnlyList<string> ReadNewLines(string filePath, ref long position, out string? lastLineHash)
    {
        lastLineHash = null;
        if (!File.Exists(filePath))
        {
            position = 0;
            return [];
        }

        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        if (stream.Length < position) position = 0;
        if (stream.Length == position) return [];

        stream.Seek(position, SeekOrigin.Begin);
        var bytes = new byte[stream.Length - position];
        var totalRead = 0;
        // Read may return fewer bytes than requested, so the loop repeats until the buffer is full
        // or the stream ends early.
        while (totalRead < bytes.Length)
        {
            var readCount = stream.Read(bytes, totalRead, bytes.Length - totalRead);
            if (readCount == 0) break;
            totalRead += readCount;
        }

        // Only complete lines are consumed; a trailing line without a newline is read again on the next call.
        var lastNewline = Array.LastIndexOf(bytes, (byte)'\n', totalRead - 1, totalRead);
        if (lastNewline < 0) return [];

        // A newline byte never occurs inside a multi-byte UTF-8 sequence, so cutting the buffer
        // there splits no character, and position advances by bytes, not characters. For "a\r\nb",
        // position advances by 3, the result is ["a"], and "b" waits for the next call.
        var text = Encoding.UTF8.GetString(bytes, 0, lastNewline + 1);
        position += lastNewline + 1;

        // Blank lines are dropped but still count toward the new position.
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.TrimEnd('\r'))
            .Where(line => line.Length > 0)
            .ToList();
        if (lines.Count > 0) lastLineHash = HashLine(lines[^1]);
        return lines;
    }

    /// <summary>
    /// Uppercase hex of the SHA-256 of the line's UTF-8 bytes, 64 characters long.
    /// </summary>
    public static string HashLine(string line) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(line)));
}
