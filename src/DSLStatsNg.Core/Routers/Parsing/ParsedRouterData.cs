/*
 * Holds one snapshot of line statistics parsed from router output, written by the methods of
 * OutputParsers and RalinkParser. Every scalar is nullable and null means the value was not found;
 * RalinkParser also reads null as "not yet set", so its first matching line wins. Band values live
 * in fixed-size arrays that the parsers fill in place.
 */
namespace DSLStatsNg.Core.Routers.Parsing;

public sealed class ParsedRouterData
{
    public string? Status { get; set; }
    public string? RetrainReason { get; set; }
    public string? ConnectionMode { get; set; }
    public string? Profile { get; set; }
    public string? TpsTc { get; set; }
    public string? TrellisDown { get; set; }
    public string? TrellisUp { get; set; }
    public string? LineStatus { get; set; }
    public string? LinkPowerState { get; set; }
    /// <summary>
    /// Set by ParseVectoring as "V" followed by a digit from 0 to 5.
    /// </summary>
    public string? VectoringState { get; set; }
    /// <summary>
    /// Filled from the first Version line with text after its colon; DslamVendor below takes the
    /// last Vendor Id line instead.
    /// </summary>
    public string? Firmware { get; set; }
    public string? DslamVendor { get; set; }
    /// <summary>
    /// RalinkParser fills the speeds from a Channel line, or from a Rate line if no downstream
    /// speed was found yet.
    /// </summary>
    public double? SpeedDownKbps { get; set; }
    public double? SpeedUpKbps { get; set; }
    public double? SnrmDown { get; set; }
    public double? SnrmUp { get; set; }
    public double? PowerDown { get; set; }
    public double? PowerUp { get; set; }
    public double? MaxAttainDown { get; set; }
    public double? MaxAttainUp { get; set; }
    public double? AttnDown { get; set; }
    public double? AttnUp { get; set; }
    /// <summary>
    /// Filled together by ParseLinediag from the first SATN line, and only when that line has a
    /// first number.
    /// </summary>
    public double? SatnDown { get; set; }
    public double? SatnUp { get; set; }
    public double? AsSeconds { get; set; }
    public double? EsDown { get; set; }
    public double? EsUp { get; set; }
    public double? SesDown { get; set; }
    public double? SesUp { get; set; }
    public double? UasDown { get; set; }
    public double? UasUp { get; set; }
    public double? CrcDown { get; set; }
    public double? CrcUp { get; set; }
    public double? FecDown { get; set; }
    public double? FecUp { get; set; }
    public double? HecDown { get; set; }
    public double? HecUp { get; set; }
    public double? OhErrDown { get; set; }
    public double? OhErrUp { get; set; }
    public double? RsCorrDown { get; set; }
    public double? RsCorrUp { get; set; }
    public double? RsUncorrDown { get; set; }
    public double? RsUncorrUp { get; set; }
    public double? BitswapDown { get; set; }
    public double? BitswapUp { get; set; }
    public double? RtxTxDown { get; set; }
    public double? RtxTxUp { get; set; }
    public double? RtxCDown { get; set; }
    public double? RtxCUp { get; set; }
    public double? RtxUcDown { get; set; }
    public double? RtxUcUp { get; set; }
    public double? LeftrsDown { get; set; }
    public double? LeftrsUp { get; set; }
    public double? LosDown { get; set; }
    public double? LosUp { get; set; }
    public double? LofDown { get; set; }
    public double? LofUp { get; set; }
    public double? LomDown { get; set; }
    public double? LomUp { get; set; }
    public double? MinEftrDown { get; set; }
    public double? MinEftrUp { get; set; }
    public double? InpB0Down { get; set; }
    public double? InpB0Up { get; set; }
    public double? InpReinB0Down { get; set; }
    public double? InpReinB0Up { get; set; }
    public double? InpB1Down { get; set; }
    public double? InpB1Up { get; set; }
    public double? InpReinB1Down { get; set; }
    public double? InpReinB1Up { get; set; }
    public double? DelayB0Down { get; set; }
    public double? DelayB0Up { get; set; }
    public double? DelayB1Down { get; set; }
    public double? DelayB1Up { get; set; }
    /// <summary>
    /// RalinkParser fills the B0 pair from its Depth line.
    /// </summary>
    public double? InterleaveB0Down { get; set; }
    public double? InterleaveB0Up { get; set; }
    public double? InterleaveB1Down { get; set; }
    public double? InterleaveB1Up { get; set; }
    public double? RxQueueB0Down { get; set; }
    public double? RxQueueB0Up { get; set; }
    public double? TxQueueB0Down { get; set; }
    public double? TxQueueB0Up { get; set; }
    public double? FramingB0Down { get; set; }
    public double? FramingB0Up { get; set; }
    public double? LookbackB0Down { get; set; }
    public double? LookbackB0Up { get; set; }
    public double? BDown { get; set; }
    public double? BUp { get; set; }
    public double? MDown { get; set; }
    public double? MUp { get; set; }
    public double? TDown { get; set; }
    public double? TUp { get; set; }
    public double? RDown { get; set; }
    public double? RUp { get; set; }
    public double? SDown { get; set; }
    public double? SUp { get; set; }
    public double? LDown { get; set; }
    public double? LUp { get; set; }
    /// <summary>
    /// Get-only arrays with 4 upstream and 3 downstream slots; parsers write into the elements, and
    /// AssignBands relies on these lengths with downstream values taken from row index 4, so
    /// changing a length changes which row values land where.
    /// </summary>
    public double?[] LineAttnUp { get; } = new double?[4];
    public double?[] LineAttnDown { get; } = new double?[3];
    public double?[] SignalAttnUp { get; } = new double?[4];
    public double?[] SignalAttnDown { get; } = new double?[3];
    public double?[] SnrmUpBands { get; } = new double?[4];
    public double?[] SnrmDownBands { get; } = new double?[3];
    public double?[] TxPowerUpBands { get; } = new double?[4];
    public double?[] TxPowerDownBands { get; } = new double?[3];
    public bool HasGInp { get; set; }

    /// <summary>
    /// True when ConnectionMode contains "VDSL" in any case, or when Profile has any non-blank text
    /// whatever the mode says; e.g. mode "ADSL2+" with no profile gives false, a null mode with a
    /// profile gives true.
    /// </summary>
    public bool IsVdsl2 =>
        ConnectionMode?.Contains("VDSL", StringComparison.OrdinalIgnoreCase) == true ||
        !string.IsNullOrWhiteSpace(Profile);
}
