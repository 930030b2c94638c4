using System.Globalization;
using System.Text.RegularExpressions;
using DSLStatsNg.Core.Config;
using DSLStatsNg.Core.Routers.Parsing;
using DSLStatsNg.Core.Stats;

namespace DSLStatsNg.Core.Routers;

/// <summary>
/// The commands that read the line statistics, shared by the connection test and the sampler.
/// </summary>
public static partial class RouterReader
{
    /// <summary>
    /// The Broadcom CLI command used when no CommandPrefix is configured.
    /// </summary>
    public const string DefaultCommandPrefix = "xdslcmd";

    /// <summary>
    /// A "tone value" row: the tone number, then one number.
    /// </summary>
    [GeneratedRegex(@"^\s*\d+\s+([-+]?\d+(?:[.,]\d+)?)\s*$")]
    private static partial Regex ToneRowRegex();

    /// <summary>
    /// The family of the configured profile; "auto" and unknown profiles use the Broadcom CLI.
    /// </summary>
    public static RouterFamily ResolveFamily(RouterConfig router, RouterProfileStore profiles) =>
        profiles.Find(router.Profile)?.Family ?? RouterFamily.Broadcom;

    /// <summary>
    /// Reads and parses the statistics. rawStats receives the stats output before it is parsed.
    /// </summary>
    public static async Task<ParsedRouterData> ReadAsync(
        TelnetSession session, RouterConfig router, RouterFamily family, CancellationToken cancellationToken,
        Action<string>? rawStats = null)
    {
        var prefix = router.CommandPrefix ?? DefaultCommandPrefix;
        if (family == RouterFamily.Ralink)
        {
            // Ralink firmware prints everything from one command, so the prefix is the command.
            var output = await session.RunCommandAsync(prefix, cancellationToken);
            rawStats?.Invoke(output);
            return RalinkParser.Parse(output);
        }

        var stats = await session.RunCommandAsync($"{prefix} info --stats", cancellationToken);
        rawStats?.Invoke(stats);
        var data = BroadcomParser.Parse(stats);
        OutputParsers.ParsePbParams(await session.RunCommandAsync($"{prefix} info --pbParams", cancellationToken), data);
        OutputParsers.ParseLinediag(await session.RunCommandAsync($"{prefix} info --linediag", cancellationToken), data);
        OutputParsers.ParseVectoring(await session.RunCommandAsync($"{prefix} info --vectoring", cancellationToken), data);
        OutputParsers.ParseVendor(await session.RunCommandAsync($"{prefix} info --vendor", cancellationToken), data);
        return data;
    }

    /// <summary>
    /// Reads one spectrum from the Broadcom CLI: the value of each tone row, in row order.
    /// </summary>
    public static async Task<IReadOnlyList<string>> ReadTonesAsync(
        TelnetSession session, RouterConfig router, ToneKind kind, CancellationToken cancellationToken)
    {
        var option = kind switch
        {
            ToneKind.Bitloading => "--Bits",
            ToneKind.SnrPerTone => "--SNR",
            ToneKind.Qln => "--QLN",
            _ => "--Hlog"
        };
        var output = await session.RunCommandAsync(
            $"{router.CommandPrefix ?? DefaultCommandPrefix} info {option}", cancellationToken);
        return output.Split('\n')
            .Select(line => ToneRowRegex().Match(line))
            .Where(match => match.Success)
            .Select(match => OutputParsers.ParseNumber(match.Groups[1].Value)!.Value.ToString(CultureInfo.InvariantCulture))
            .ToList();
    }
}
