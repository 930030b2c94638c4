/*
 * Runs one loop for the process lifetime. Each pass opens a fresh router session, appends a sample
 * line and, when due, tone lines, then uploads and prunes. Upload progress and backoff live in the
 * upload state file in the data folder. That file is reloaded on every pass and saved after each
 * upload attempt, so the data folder's files carry every piece of state but the delta tracker and
 * the tone timer from one pass to the next. A lock file taken before the loop and released when it
 * ends is what IsSamplerRunning probes.
 */
using System.Globalization;
using DSLStatsNg.Core.Config;
using DSLStatsNg.Core.Routers;
using DSLStatsNg.Core.Stats;
using DSLStatsNg.Core.Upload;
using Microsoft.Extensions.Logging;

namespace DSLStatsNg.Core.Engine;

/// <summary>
/// The sampler. Every interval it reads the router, appends a line to the day's Stats.log, captures
/// the spectra when due, uploads the new lines and deletes days past the retention. While it runs
/// it holds a lock on its data folder, so only one sampler works on a folder.
/// </summary>
public sealed class SamplingEngine
{
    private const string LockFileName = ".sampler.lock";

    private readonly ConfigStore _store;
    private readonly RouterProfileStore _profiles;
    private readonly StatsUploader _uploader;
    private readonly ILogger<SamplingEngine>? _logger;
    /// <summary>
    /// Lives as long as the engine, so each sample's deltas are worked out against what earlier
    /// samples left in it.
    /// </summary>
    private readonly DeltaTracker _deltas = new();
    /// <summary>
    /// MinValue makes the first eligible sample capture tones at once.
    /// </summary>
    private DateTime _nextTonesUtc = DateTime.MinValue;

    public SamplingEngine(ConfigStore store, RouterProfileStore profiles, StatsUploader uploader,
        ILogger<SamplingEngine>? logger = null)
    {
        _store = store;
        _profiles = profiles;
        _uploader = uploader;
        _logger = logger;
    }

    /// <summary>
    /// True only while a sampler holds the lock on the data folder. Nothing is created.
    /// </summary>
    public static bool IsSamplerRunning(string dataDirectory)
    {
        try
        {
            // Opening succeeds only when no process holds the lock file with FileShare.None, so
            // the stream is closed at once and nothing is written.
            using var _ = new FileStream(Path.Combine(dataDirectory, LockFileName), FileMode.Open, FileAccess.Read, FileShare.None);
            return false;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file or folder means no sampler has locked it yet; these exceptions derive
            // from IOException, so this catch must stay before the general one.
            return false;
        }
        catch (IOException)
        {
            // Any other IOException is taken to be the sharing violation of a running sampler.
            return true;
        }
    }

