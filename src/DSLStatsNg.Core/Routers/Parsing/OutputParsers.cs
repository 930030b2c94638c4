/*
 * Turns raw router text output into numbers and strings and writes them into a shared
 * ParsedRouterData. ParseNumber is the base: it takes the first signed decimal in a string,
 * treating ',' like '.', and ParseLong, ParsePair and the band-row code all go through it. Each
 * Parse* method scans an output line by line for its own labels and touches only the fields it
 * recognises, so several can fill the same data object, one per command output.
 */
using System.Text.RegularExpressions;

namespace DSLStatsNg.Core.Routers.Parsing;

public static partial class OutputParsers
{
    [GeneratedRegex(@"[-+]?\d+(?:[.,]\d+)?")]
    private static partial Regex NumberRegex();

    public static double? ParseNumber(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Only the first number counts, and a comma becomes a point so invariant-culture parsing
        // accepts it, e.g. "SNR: 12,5 dB" gives 12.5; no match gives null.
        var match = NumberRegex().Match(text);
        return match.Success && double.TryParse(
            match.Value.Replace(',', '.'),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Rounds half away from zero: 2.5 gives 3 and -2.5 gives -3.
    /// </summary>
    public static long? ParseLong(string text)
        => ParseNumber(text) is { } value ? (long)Math.Round(value, MidpointRounding.AwayFromZero) : null;

    public static (double? First, double? Second) ParsePair(string line, bool afterEquals = false)
    {
        var value = line;
        // With afterEquals, digits in the label before the first '=' are skipped, e.g. "B0 = 10
        // 20" gives (10, 20) rather than (0, 10); with no '=', the whole line is searched.
        if (afterEquals)
        {
            var equals = value.IndexOf('=');
            if (equals >= 0)
            {
                value = value[(equals + 1)..];
            }
        }

        var matches = NumberRegex().Matches(value);
        if (matches.Count == 0)
        {
            return (null, null);
        }

        return (
            ParseNumber(matches[0].Value),
            matches.Count > 1 ? ParseNumber(matches[1].Value) : null);
    }

    public static string? TextAfterColon(string line)
    {
        var colon = line.IndexOf(':');
        // A colon followed only by spaces yields an empty string, not null.
        return colon < 0 || colon == line.Length - 1 ? null : line[(colon + 1)..].Trim();
    }

    public static bool StartsWithAny(string line, params string[] prefixes) =>
        prefixes.Any(prefix => line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    public static bool ContainsAny(string line, params string[] values) =>
        values.Any(value => line.Contains(value, StringComparison.OrdinalIgnoreCase));

    public static void ParsePbParams(string output, ParsedRouterData data)
    {
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var values = ParseBandRow(line);
            if (values is null)
            {
                continue;
            }

            // Each row feeds only the first label in this order that it contains, and a later row
            // with the same label overwrites the earlier one.
            if (line.Contains("Line Attenuation", StringComparison.OrdinalIgnoreCase))
            {
                AssignBands(values, data.LineAttnUp, data.LineAttnDown);
            }
            else if (line.Contains("Signal Attenuation", StringComparison.OrdinalIgnoreCase))
            {
                AssignBands(values, data.SignalAttnUp, data.SignalAttnDown);
            }
            else if (line.Contains("SNR Margin", StringComparison.OrdinalIgnoreCase) ||
                     line.Contains("SNRM", StringComparison.OrdinalIgnoreCase))
            {
                AssignBands(values, data.SnrmUpBands, data.SnrmDownBands);
            }
            else if (line.Contains("TX Power", StringComparison.OrdinalIgnoreCase))
            {
                AssignBands(values, data.TxPowerUpBands, data.TxPowerDownBands);
            }
        }
    }

    private static double?[]? ParseBandRow(string line)
    {
        if (!StartsWithAny(
                line.TrimStart(),
                "Line Attenuation",
                "Signal Attenuation",
                "SNR Margin",
                "SNRM",
                "TX Power"))
        {
            return null;
        }

        var value = TextAfterColon(line);
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Split on spaces only and capped at seven values, e.g. "SNR Margin: 6.1 5.9 N/A 7.0 9.8
        // 10.1 11.2" gives [6.1, 5.9, 0, 7.0, 9.8, 10.1, 11.2], since N/A is stored as 0; missing
        // or unparseable tokens stay null.
        var parts = value.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var result = new double?[7];
        for (var i = 0; i < Math.Min(parts.Length, 7); i++)
        {
            result[i] = parts[i].Equals("N/A", StringComparison.OrdinalIgnoreCase)
                ? 0
                : ParseNumber(parts[i]);
        }

        return result;
    }

    /// <summary>
    /// Upstream takes entries from index 0 and downstream from index 4 regardless of upstream
    /// length, so with the 4 and 3 slot arrays all seven are used; because rows always have seven
    /// slots, a short row writes null into the bands it lacks.
    /// </summary>
    private static void AssignBands(double?[] values, double?[] upstream, double?[] downstream)
    {
        for (var i = 0; i < upstream.Length && i < values.Length; i++)
        {
            upstream[i] = values[i];
        }

        for (var i = 0; i < downstream.Length && i + 4 < values.Length; i++)
        {
            downstream[i] = values[i + 4];
        }
    }

    public static void ParseLinediag(string output, ParsedRouterData data)
    {
        // Reads only the first 21 lines and stops at the first SATN line even if it has no number;
        // the first value after '=' is downstream, the second upstream, and nothing changes when
        // the first is missing.
        foreach (var raw in output.Split('\n').Take(21))
        {
            var line = raw.Trim();
            if (!line.StartsWith("SATN", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var (down, up) = ParsePair(line, afterEquals: true);
            if (down is not null)
            {
                data.SatnDown = down;
                data.SatnUp = up;
            }

            break;
        }
    }

    public static void ParseVectoring(string output, ParsedRouterData data)
    {
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            if (!line.Contains("Vectoring state", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // No colon means no number; 0 to 5 become "V" plus the truncated integer, e.g. 2.7
            // gives "V2", and any other value leaves the field as it was.
            var value = ParseNumber(TextAfterColon(line) ?? string.Empty);
            if (value is >= 0 and <= 5)
            {
                data.VectoringState = $"V{(int)value.Value}";
            }

            break;
        }
    }

    public static void ParseVendor(string output, ParsedRouterData data)
    {
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            // Every Vendor Id line overwrites DslamVendor, so the last one wins, while Firmware
            // comes from the first Version line that yields text.
            if (line.StartsWith("Vendor Id", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("Vendor ID", StringComparison.OrdinalIgnoreCase))
            {
                data.DslamVendor = TextAfterColon(line);
            }
            else if (line.StartsWith("Version", StringComparison.OrdinalIgnoreCase) && data.Firmware is null)
            {
                data.Firmware = TextAfterColon(line);
            }
        }
    }
}
