/*
 * Fills one StatsSample, stamped with the given time, from a parsed router reading and its counter
 * deltas. Build writes each value under the field number that StatsFields assigns to it, using a
 * setter that matches that field's type. Per-band arrays go to SetBands, which spreads them over
 * consecutive numbers. Running totals come from the parsed data and per-interval counts from the
 * deltas, so the errored-second and bitswap counts each appear under two numbers.
 */
using DSLStatsNg.Core.Routers.Parsing;

namespace DSLStatsNg.Core.Stats;

public static class SampleBuilder
{
    /// <summary>
    /// Numbers 1, 2, 29, 35, 38 and 50 get no call here.
    /// </summary>
    public static StatsSample Build(ParsedRouterData data, DeltaValues deltas, DateTime timestamp)
    {
        var sample = new StatsSample { Timestamp = timestamp };

        // These kbps speeds are Int fields, so they pass 0 as the last argument, while Double
        // fields such as the margins pass 3.
        sample.SetNumber(3, data.SpeedDownKbps, 0);
        sample.SetNumber(4, data.SpeedUpKbps, 0);
        sample.SetNumber(5, data.SnrmDown, 3);
        sample.SetNumber(6, data.SnrmUp, 3);
        sample.SetNumber(7, data.PowerDown, 3);
        sample.SetNumber(8, data.PowerUp, 3);
        sample.SetNumber(9, data.MaxAttainDown, 0);
        sample.SetNumber(10, data.MaxAttainUp, 0);
        sample.Set(11, data.TpsTc);
        sample.SetNumber(12, data.InpReinB0Down, 3);
        sample.SetNumber(13, data.InpReinB0Up, 3);
        sample.SetNumber(14, data.InpReinB1Down, 3);
        sample.SetNumber(15, data.InpReinB1Up, 3);
        sample.SetNumber(16, data.DelayB1Down, 3);
        sample.SetNumber(17, data.DelayB1Up, 3);
        sample.SetInt(18, data.AsSeconds);
        // Field 19 is a Bool field, stored as the text "1" or "0".
        sample.Set(19, data.HasGInp ? "1" : "0");
        // Hours come from the available-seconds reading: 5400 seconds gives 1.5, and a missing
        // reading stays null instead of becoming 0.
        sample.SetNumber(23, data.AsSeconds is { } seconds ? seconds / 3600.0 : null, 3);
        // From here on, the deltas fill the per-interval error counters. Fields 41–44 below hold
        // the data totals, and their deltas go to 45, 46, 48 and 49.
        sample.SetInt(20, deltas.CrcDown);
        sample.SetInt(21, deltas.FecDown);
        sample.SetInt(22, deltas.HecDown);
        sample.SetInt(26, deltas.RsCorrDown);
        sample.SetInt(32, deltas.OhErrDown);
        sample.SetInt(36, deltas.RsUncorrDown);
        sample.SetInt(37, deltas.RsUncorrUp);
        sample.SetInt(45, deltas.EsDown);
        sample.SetInt(46, deltas.EsUp);
        sample.SetInt(47, deltas.FecUp);
        sample.SetInt(48, deltas.SesDown);
        sample.SetInt(49, deltas.SesUp);
        sample.SetInt(128, deltas.OhErrUp);
        sample.SetInt(129, deltas.HecUp);
        sample.SetNumber(24, data.RxQueueB0Down, 3);
        sample.SetNumber(25, data.RxQueueB0Up, 3);
        sample.SetNumber(27, data.TxQueueB0Down, 3);
        sample.SetNumber(28, data.TxQueueB0Up, 3);
        sample.SetNumber(30, data.FramingB0Down, 3);
        sample.SetNumber(31, data.FramingB0Up, 3);
        sample.SetNumber(33, data.LookbackB0Down, 3);
        sample.SetNumber(34, data.LookbackB0Up, 3);
        sample.SetNumber(39, data.InterleaveB0Down, 3);
        sample.SetNumber(40, data.InterleaveB0Up, 3);
        sample.SetNumber(121, data.InterleaveB1Down, 3);
        sample.SetNumber(122, data.InterleaveB1Up, 3);
        sample.SetInt(41, data.EsDown);
        sample.SetInt(42, data.EsUp);
        sample.SetInt(43, data.SesDown);
        sample.SetInt(44, data.SesUp);
        sample.SetInt(113, data.UasDown);
        sample.SetInt(114, data.UasUp);
        sample.SetInt(123, data.BitswapDown);
        sample.SetInt(124, data.BitswapUp);
        // The start numbers leave room for four upstream bands (U0–U3) and three downstream bands
        // (D1–D3), so LineAttnUp covers 51–54 and LineAttnDown covers 55–57. An array longer than
        // its group writes into the next group's first field, which the following call then
        // overwrites. An extra TxPowerDownBands entry lands on 79 and is replaced by Status.
        SetBands(sample, 51, data.LineAttnUp);
        SetBands(sample, 55, data.LineAttnDown);
        SetBands(sample, 58, data.SignalAttnUp);
        SetBands(sample, 62, data.SignalAttnDown);
        SetBands(sample, 65, data.SnrmUpBands);
        SetBands(sample, 69, data.SnrmDownBands);
        SetBands(sample, 72, data.TxPowerUpBands);
        SetBands(sample, 76, data.TxPowerDownBands);
        // Status fills both 79 and 87, which StatsFields describes as a duplicate.
        sample.Set(79, data.Status);
        sample.Set(80, data.RetrainReason);
        // Field 81 gets the fixed text "-1".
        sample.Set(81, "-1");
        sample.Set(82, data.LinkPowerState);
        sample.Set(83, ResolveProfile(data));
        sample.Set(84, data.TrellisUp);
        sample.Set(85, data.TrellisDown);
        sample.Set(86, data.LineStatus);
        sample.Set(87, data.Status);
        sample.SetNumber(88, data.AttnDown, 3);
        sample.SetNumber(89, data.AttnUp, 3);
        sample.SetNumber(90, data.BDown, 3);
        sample.SetNumber(91, data.BUp, 3);
        sample.SetNumber(92, data.MDown, 3);
        sample.SetNumber(93, data.MUp, 3);
        sample.SetNumber(94, data.TDown, 3);
        sample.SetNumber(95, data.TUp, 3);
        sample.SetNumber(96, data.RDown, 3);
        sample.SetNumber(97, data.RUp, 3);
        sample.SetNumber(98, data.SDown, 3);
        sample.SetNumber(99, data.SUp, 3);
        sample.SetNumber(100, data.LDown, 3);
        sample.SetNumber(101, data.LUp, 3);
        sample.SetInt(102, deltas.RtxTxDown);
        sample.SetInt(103, deltas.RtxTxUp);
        sample.SetInt(104, deltas.RtxCDown);
        sample.SetInt(105, deltas.RtxCUp);
        sample.SetInt(106, deltas.RtxUcDown);
        sample.SetInt(107, deltas.RtxUcUp);
        sample.SetInt(108, deltas.LeftrsDown);
        sample.SetInt(109, deltas.LeftrsUp);
        sample.SetNumber(110, data.MinEftrDown, 3);
        sample.SetNumber(111, data.MinEftrUp, 3);
        sample.Set(112, data.VectoringState);
        sample.SetNumber(115, data.InpB0Down, 3);
        sample.SetNumber(116, data.InpB0Up, 3);
        sample.SetNumber(117, data.InpB1Down, 3);
        sample.SetNumber(118, data.InpB1Up, 3);
        sample.SetNumber(119, data.DelayB0Down, 3);
        sample.SetNumber(120, data.DelayB0Up, 3);
        sample.Set(125, data.ConnectionMode);
        sample.SetInt(126, deltas.BitswapDown);
        sample.SetInt(127, deltas.BitswapUp);
        // Fields 130–135 repeat the values of 88, 89, 9 and 10 under separate numbers.
        sample.SetNumber(130, data.AttnDown, 3);
        sample.SetNumber(131, data.AttnUp, 3);
        sample.SetNumber(132, data.SatnDown, 3);
        sample.SetNumber(133, data.SatnUp, 3);
        sample.SetNumber(134, data.MaxAttainDown, 0);
        sample.SetNumber(135, data.MaxAttainUp, 0);
        sample.SetInt(136, deltas.LosDown);
        sample.SetInt(137, deltas.LosUp);
        sample.SetInt(138, deltas.LofDown);
        sample.SetInt(139, deltas.LofUp);
        sample.SetInt(140, deltas.LomDown);
        sample.SetInt(141, deltas.LomUp);

        return sample;
    }

    /// <summary>
    /// A non-blank Profile is returned as is. Without one, a non-blank ConnectionMode on a line
    /// that is not VDSL2 gives "N/A". Any other case, such as a VDSL2 line lacking a profile, gives
    /// "0".
    /// </summary>
    private static string ResolveProfile(ParsedRouterData data)
    {
        if (!string.IsNullOrWhiteSpace(data.Profile)) return data.Profile;
        return !string.IsNullOrWhiteSpace(data.ConnectionMode) && !data.IsVdsl2 ? "N/A" : "0";
    }

    /// <summary>
    /// Writes values[i] to firstField + i with 3 as the last argument. An empty array writes
    /// nothing, and a null array throws when Length is read.
    /// </summary>
    private static void SetBands(StatsSample sample, int firstField, double?[] values)
    {
        for (var i = 0; i < values.Length; i++)
        {
            sample.SetNumber(firstField + i, values[i], 3);
        }
    }
}
