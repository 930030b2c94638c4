namespace DSLStatsNg.Core.Config;

/// <summary>
/// The agent's settings as stored in config.json. Each section starts at the defaults a new
/// installation runs with.
/// </summary>
public sealed class AppConfig
{
    public RouterConfig Router { get; set; } = new();
    public SamplingConfig Sampling { get; set; } = new();
    public UploadConfig Upload { get; set; } = new();
    public LoggingConfig Logging { get; set; } = new();
}

/// <summary>
/// Telnet login to the router. Profile is a router profile Id, or "auto" for the Broadcom CLI.
/// </summary>
public sealed class RouterConfig
{
    public string Profile { get; set; } = "auto";
    public string? Model { get; set; }
    public string Host { get; set; } = "192.168.1.1";
    public int Port { get; set; } = 23;
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? ShellCommand { get; set; }
    public string? CommandPrefix { get; set; }
}

/// <summary>
/// A relative DataDirectory is resolved against the config file's folder.
/// </summary>
public sealed class SamplingConfig
{
    public int IntervalSeconds { get; set; } = 60;
    public string DataDirectory { get; set; } = "data";
    public bool SaveData { get; set; } = true;
    public bool SampleTones { get; set; }
    public int ToneIntervalMinutes { get; set; } = 30;
    public int DataRetentionDays { get; set; }
}

/// <summary>
/// Url is the statistics site's base address; UploadKey is held in plain text in memory only.
/// </summary>
public sealed class UploadConfig
{
    public bool Enabled { get; set; }
    public string Url { get; set; } = "http://localhost:5080";
    public string? UploadKey { get; set; }
}

public sealed class LoggingConfig
{
    public string Directory { get; set; } = "logs";
}
