/*
 * Turns cumulative router counters into increments since the previous sample. Apply runs paired
 * up/down counters through Delta, which keeps each last reading in the matching fields and
 * tolerates counter resets. Bitswap counters go through the simpler CounterDelta. A shared flag
 * makes the first Apply after construction or Reset only record baselines, and it is set once all
 * counters in that call are processed.
 */
using DSLStatsNg.Core.Routers.Parsing;

namespace DSLStatsNg.Core.Stats;

/// <summary>
/// Converts cumulative router counters into per-sample deltas.
/// A counter decrease means the router counter was reset. In that case
/// increases since the previous sample are accepted and negative differences
/// are treated as zero.
/// </summary>
public sealed class DeltaTracker
{
    /// <summary>
    /// Last rounded reading per counter and direction, used as the baseline for the next sample.
    /// </summary>
    private long _crcUp, _crcDown;
    private long _fecUp, _fecDown;
    private long _hecUp, _hecDown;
    private long _esUp, _esDown;
    private long _sesUp, _sesDown;
    private long _ohErrUp, _ohErrDown;
    private long _rsCorrUp, _rsCorrDown;
    private long _rsUncorrUp, _rsUncorrDown;
    private long _bitswapUp, _bitswapDown;
    /// <summary>
    /// False until the first Apply completes; Delta reads it to decide whether a zero baseline is a
    /// real reading.
    /// </summary>
    private bool _havePreviousSample;
    private long _rtxTxUp, _rtxTxDown;
    private long _rtxCUp, _rtxCDown;
    private long _rtxUcUp, _rtxUcDown;
    private long _leftrsUp, _leftrsDown;
    private long _losUp, _losDown;
    private long _lofUp, _lofDown;
    private long _lomUp, _lomDown;

    public DeltaValues Apply(ParsedRouterData data)
    {
        var crc = Delta(ref _crcUp, ref _crcDown, data.CrcUp, data.CrcDown);
        var fec = Delta(ref _fecUp, ref _fecDown, data.FecUp, data.FecDown);
        var hec = Delta(ref _hecUp, ref _hecDown, data.HecUp, data.HecDown);
        var rsCorr = Delta(ref _rsCorrUp, ref _rsCorrDown, data.RsCorrUp, data.RsCorrDown);
        var ohErr = Delta(ref _ohErrUp, ref _ohErrDown, data.OhErrUp, data.OhErrDown);
        var rsUncorr = Delta(ref _rsUncorrUp, ref _rsUncorrDown, data.RsUncorrUp, data.RsUncorrDown);
        var es = Delta(ref _esUp, ref _esDown, data.EsUp, data.EsDown);
        var ses = Delta(ref _sesUp, ref _sesDown, data.SesUp, data.SesDown);
        var rtxTx = Delta(ref _rtxTxUp, ref _rtxTxDown, data.RtxTxUp, data.RtxTxDown);
        var rtxC = Delta(ref _rtxCUp, ref _rtxCDown, data.RtxCUp, data.RtxCDown);
        var rtxUc = Delta(ref _rtxUcUp, ref _rtxUcDown, data.RtxUcUp, data.RtxUcDown);
        var leftrs = Delta(ref _leftrsUp, ref _leftrsDown, data.LeftrsUp, data.LeftrsDown);
        var los = Delta(ref _losUp, ref _losDown, data.LosUp, data.LosDown);
        var lof = Delta(ref _lofUp, ref _lofDown, data.LofUp, data.LofDown);
        var lom = Delta(ref _lomUp, ref _lomDown, data.LomUp, data.LomDown);
        // Bitswap counts are compared per direction without the reset heuristic; a missing value
        // yields 0 and keeps the old baseline.
        long bitswapDown = CounterDelta(ref _bitswapDown, data.BitswapDown);
        long bitswapUp = CounterDelta(ref _bitswapUp, data.BitswapUp);

        // Set only after all Delta calls, so every counter in this sample sees false; bitswap
        // deltas are zeroed because their baseline was zero.
        if (!_havePreviousSample)
        {
            bitswapDown = 0;
            bitswapUp = 0;
            _havePreviousSample = true;
        }

        // Suppress implausibly large ES increments.
        const long maxEsIncrement = 60;
        // Each direction is capped on its own: a down increase of 75 becomes 0 while the up value
        // is kept.
        if (es.Down > maxEsIncrement) es = (0, es.Up);
        if (es.Up > maxEsIncrement) es = (es.Down, 0);

        return new DeltaValues(
            crc.Down,
            fec.Down,
            hec.Down, hec.Up,
            rsCorr.Down, ohErr.Down, ohErr.Up, rsUncorr.Down, rsUncorr.Up, es.Down, es.Up, fec.Up, ses.Down, ses.Up,
            rtxTx.Down, rtxTx.Up, rtxC.Down, rtxC.Up, rtxUc.Down, rtxUc.Up, leftrs.Down, leftrs.Up,
            bitswapDown, bitswapUp, los.Down, los.Up, lof.Down, lof.Up, lom.Down, lom.Up);
    }

