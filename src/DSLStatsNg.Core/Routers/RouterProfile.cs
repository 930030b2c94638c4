namespace DSLStatsNg.Core.Routers;

/// <summary>
/// A router model's login defaults and command set, read from one JSON file in a "routers" folder.
/// Family picks the parser for the stats output.
/// </summary>
public sealed class RouterProfile
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Model { get; set; }
    public string? DefaultHost { get; set; }
    public string? DefaultUser { get; set; }
    public string? DefaultPassword { get; set; }
    public bool? SecondStage { get; set; }
    public string? ShellCommand { get; set; }
    public string? CommandPrefix { get; set; }
    public RouterFamily Family { get; set; }
}
