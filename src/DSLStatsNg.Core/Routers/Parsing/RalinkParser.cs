/*
 * Builds a ParsedRouterData from one block of text output made of label-prefixed lines. Each
 * non-blank line is matched against a chain of case-insensitive prefixes, and each target field is
 * filled only while it is still null, so the first useful line for a label wins and later repeats
 * are ignored. Numeric pairs come from OutputParsers.ParsePair on the text after '=', and a line
 * whose pair has no first number leaves the field null for a later line to fill.
 */
namespace DSLStatsNg.Core.Routers.Parsing;

public static class RalinkParser
{
    public static ParsedRouterData Parse(string output)
    {
        var data = new ParsedRouterData();
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.TrimEnd('\r').Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // A Channel line gives upstream first and downstream second, the reverse of the other
            // pairs, e.g. "Channel = 1024 16000" sets up to 1024 and down to 16000; a Rate line is
            // only used while SpeedDownKbps is still null, so it cannot override a Channel line
            // that came first.
            if (line.StartsWith("Channel", StringComparison.OrdinalIgnoreCase) && data.SpeedDownKbps is null)
            {
                var (up, down) = OutputParsers.ParsePair(line, afterEquals: true);
                data.SpeedUpKbps = up;
                data.SpeedDownKbps = down;
            }
            else if (line.StartsWith("Mode", StringComparison.OrdinalIgnoreCase) && data.ConnectionMode is null)
            {
                // adsl2+ is tested before adsl2, and both before adsl, because the shorter names
                // are substrings of the longer ones; an unknown mode leaves the field null so a
                // later Mode line can try again.
                var mode = AfterColon(line) ?? string.Empty;
                data.ConnectionMode = mode.Contains("vdsl", StringComparison.OrdinalIgnoreCase) ? "VDSL2" :
                    mode.Contains("adsl2+", StringComparison.OrdinalIgnoreCase) ? "ADSL2+" :
                    mode.Contains("adsl2", StringComparison.OrdinalIgnoreCase) ? "ADSL2" :
                    mode.Contains("adsl", StringComparison.OrdinalIgnoreCase) ? "ADSL" : null;
            }
            else if (line.StartsWith("SNR", StringComparison.OrdinalIgnoreCase) && data.SnrmDown is null)
            {
                (data.SnrmDown, data.SnrmUp) = OutputParsers.ParsePair(line, afterEquals: true);
            }
            else if (line.StartsWith("Attn", StringComparison.OrdinalIgnoreCase) && data.AttnDown is null)
            {
                (data.AttnDown, data.AttnUp) = OutputParsers.ParsePair(line, afterEquals: true);
            }
            else if (line.StartsWith("Pwr", StringComparison.OrdinalIgnoreCase) && data.PowerDown is null)
            {
                (data.PowerDown, data.PowerUp) = OutputParsers.ParsePair(line, afterEquals: true);
            }
            else if (line.StartsWith("Max", StringComparison.OrdinalIgnoreCase) && data.MaxAttainDown is null)
            {
                (data.MaxAttainDown, data.MaxAttainUp) = OutputParsers.ParsePair(line, afterEquals: true);
            }
            else if (line.StartsWith("Rate", StringComparison.OrdinalIgnoreCase) && data.SpeedDownKbps is null)
            {
                (data.SpeedDownKbps, data.SpeedUpKbps) = OutputParsers.ParsePair(line, afterEquals: true);
            }
            else if (line.StartsWith("Depth", StringComparison.OrdinalIgnoreCase) && data.InterleaveB0Down is null)
            {
                (data.InterleaveB0Down, data.InterleaveB0Up) = OutputParsers.ParsePair(line, afterEquals: true);
            }
            else if (line.StartsWith("HEC", StringComparison.OrdinalIgnoreCase) && data.HecDown is null)
            {
                (data.HecDown, data.HecUp) = OutputParsers.ParsePair(line, afterEquals: true);
            }
            else if (line.StartsWith("ES", StringComparison.OrdinalIgnoreCase) && data.EsDown is null)
            {
                (data.EsDown, data.EsUp) = OutputParsers.ParsePair(line, afterEquals: true);
            }
            else if (line.StartsWith("CRC", StringComparison.OrdinalIgnoreCase) && data.CrcDown is null)
            {
                (data.CrcDown, data.CrcUp) = OutputParsers.ParsePair(line, afterEquals: true);
            }
            else if (line.StartsWith("FEC", StringComparison.OrdinalIgnoreCase) && data.FecDown is null)
            {
                (data.FecDown, data.FecUp) = OutputParsers.ParsePair(line, afterEquals: true);
            }
            else if (line.StartsWith("Status", StringComparison.OrdinalIgnoreCase) && data.Status is null)
            {
                // Keeps the trimmed text after the first colon, or null when there is none.
                data.Status = AfterColon(line);
            }
        }

        return data;
    }

    private static string? AfterColon(string line)
    {
        var colon = line.IndexOf(':');
        // Same rule as OutputParsers.TextAfterColon: null with no colon or a trailing colon.
        return colon < 0 || colon >= line.Length - 1 ? null : line[(colon + 1)..].Trim();
    }
}
