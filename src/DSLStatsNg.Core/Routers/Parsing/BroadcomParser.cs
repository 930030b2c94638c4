/*
 * Reads the plain-text line statistics from a Broadcom-style DSL modem and fills one
 * ParsedRouterData object. Each line is trimmed and tested against known label prefixes in a fixed
 * order, and the first branch that matches handles the line. Most fields are set only once,
 * through ??= or a null check, so the first matching line wins. Labels that repeat once per bearer
 * are counted so that the first occurrence goes to B0 and the second to B1. Small helpers pull out
 * the text after the colon and tokens from it, OutputParsers converts the down/up value pairs, and
 * FEC falls back to the RS corrected counts at the end.
 */
using System.Text.RegularExpressions;

namespace DSLStatsNg.Core.Routers.Parsing;

public static partial class BroadcomParser
{
    /// <summary>
    /// Captures a signed number after "Upstream rate =", and the decimal separator may be a dot or
    /// a comma. For example, "Upstream rate = 1234, Downstream rate = 5678" gives "1234" here and
    /// "5678" through DownstreamRateRegex.
    /// </summary>
    [GeneratedRegex(@"Upstream rate\s*=\s*([-+]?\d+(?:[.,]\d+)?)", RegexOptions.IgnoreCase)]
    private static partial Regex UpstreamRateRegex();

    [GeneratedRegex(@"Downstream rate\s*=\s*([-+]?\d+(?:[.,]\d+)?)", RegexOptions.IgnoreCase)]
    private static partial Regex DownstreamRateRegex();

