using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace DSLStatsNg.Core.Config;

/// <summary>
/// Config file locations per operating system; the Windows paths come from the platform's special
/// folders.
/// </summary>
public static class AppPaths
{
    public const string ProductName = "DSLStatsNg";

    public static string MachineConfigDirectory
    {
        get
        {
            if (OperatingSystem.IsWindows())
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductName);
            }

            return OperatingSystem.IsMacOS()
                ? "/Library/Application Support/DSLStatsNg"
                : "/etc/dslstats-ng";
        }
    }

    public static string UserConfigDirectory
    {
        get
        {
            if (OperatingSystem.IsWindows())
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProductName);
            }

            if (OperatingSystem.IsMacOS())
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", ProductName);
            }

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "dslstats-ng");
        }
    }

    /// <summary>
    /// An explicit path always wins. Otherwise the machine-wide config.json is used if it exists,
    /// else the per-user path, even when that file does not exist yet.
    /// </summary>
    public static string ResolveConfigPath(string? explicitPath = null)
    {
        if (!string.IsNullOrWhiteSpace(explicitPath)) return Path.GetFullPath(explicitPath);
        var machine = Path.Combine(MachineConfigDirectory, "config.json");
        if (File.Exists(machine)) return machine;
        return Path.Combine(UserConfigDirectory, "config.json");
    }

    /// <summary>
    /// Relative directories are resolved against the config file's folder, not the working
    /// directory. For example, "data" with "/etc/dslstats-ng/config.json" gives
    /// "/etc/dslstats-ng/data". Empty or whitespace means "data".
    /// </summary>
    public static string ResolveDirectory(string? configured, string configPath)
    {
        if (string.IsNullOrWhiteSpace(configured)) configured = "data";
        if (!Path.IsPathRooted(configured))
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(configPath) ?? ".", configured));
        return Path.GetFullPath(configured);
    }
}

public sealed class ConfigStore
{
    private readonly ILogger<ConfigStore>? _logger;

    public ConfigStore(string configPath, AppConfig config, ILogger<ConfigStore>? logger = null)
    {
        ConfigPath = Path.GetFullPath(configPath);
        Config = config;
        _logger = logger;
    }

    public string ConfigPath { get; }
    public AppConfig Config { get; }

    public string DataDirectory => AppPaths.ResolveDirectory(Config.Sampling.DataDirectory, ConfigPath);
    public string LogDirectory => AppPaths.ResolveDirectory(Config.Logging.Directory, ConfigPath);

