/*
 * Carries one sample's counter increments from DeltaTracker.Apply, per counter and direction.
 */
namespace DSLStatsNg.Core.Stats;

/// <summary>
/// Positional and unlabelled at the call site, so arguments bind by order; FecUp sits apart from
/// FecDown.
/// </summary>
public readonly record struct DeltaValues(
    long CrcDown,
    long FecDown,
    long HecDown,
    long HecUp,
    long RsCorrDown,
    long OhErrDown,
    long OhErrUp,
    long RsUncorrDown,
    long RsUncorrUp,
    long EsDown,
    long EsUp,
    long FecUp,
    long SesDown,
    long SesUp,
    long RtxTxDown,
    long RtxTxUp,
    long RtxCDown,
    long RtxCUp,
    long RtxUcDown,
    long RtxUcUp,
    long LeftrsDown,
    long LeftrsUp,
    long BitswapDown,
    long BitswapUp,
    long LosDown,
    long LosUp,
    long LofDown,
    long LofUp,
    long LomDown,
    long LomUp);
