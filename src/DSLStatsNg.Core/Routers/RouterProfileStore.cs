using System.Text.Json;
using System.Text.Json.Serialization;

namespace DSLStatsNg.Core.Routers;

/// <summary>
/// The router profiles of one folder, one JSON file each, in file name order.
/// </summary>
public sealed class RouterProfileStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private RouterProfileStore(IReadOnlyList<RouterProfile> routers) => Routers = routers;

    public IReadOnlyList<RouterProfile> Routers { get; }

    /// <summary>
    /// With no directory the "routers" folder beside the program is read. A missing folder gives
    /// no profiles; a malformed file throws.
    /// </summary>
    public static RouterProfileStore Load(string? directory = null)
    {
        directory ??= Path.Combine(AppContext.BaseDirectory, "routers");
        if (!Directory.Exists(directory)) return new RouterProfileStore([]);

        var routers = Directory.GetFiles(directory, "*.json")
            .Order(StringComparer.Ordinal)
            .Select(file => JsonSerializer.Deserialize<RouterProfile>(File.ReadAllText(file), JsonOptions))
            .OfType<RouterProfile>()
            .ToList();
        return new RouterProfileStore(routers);
    }

    /// <summary>
    /// The profile with the given Id, or null for "auto" and unknown Ids.
    /// </summary>
    public RouterProfile? Find(string? id) =>
        Routers.FirstOrDefault(profile => string.Equals(profile.Id, id, StringComparison.OrdinalIgnoreCase));
}