    /// <summary>
    /// A missing file yields defaults and is not written. A file holding the JSON literal null also
    /// yields defaults. Malformed JSON throws from Deserialize.
    /// </summary>
    public static ConfigStore Load(string? explicitPath = null, ILogger<ConfigStore>? logger = null)
    {
        var path = AppPaths.ResolveConfigPath(explicitPath);
        AppConfig config;
        string? rawJson = null;
        if (File.Exists(path))
        {
            rawJson = File.ReadAllText(path);
            config = JsonSerializer.Deserialize<AppConfig>(rawJson, JsonOptions) ?? new AppConfig();
        }
        else
        {
            config = new AppConfig();
        }

        // The on-disk value is "dpapi:<base64>" (Windows only). Unprotect it into memory so
        // the service can authenticate; a record can't be decrypted on another machine.
        if (!string.IsNullOrEmpty(config.Upload.UploadKey))
        {
            var plain = SecretProtector.Unprotect(config.Upload.UploadKey);
            if (plain is null)
            {
                logger?.LogWarning("The stored upload key could not be decrypted on this machine (DPAPI). Re-enter it with the setup command or on the Upload settings page.");
                config.Upload.UploadKey = null;
            }
            else
            {
                config.Upload.UploadKey = plain;
            }
        }

        var store = new ConfigStore(path, config, logger);
        // Only an existing file is rewritten. I/O and permission failures are logged at debug
        // level, and the loaded config is still returned.
        if (rawJson is not null && HasMissingSettings(rawJson, config))
        {
            try
            {
                store.Save();
                logger?.LogInformation("Added new default settings to {Path}", path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger?.LogDebug(ex, "Could not add new default settings to {Path}", path);
            }
        }
        return store;
    }

    /// <summary>
    /// Serializes the loaded config, defaults included, and checks it against the raw file.
    /// Unparsable raw JSON counts as nothing missing, so no rewrite happens.
    /// </summary>
    private static bool HasMissingSettings(string rawJson, AppConfig config)
    {
        try
        {
            var expected = JsonSerializer.SerializeToElement(config, JsonOptions);
            using var doc = JsonDocument.Parse(rawJson, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            });
            return HasMissing(expected, doc.RootElement);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Recurses only into objects, so arrays and scalars never count as missing. Property names
    /// must match the camelCase keys exactly.
    /// </summary>
    private static bool HasMissing(JsonElement expected, JsonElement actual)
    {
        if (expected.ValueKind != JsonValueKind.Object) return false;
        if (actual.ValueKind != JsonValueKind.Object) return true;

        foreach (var property in expected.EnumerateObject())
        {
            if (!actual.TryGetProperty(property.Name, out var value)) return true;
            if (HasMissing(property.Value, value)) return true;
        }
        return false;
    }

    public void Save()
    {
        var dir = Path.GetDirectoryName(ConfigPath);
        // A path with no directory part skips creation.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // Serialize a copy so the in-memory plain key is never what hits disk. Plain becomes an
        // encrypted "dpapi:<base64>" record and never leaves the machine (Windows only).
        var persisted = Clone(Config);
        if (!string.IsNullOrEmpty(persisted.Upload.UploadKey))
            persisted.Upload.UploadKey = SecretProtector.Protect(persisted.Upload.UploadKey);

        var json = JsonSerializer.Serialize(persisted, JsonOptions);
        File.WriteAllText(ConfigPath, json);
        // Keep the file out of other local users' hands (Unix; no-op on Windows).
        SecretProtector.RestrictFilePermissions(ConfigPath);
        _logger?.LogInformation("Configuration saved to {Path}", ConfigPath);
    }

    /// <summary>
    /// Round-trips through JSON. Properties that are null are not written, so the copy gets
    /// whatever AppConfig initialises them to.
    /// </summary>
    private static AppConfig Clone(AppConfig source)
    {
        var json = JsonSerializer.Serialize(source, JsonOptions);
        return JsonSerializer.Deserialize<AppConfig>(json, JsonOptions)!;
    }

    /// <summary>
    /// Shared for reading, writing and the missing-settings check. Because nulls are omitted,
    /// null-valued settings are never expected in the file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        TypeInfoResolver = ConfigJsonContext.Default,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };
}

// The persisted secret is config.upload.uploadKey. DPAPI binds it to the current machine on
// Windows; there the on-disk value is "dpapi:<base64(ciphertext)>". Off Windows the plain key
// is stored and the file is only restricted to its owner.
public static class SecretProtector
{
    private const string DpapiPrefix = "dpapi:";

    // Wraps a secret for persistence (`dpapi:` base64 DPAPI ciphertext), or returns it unchanged
    // when DPAPI isn't available — off Windows or on any protection failure.
    public static string Protect(string plainText)
    {
        // Empty input stays empty and is never wrapped.
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(plainText)) return plainText;
        try
        {
            var cipher = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(plainText), null,
                DataProtectionScope.LocalMachine);
            return DpapiPrefix + Convert.ToBase64String(cipher);
        }
        catch (CryptographicException)
        {
            // On failure the plain key is persisted instead.
            return plainText;
        }
    }

    // Unwraps a secret read from the config file: "dpapi:<base64>" decrypts back to the plain key
    // on Windows; a value without the prefix is returned unchanged (backward compatibility with
    // hand-edited plain configs). Returns null when protection is unavailable (a "dpapi:" record
    // on a non-Windows machine) or decryption fails (written on another machine).
    public static string? Unprotect(string storedValue)
    {
        if (string.IsNullOrEmpty(storedValue)) return storedValue;
        // The prefix check comes before the OS check, so unprefixed keys load on every platform.
        if (!storedValue.StartsWith(DpapiPrefix, StringComparison.Ordinal)) return storedValue;
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // Malformed base64 raises FormatException, which is reported as null.
            var cipher = Convert.FromBase64String(storedValue[DpapiPrefix.Length..]);
            var clear = ProtectedData.Unprotect(
                cipher, null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(clear);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }

    // Best-effort: lock the config file down to its owner on POSIX (no-op on Windows).
    public static void RestrictFilePermissions(string path)
    {
        if (OperatingSystem.IsWindows()) return;
        try
        {
            // Replaces all mode bits with owner read/write only, i.e. 0600.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // Best effort; some file systems (FAT/exFAT) ignore Unix modes.
        }
    }
}
