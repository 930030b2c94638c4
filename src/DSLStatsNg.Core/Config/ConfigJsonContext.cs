using System.Text.Json.Serialization;

namespace DSLStatsNg.Core.Config;

/// <summary>
/// Source-generated JSON serializer context for config types.
/// Replaces reflection-based serialization with generated code.
/// </summary>
[JsonSerializable(typeof(AppConfig))]
internal sealed partial class ConfigJsonContext : JsonSerializerContext
{
}
