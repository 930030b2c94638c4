/*
 * Describes one stats field: its number, name, description, unit and value type.
 */
namespace DSLStatsNg.Core.Stats;

public sealed record StatsField(int Number, string Name, string Description, string Unit, StatsFieldType Type);