    /// <summary>
    /// "Reason" is optional and any mix of colons and whitespace may come before the digits, so
    /// both "Retrain Reason: 5" and "Retrain 5" capture "5".
    /// </summary>
    [GeneratedRegex(@"Retrain\s*(?:Reason)?[:\s]+(\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex RetrainRegex();

    public static ParsedRouterData Parse(string output)
    {
        var data = new ParsedRouterData();
        // Splitting on '\n' alone still handles CRLF output, because each line has any trailing
        // '\r' removed before it is matched.
        var lines = output.Split('\n');
        // These flags make only the first "Max" line and the first rate line count. Later lines
        // with the same labels, such as a second bearer's rates, fall through to the branches
        // below.
        var maxSeen = false;
        var rateSeen = false;
        // These counters track repeated labels. The first occurrence fills the B0 fields, the
        // second fills the B1 fields, and any later ones are ignored.
        int ohfCount = 0, rsCorrCount = 0, rsUncorrCount = 0, inpCount = 0;
        int inpReinCount = 0, delayCount = 0, interleaveDepthCount = 0;

        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd('\r').Trim();
            if (line.Length == 0)
                continue;

            // --- Connection and training status ---
            if (StartsWith(line, "Status:"))
            {
                // "Training Status:" further down writes the same field, so whichever of the two
                // lines comes first sets Status.
                data.Status ??= FirstToken(AfterColon(line));
                continue;
            }

            // The null guard means a second "Retrain" line skips this branch and falls through to
            // the later tests. If the regex finds no digits, "0" is stored so that the reason
            // still counts as seen.
            if (line.StartsWith("Retrain", StringComparison.OrdinalIgnoreCase) && data.RetrainReason == null)
            {
                var match = RetrainRegex().Match(line);
                data.RetrainReason = match.Success ? match.Groups[1].Value : "0";
                continue;
            }

            if (StartsWith(line, "Mode:"))
            {
                data.ConnectionMode ??= FirstToken(AfterColon(line));
                continue;
            }

            if (StartsWith(line, "VDSL2 Profile:"))
            {
                // Keeps the first token that contains a digit. For example, "VDSL2 Profile:
                // Profile 17a" yields "17a".
                data.Profile ??= ProfileToken(AfterColon(line));
                continue;
            }

            if (StartsWith(line, "TPS-TC:"))
            {
                var value = AfterColon(line) ?? string.Empty;
                // PTM is tested before ATM, so a value that mentions both becomes "PTM". A missing
                // or unrecognised value becomes "Unknown", and that still sets the field, so later
                // lines cannot change it.
                data.TpsTc ??= value.Contains("PTM", StringComparison.OrdinalIgnoreCase) ? "PTM"
                    : value.Contains("ATM", StringComparison.OrdinalIgnoreCase) ? "ATM"
                    : "Unknown";
                continue;
            }

            if (StartsWith(line, "Trellis:"))
            {
                // Both directions come from the same line. For example, "Trellis: U:ON /D:OFF"
                // sets Up to "ON" and Down to "OFF".
                data.TrellisUp ??= DetectTrellis(line, 'U');
                data.TrellisDown ??= DetectTrellis(line, 'D');
                continue;
            }

            if (StartsWith(line, "Line Status:"))
            {
                data.LineStatus ??= AfterColon(line);
                continue;
            }

            if (StartsWith(line, "Training Status:"))
            {
                data.Status ??= FirstToken(AfterColon(line));
                continue;
            }

            if (StartsWith(line, "Link Power State:"))
            {
                data.LinkPowerState ??= FirstToken(AfterColon(line));
                continue;
            }

            // --- Speeds and noise margin ---
            if (!maxSeen && line.StartsWith("Max", StringComparison.OrdinalIgnoreCase) && line.Contains(':'))
            {
                data.MaxAttainUp = MatchRate(UpstreamRateRegex(), line);
                data.MaxAttainDown = MatchRate(DownstreamRateRegex(), line);
                maxSeen = true;
                continue;
            }

            // This test looks for "Upstream rate" anywhere in the line. The first "Max" line has
            // already been handled above, so the rate found here is the current sync speed.
            if (!rateSeen && line.Contains("Upstream rate", StringComparison.OrdinalIgnoreCase))
            {
                data.SpeedUpKbps = MatchRate(UpstreamRateRegex(), line);
                data.SpeedDownKbps = MatchRate(DownstreamRateRegex(), line);
                rateSeen = true;
                continue;
            }

            // This is the other layout, a "Rate" line that holds a down/up pair. It is used only
            // when no line containing "Upstream rate" came first.
            if (!rateSeen && line.StartsWith("Rate", StringComparison.OrdinalIgnoreCase))
            {
                var (down, up) = OutputParsers.ParsePair(line, true);
                data.SpeedDownKbps = down;
                data.SpeedUpKbps = up;
                rateSeen = true;
                continue;
            }

            // SnrmDown is the only guard, so the first SNR or Noise Margin line sets both
            // directions. Each value then passes through ClampSnrm.
            if (data.SnrmDown == null &&
                (line.StartsWith("SNR", StringComparison.OrdinalIgnoreCase) ||
                 line.StartsWith("Noise Margin", StringComparison.OrdinalIgnoreCase)))
            {
                var (down, up) = OutputParsers.ParsePair(line);
                data.SnrmDown = ClampSnrm(down);
                data.SnrmUp = ClampSnrm(up);
                continue;
            }

            if (data.AttnDown == null &&
                (line.StartsWith("Attn", StringComparison.OrdinalIgnoreCase) ||
                 line.StartsWith("Line Attenuation", StringComparison.OrdinalIgnoreCase) ||
                 line.StartsWith("Attenuation", StringComparison.OrdinalIgnoreCase)))
            {
                var (down, up) = OutputParsers.ParsePair(line);
                data.AttnDown = down;
                data.AttnUp = up;
                continue;
            }

            if (data.PowerDown == null &&
                (line.StartsWith("Pwr", StringComparison.OrdinalIgnoreCase) ||
                 line.StartsWith("Output Power", StringComparison.OrdinalIgnoreCase) ||
                 line.StartsWith("Transmit Power", StringComparison.OrdinalIgnoreCase)))
            {
                var (down, up) = OutputParsers.ParsePair(line);
                data.PowerDown = down;
                data.PowerUp = up;
                continue;
            }

            // --- Bearer parameters ---
            if (!line.StartsWith("Bearer", StringComparison.OrdinalIgnoreCase))
            {
                // Every branch in this block runs only for lines that do not start with "Bearer".
                // A "Bearer" line skips all of them and goes straight on to the next line.
                if (data.BDown == null && StartsWith(line, "B:"))
                {
                    (data.BDown, data.BUp) = OutputParsers.ParsePair(line);
                    continue;
                }

                if (data.MDown == null && StartsWith(line, "M:"))
                {
                    (data.MDown, data.MUp) = OutputParsers.ParsePair(line);
                    continue;
                }

                if (data.TDown == null && StartsWith(line, "T:"))
                {
                    (data.TDown, data.TUp) = OutputParsers.ParsePair(line);
                    continue;
                }

                if (data.RDown == null && StartsWith(line, "R:"))
                {
                    (data.RDown, data.RUp) = OutputParsers.ParsePair(line);
                    continue;
                }

                if (data.SDown == null && StartsWith(line, "S:"))
                {
                    (data.SDown, data.SUp) = OutputParsers.ParsePair(line);
                    continue;
                }

                if (data.LDown == null && StartsWith(line, "L:"))
                {
                    (data.LDown, data.LUp) = OutputParsers.ParsePair(line);
                    continue;
                }

                // Unlike B, M, T, R, S and L, the "D:" lines are counted on every occurrence. The
                // first fills the B0 interleave depth, the second fills B1, and any third one is
                // parsed but thrown away.
                if (StartsWith(line, "D:"))
                {
                    interleaveDepthCount++;
                    var (down, up) = OutputParsers.ParsePair(line);
                    if (interleaveDepthCount == 1)
                    {
                        data.InterleaveB0Down = down;
                        data.InterleaveB0Up = up;
                    }
                    else if (interleaveDepthCount == 2)
                    {
                        data.InterleaveB1Down = down;
                        data.InterleaveB1Up = up;
                    }
                    continue;
                }

                // --- G.INP queue and framing parameters ---
                if (data.RxQueueB0Down == null && (StartsWith(line, "RxQ:") || StartsWith(line, "RxQueue:")))
                {
                    // Finding any of the queue, framing or lookback lines sets HasGInp, even when
                    // ParsePair returns no numbers.
                    data.HasGInp = true;
                    (data.RxQueueB0Down, data.RxQueueB0Up) = OutputParsers.ParsePair(line);
                    continue;
                }

                if (data.TxQueueB0Down == null && (StartsWith(line, "TxQ:") || StartsWith(line, "TxQueue:")))
                {
                    data.HasGInp = true;
                    (data.TxQueueB0Down, data.TxQueueB0Up) = OutputParsers.ParsePair(line);
                    continue;
                }

                if (data.FramingB0Down == null && (StartsWith(line, "Framing:") || StartsWith(line, "G.INP Framing:")))
                {
                    data.HasGInp = true;
                    (data.FramingB0Down, data.FramingB0Up) = OutputParsers.ParsePair(line);
                    continue;
                }

                if (data.LookbackB0Down == null && (StartsWith(line, "Lookback:") || StartsWith(line, "G.INP lookback:")))
                {
                    data.HasGInp = true;
                    (data.LookbackB0Down, data.LookbackB0Up) = OutputParsers.ParsePair(line);
                    continue;
                }

                // --- Performance counters ---
                if (StartsWith(line, "SFErr:") || StartsWith(line, "OHFErr:"))
                {
                    // "SFErr:" and "OHFErr:" share the same fields and counter, so only the first
                    // such line is parsed. Any later line leaves the counter above 1 and assigns
                    // nothing.
                    if (data.OhErrDown == null)
                    {
                        ohfCount++;
                        if (ohfCount == 1)
                            (data.OhErrDown, data.OhErrUp) = OutputParsers.ParsePair(line);
                    }
                    continue;
                }

                if (StartsWith(line, "RSCorr:"))
                {
                    if (data.RsCorrDown == null)
                    {
                        rsCorrCount++;
                        if (rsCorrCount == 1)
                            (data.RsCorrDown, data.RsCorrUp) = OutputParsers.ParsePair(line);
                    }
                    continue;
                }

                if (StartsWith(line, "RSUnCorr:"))
                {
                    if (data.RsUncorrDown == null)
                    {
                        rsUncorrCount++;
                        if (rsUncorrCount == 1)
                            (data.RsUncorrDown, data.RsUncorrUp) = OutputParsers.ParsePair(line);
                    }
                    continue;
                }

                if (StartsWith(line, "HEC:"))
                {
                    if (data.HecDown == null)
                        (data.HecDown, data.HecUp) = OutputParsers.ParsePair(line);
                    continue;
                }

                if (StartsWith(line, "CRC:"))
                {
                    if (data.CrcDown == null)
                        (data.CrcDown, data.CrcUp) = OutputParsers.ParsePair(line);
                    continue;
                }

                if (StartsWith(line, "FEC:"))
                {
                    if (data.FecDown == null)
                        (data.FecDown, data.FecUp) = OutputParsers.ParsePair(line);
                    continue;
                }

                if (StartsWith(line, "ES:"))
                {
                    if (data.EsDown == null)
                        (data.EsDown, data.EsUp) = OutputParsers.ParsePair(line);
                    continue;
                }

                if (StartsWith(line, "SES:"))
                {
                    if (data.SesDown == null)
                        (data.SesDown, data.SesUp) = OutputParsers.ParsePair(line);
                    continue;
                }

                if (StartsWith(line, "UAS:"))
                {
                    if (data.UasDown == null)
                        (data.UasDown, data.UasUp) = OutputParsers.ParsePair(line);
                    continue;
                }

                if (StartsWith(line, "AS:"))
                {
                    // "AS:" is matched only after "UAS:" has been tested, although the prefixes
                    // cannot collide anyway. The value is a single number taken from the text
                    // after the colon, not a down/up pair.
                    if (data.AsSeconds == null)
                        data.AsSeconds = OutputParsers.ParseLong(AfterColon(line));
                    continue;
                }

                if (StartsWith(line, "INP:"))
                {
                    // Unlike the bearer fields above, INP, INPRein and delay lines are not
                    // null-guarded. Each occurrence is counted, and its position alone decides
                    // between B0 and B1.
                    inpCount++;
                    var (down, up) = OutputParsers.ParsePair(line);
                    if (inpCount == 1)
                    {
                        data.InpB0Down = down;
                        data.InpB0Up = up;
                    }
                    else if (inpCount == 2)
                    {
                        data.InpB1Down = down;
                        data.InpB1Up = up;
                    }
                    continue;
                }

                if (StartsWith(line, "INPRein:"))
                {
                    inpReinCount++;
                    var (down, up) = OutputParsers.ParsePair(line);
                    if (inpReinCount == 1)
                    {
                        data.InpReinB0Down = down;
                        data.InpReinB0Up = up;
                    }
                    else if (inpReinCount == 2)
                    {
                        data.InpReinB1Down = down;
                        data.InpReinB1Up = up;
                    }
                    continue;
                }

                if (StartsWith(line, "delay:"))
                {
                    delayCount++;
                    var (down, up) = OutputParsers.ParsePair(line);
                    if (delayCount == 1)
                    {
                        data.DelayB0Down = down;
                        data.DelayB0Up = up;
                    }
                    else if (delayCount == 2)
                    {
                        data.DelayB1Down = down;
                        data.DelayB1Up = up;
                    }
                    continue;
                }

                // --- Retransmission counters ---
                if (StartsWith(line, "rtx_tx:"))
                {
                    // Finding the first rtx_tx line also sets HasGInp. Later rtx_tx lines change
                    // nothing.
                    if (data.RtxTxDown == null)
                    {
                        (data.RtxTxDown, data.RtxTxUp) = OutputParsers.ParsePair(line);
                        data.HasGInp = true;
                    }
                    continue;
                }

                if (StartsWith(line, "rtx_c:"))
                {
                    if (data.RtxCDown == null)
                        (data.RtxCDown, data.RtxCUp) = OutputParsers.ParsePair(line);
                    continue;
                }

                if (StartsWith(line, "rtx_uc:"))
                {
                    if (data.RtxUcDown == null)
                        (data.RtxUcDown, data.RtxUcUp) = OutputParsers.ParsePair(line);
                    continue;
                }

                if (StartsWith(line, "LEFTRS:"))
                {
                    if (data.LeftrsDown == null)
                        (data.LeftrsDown, data.LeftrsUp) = OutputParsers.ParsePair(line);
                    continue;
                }

                if (StartsWith(line, "minEFTR:"))
                {
                    if (data.MinEftrDown == null)
                        (data.MinEftrDown, data.MinEftrUp) = OutputParsers.ParsePair(line);
                    continue;
                }

                if (StartsWith(line, "Bitswap:"))
                {
                    if (data.BitswapDown == null)
                        (data.BitswapDown, data.BitswapUp) = OutputParsers.ParsePair(line);
                    continue;
                }

                // --- Loss counters ---
                if (StartsWith(line, "LOS:"))
                {
                    if (data.LosDown == null)
                        (data.LosDown, data.LosUp) = OutputParsers.ParsePair(line);
                    continue;
                }

                if (StartsWith(line, "LOF:"))
                {
                    if (data.LofDown == null)
                        (data.LofDown, data.LofUp) = OutputParsers.ParsePair(line);
                    continue;
                }

                if (StartsWith(line, "LOM:"))
                {
                    if (data.LomDown == null)
                        (data.LomDown, data.LomUp) = OutputParsers.ParsePair(line);
                    continue;
                }

                // Scan the few lines after "Total time" for FEC/CRC when they were not found above.
                if (line.StartsWith("Total time", StringComparison.OrdinalIgnoreCase))
                {
                    var end = Math.Min(i + 6, lines.Length);
                    for (int j = i + 1; j < end; j++)
                    {
                        // Trim also removes a trailing '\r', because it counts as whitespace.
                        var sub = lines[j].Trim();
                        if (StartsWith(sub, "FEC:"))
                        {
                            if (data.FecDown == null)
                                (data.FecDown, data.FecUp) = OutputParsers.ParsePair(sub);
                            continue;
                        }

                        if (StartsWith(sub, "CRC:"))
                        {
                            if (data.CrcDown == null)
                                (data.CrcDown, data.CrcUp) = OutputParsers.ParsePair(sub);
                        }
                    }
                }

                // Lines that reach this point are ignored, whether they matched a label or not.
                continue;
            }
        }

        // Use the RS corrected counts as FEC when no FEC counts were reported.
        data.FecDown ??= data.RsCorrDown;
        data.FecUp ??= data.RsCorrUp;

        return data;
    }

    /// <summary>
    /// The comparison is ordinal and ignores case, so "snr" matches "SNR".
    /// </summary>
    private static bool StartsWith(string line, string prefix)
        => line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

    private static string? AfterColon(string line)
    {
        var idx = line.IndexOf(':');
        // Only the first colon counts, and null is returned when there is no colon or it is the
        // last character. For example, "Mode:" gives null and "Trellis: U:ON" gives "U:ON".
        return idx < 0 || idx >= line.Length - 1 ? null : line[(idx + 1)..].Trim();
    }

    private static string? FirstToken(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // The text is split on spaces only, so a tab stays inside a token. For example, "Showtime
        // - ok" gives "Showtime".
        var token = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return string.IsNullOrWhiteSpace(token) ? null : token;
    }

    private static string? ProfileToken(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        foreach (var token in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Returns the first token with at least one digit, or null if no token has one.
            if (token.Any(char.IsDigit))
                return token;
        }
        return null;
    }

    private static double? MatchRate(Regex regex, string line)
    {
        var match = regex.Match(line);
        // The captured text keeps a comma separator if the output used one, and ParseNumber
        // receives it unchanged.
        return match.Success ? OutputParsers.ParseNumber(match.Groups[1].Value) : null;
    }

    private static string? DetectTrellis(string line, char direction)
    {
        // The first case-insensitive "U:" or "D:" is found, and the two characters after its start
        // are skipped. A value starting with ON or OFF is normalised to upper case, and anything
        // else gives null.
        var idx = line.IndexOf($"{direction}:", StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
            return null;
        var value = line[(idx + 2)..].TrimStart();
        if (value.StartsWith("ON", StringComparison.OrdinalIgnoreCase))
            return "ON";
        return value.StartsWith("OFF", StringComparison.OrdinalIgnoreCase) ? "OFF" : null;
    }

    // Values below -2 dB become -2; values above 80 dB become 0.
    private static double? ClampSnrm(double? value)
    {
        if (value is null)
            return null;
        if (value < -2)
            return -2;
        // For example, -5 becomes -2, 6.3 stays 6.3 and 85 becomes 0.
        return value > 80 ? 0 : value;
    }
}