    /// <summary>
    /// Clears every baseline and the flag, so the next Apply only records readings, as in a fresh
    /// tracker.
    /// </summary>
    public void Reset()
    {
        _havePreviousSample = false;
        _crcUp = _crcDown = _fecUp = _fecDown = _hecUp = _hecDown = _esUp = _esDown = _sesUp = _sesDown = 0;
        _ohErrUp = _ohErrDown = _rsCorrUp = _rsCorrDown = _rsUncorrUp = _rsUncorrDown = 0;
        _bitswapUp = _bitswapDown = _rtxTxUp = _rtxTxDown = _rtxCUp = _rtxCDown = _rtxUcUp = _rtxUcDown = _leftrsUp = _leftrsDown = 0;
        _losUp = _losDown = _lofUp = _lofDown = _lomUp = _lomDown = 0;
    }

    /// <summary>
    /// Returns (Down, Up) even though it takes the up values first. If both directions held or
    /// rose, both differences are returned: old down 100, up 50 and new down 120, up 60 give (20,
    /// 10). If one direction dropped, only the one that rose counts: new down 120, up 10 give (20,
    /// 0). Both dropping gives (0, 0).
    /// </summary>
    private (long Down, long Up) Delta(ref long oldUp, ref long oldDown, double? newUpValue, double? newDownValue)
    {
        long newUp = Round(newUpValue), newDown = Round(newDownValue);
        long deltaDown = 0, deltaUp = 0;

        // Before the first sample (or after Reset) there is no baseline yet, so the new values are
        // only stored and report no increase. Afterwards a stored zero is a real reading.
        if (_havePreviousSample || oldUp > 0 || oldDown > 0 || (newUp == 0 && newDown == 0))
        {
            if (newDown >= oldDown && newUp >= oldUp)
            { deltaDown = newDown - oldDown; deltaUp = newUp - oldUp; }
            else if (newDown != 0 || newUp != 0)
            {
                if (oldDown < newDown || oldUp < newUp)
                {
                    if (newUp < oldUp) deltaDown = newDown - oldDown;
                    else deltaUp = newUp - oldUp;
                }
            }
        }

        // Stored even when no delta is reported, so the next sample is compared with this one.
        oldUp = newUp;
        oldDown = newDown;
        return (deltaDown, deltaUp);
    }

    private static long CounterDelta(ref long stored, double? reported)
    {
        if (!reported.HasValue) return 0;
        long current = Round(reported.Value);
        // A drop counts as 0, and the lower value becomes the new baseline.
        long delta = current >= stored ? current - stored : 0;
        stored = current;
        return delta;
    }

    /// <summary>
    /// Null or NaN becomes 0; halves round away from zero, so 2.5 gives 3.
    /// </summary>
    private static long Round(double? value) => value.HasValue && !double.IsNaN(value.Value)
        ? (long)Math.Round(value.Value, MidpointRounding.AwayFromZero)
        : 0;
}