    /// <summary>
    /// Samples until cancelled. Throws InvalidOperationException when another sampler holds the
    /// data folder.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var config = _store.Config;
        Directory.CreateDirectory(_store.DataDirectory);
        FileStream lockFile;
        try
        {
            // The stream is kept open with FileShare.None for the whole loop and the file is never
            // deleted, so its mere existence says nothing; only the open handle counts.
            lockFile = new FileStream(Path.Combine(_store.DataDirectory, LockFileName), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException ex)
        {
            throw new InvalidOperationException($"Another sampler is already running on {_store.DataDirectory}.", ex);
        }

        // Disposing the stream on any exit, including an exception, releases the lock.
        await using (lockFile)
        {
            _logger?.LogInformation("Sampling {Host}:{Port} every {Interval} s into {Folder}",
                config.Router.Host, config.Router.Port, config.Sampling.IntervalSeconds, _store.DataDirectory);
            // Guards zero or negative settings: 0 becomes a 1 s interval.
            var interval = TimeSpan.FromSeconds(Math.Max(1, config.Sampling.IntervalSeconds));
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    var started = DateTime.UtcNow;
                    try
                    {
                        // A failed read is only logged; the same pass still tries the upload and
                        // pruning.
                        await SampleAsync(cancellationToken);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _logger?.LogError("Reading the router failed: {Message}", ex.Message);
                    }

                    // The state is reread from disk each pass; with no next attempt set, or one
                    // already past, the upload runs, otherwise the backoff is honoured.
                    if (UploadStateStore.Load(_store.DataDirectory).State.NextAttemptUtc is not { } next ||
                        next <= DateTime.UtcNow)
                    {
                        var result = await UploadPendingAsync(cancellationToken);
                        // A null result means there was nothing to send, so nothing is logged.
                        if (result is { Success: true })
                            _logger?.LogInformation("Upload accepted: {Imported} imported, {Skipped} skipped", result.Imported, result.Skipped);
                        else if (result is not null)
                            _logger?.LogWarning("Upload failed: {Error}", result.Error);
                    }

                    PruneOldData();
                    // The pass's own run time is subtracted: with 60 s and a 12 s pass the wait is
                    // 48 s; a pass longer than the interval starts the next one at once.
                    var wait = interval - (DateTime.UtcNow - started);
                    // Cancellation here throws OperationCanceledException, which the filtered
                    // catch below swallows so the loop ends quietly.
                    if (wait > TimeSpan.Zero) await Task.Delay(wait, cancellationToken);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }

            _logger?.LogInformation("Sampler stopped");
        }
    }

    /// <summary>
    /// Uploads the complete lines past the saved position, over the daily files in date order.
    /// Null when uploads are disabled, no key is set or there is nothing new. A failure keeps the
    /// position and sets a next attempt that backs off as failures grow.
    /// </summary>
    public async Task<UploadResult?> UploadPendingAsync(CancellationToken cancellationToken)
    {
        var upload = _store.Config.Upload;
        if (!upload.Enabled || string.IsNullOrWhiteSpace(upload.UploadKey)) return null;

        var dataDirectory = _store.DataDirectory;
        var stateStore = UploadStateStore.Load(dataDirectory);
        var state = stateStore.State;
        var lines = new List<string>();
        // Starts at the saved progress, so nothing moves when no file yields lines.
        var (file, position, hash) = (state.File, state.Position, state.LastLineHash);
        foreach (var path in StatsLogReader.GetDailyFiles(dataDirectory))
        {
            var relative = Path.GetRelativePath(dataDirectory, path);
            // Files that sort before the saved file were sent already; the saved file resumes at
            // its position, and later files start at 0.
            var order = string.CompareOrdinal(relative, state.File);
            if (order < 0) continue;
            var start = order == 0 ? state.Position : 0;
            // start comes back through ref and becomes the position saved for this file.
            var newLines = StatsLogReader.ReadNewLines(path, ref start, out var lastLineHash);
            // Files with nothing new leave the progress on the last file that gave lines.
            if (newLines.Count == 0) continue;
            lines.AddRange(newLines);
            (file, position, hash) = (relative, start, lastLineHash);
        }

        if (lines.Count == 0) return null;

        // All pending lines from every file go in one request.
        var result = await _uploader.UploadAsync(upload, lines, cancellationToken);
        if (result.Success)
        {
            (state.File, state.Position, state.LastLineHash) = (file, position, hash);
            state.LastSuccessUtc = DateTime.UtcNow;
            state.ConsecutiveFailures = 0;
            state.NextAttemptUtc = null;
            state.LastError = null;
        }
        else
        {
            // The position is left as it was, so the same lines are sent again next time.
            state.ConsecutiveFailures++;
            state.LastError = result.Error;
            // 1, 2, 4, ... minutes, at most an hour.
            state.NextAttemptUtc = DateTime.UtcNow.AddMinutes(Math.Min(60, Math.Pow(2, state.ConsecutiveFailures - 1)));
        }

        // Saved in both cases, so the counter and next attempt survive a restart.
        stateStore.Save();
        return result;
    }

    private async Task SampleAsync(CancellationToken cancellationToken)
    {
        var config = _store.Config;
        var family = RouterReader.ResolveFamily(config.Router, _profiles);
        // The one session serves both the stats read and the tone reads, and is disposed at the
        // end of the pass.
        await using var session = await TelnetSession.OpenAsync(config.Router, cancellationToken);
        var data = await RouterReader.ReadAsync(session, config.Router, family, cancellationToken);
        // Local time picks the daily folder and the timestamps; scheduling uses UtcNow.
        var now = DateTime.Now;
        var sample = SampleBuilder.Build(data, _deltas.Apply(data), now);
        var folder = StatsLogReader.GetDailyFolder(_store.DataDirectory, now);
        // Stats.log is also the uploader's buffer, so it is written while uploads are enabled.
        if (config.Sampling.SaveData || config.Upload.Enabled)
        {
            Directory.CreateDirectory(folder);
            await File.AppendAllTextAsync(StatsLogReader.GetFilePath(_store.DataDirectory, now),
                sample + Environment.NewLine, cancellationToken);
        }

        _logger?.LogInformation("Sample: {Down}/{Up} kbps, SNR margin {SnrDown}/{SnrUp} dB",
            sample.Get(3), sample.Get(4), sample.Get(5), sample.Get(6));

        if (!config.Sampling.SampleTones || family == RouterFamily.Ralink || DateTime.UtcNow < _nextTonesUtc) return;
        // Set before reading, so a failing tone read still waits the full interval, for example 30
        // minutes, before trying again.
        _nextTonesUtc = DateTime.UtcNow.AddMinutes(config.Sampling.ToneIntervalMinutes);
        Directory.CreateDirectory(folder);
        foreach (var kind in Enum.GetValues<ToneKind>())
        {
            var values = await RouterReader.ReadTonesAsync(session, config.Router, kind, cancellationToken);
            // Each line is the time followed by the values, appended to a file named after the
            // kind.
            await File.AppendAllTextAsync(Path.Combine(folder, $"{kind}.log"),
                string.Join(',', [now.ToString("HH:mm:ss", CultureInfo.InvariantCulture), .. values]) + Environment.NewLine,
                cancellationToken);
        }
    }

    /// <summary>
    /// With DataRetentionDays above 0, deletes the daily folders older than that many days.
    /// </summary>
    private void PruneOldData()
    {
        var days = _store.Config.Sampling.DataRetentionDays;
        if (days <= 0) return;
        // Folders dated before today minus the retention days are deleted; a folder dated exactly
        // that day stays.
        var oldest = DateTime.Today.AddDays(-days);
        foreach (var folder in Directory.GetDirectories(_store.DataDirectory))
        {
            // Folders whose names do not parse as a date are left alone.
            if (DateTime.TryParseExact(Path.GetFileName(folder), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var date) && date < oldest)
            {
                Directory.Delete(folder, true);
                _logger?.LogInformation("Deleted {Folder} (older than {Days} days)", folder, days);
            }
        }
    }
}
