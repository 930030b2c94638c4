/*
 * Declares the four kinds of per-tone data and the six value types a stats field can hold.
 */
namespace DSLStatsNg.Core.Stats;

public enum ToneKind { Bitloading, SnrPerTone, Qln, HLog }

public enum StatsFieldType
{
    Date, Time, Int, Double, Text, Bool
}
