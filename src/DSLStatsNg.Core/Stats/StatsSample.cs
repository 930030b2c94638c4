using System.Globalization;

namespace DSLStatsNg.Core.Stats;

/// <summary>
/// One Stats.log line: the StatsFields.Count fields in number order, separated by commas. Fields 1
/// and 2 hold the local date and time of Timestamp; numbers use the invariant culture and a null
/// field is written empty.
/// </summary>
public sealed class StatsSample
{
    private const char Separator = ',';
    private const string DateFormat = "yyyy-MM-dd";
    private const string TimeFormat = "HH:mm:ss";

    private readonly string?[] _values = new string?[StatsFields.Count];

    public DateTime Timestamp { get; set; }

    public void Set(int field, string? value) => _values[field - 1] = value;

    /// <summary>
    /// Rounds to the given decimals; NaN is stored as null.
    /// </summary>
    public void SetNumber(int field, double? value, int decimals) =>
        Set(field, value is { } number && !double.IsNaN(number)
            ? Math.Round(number, decimals, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)
            : null);

    public void SetInt(int field, double? value) => SetNumber(field, value, 0);

    /// <summary>
    /// Fields 1 and 2 always read the date and time of Timestamp.
    /// </summary>
    public string? Get(int field) => field switch
    {
        1 => Timestamp.ToString(DateFormat, CultureInfo.InvariantCulture),
        2 => Timestamp.ToString(TimeFormat, CultureInfo.InvariantCulture),
        _ => _values[field - 1]
    };

    public override string ToString() =>
        string.Join(Separator, Enumerable.Range(1, StatsFields.Count).Select(Get));

    /// <summary>
    /// Reads back a line written by ToString; false for a line with another field count or an
    /// unreadable date or time.
    /// </summary>
    public static bool TryParse(string line, out StatsSample sample)
    {
        sample = new StatsSample();
        var parts = line.TrimEnd('\r', '\n').Split(Separator);
        if (parts.Length != StatsFields.Count ||
            !DateTime.TryParseExact($"{parts[0]} {parts[1]}", $"{DateFormat} {TimeFormat}",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var timestamp))
        {
            return false;
        }

        sample.Timestamp = timestamp;
        for (var i = 2; i < parts.Length; i++)
        {
            sample._values[i] = parts[i].Length == 0 ? null : parts[i];
        }

        return true;
    }
}
