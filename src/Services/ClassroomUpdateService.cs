/*
 * Background updater that installs a newer build through Velopack when the app can restart. Start
 * launches one worker loop. Every five minutes it asks the release server for the latest release,
 * compares it with the running version, then fetches, validates and downloads the matching
 * Velopack asset. It then waits for UpdateActivity to allow a restart, confirms the server still
 * offers that version, stops the TCP client and applies the update. Progress goes out through
 * StatusChanged, and failures go to a log file that rotates.
 */
using System.IO;
using System.Linq;
using System.Net.Http.Json;

namespace ZenroFen.Services;

internal sealed class ClassroomUpdateService : IDisposable
{
    /// <summary>
    /// Base address for both the latest-release query and the Velopack feed path.
    /// </summary>
    internal static readonly string UpdateRoot = Environment.GetEnvironmentVariable("ZENROFEN_UPDATE_ROOT") ?? "https://core.classroom.example/api/v1/external/classroom-app/update";
    private readonly UpdateActivity _activity;
    private readonly ITcpClientService _tcpClient;
    private readonly CancellationTokenSource _stop = new();
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private Task? _worker;

    public ClassroomUpdateService(UpdateActivity activity, ITcpClientService tcpClient)
    {
        _activity = activity;
        _tcpClient = tcpClient;
    }

    public event Action<string>? StatusChanged;

    public void Start()
    {
        if (ApplicationIdentity.IsStoreBuild)
        {
            Report("Sürüm " + ApplicationIdentity.Version + " · Microsoft Store");
            return;
        }

        if (_worker is not null) return;
        // The null check stops repeated Start calls from launching a second loop; the worker runs
        // on the thread pool, so StatusChanged handlers are called off the UI thread.
        _worker = Task.Run(() => RunAsync(_stop.Token));
    }

    private async Task RunAsync(CancellationToken token)
    {
        try
        {
            if (!ApplicationIdentity.IsSupported)
            {
                Report("Bu mimari için güncelleme paketi yok");
                return;
            }

            var manager = new Velopack.UpdateManager(
                FeedUrl(ApplicationIdentity.Platform, ApplicationIdentity.Architecture),
                new Velopack.UpdateOptions
                {
                    ExplicitChannel = ApplicationIdentity.Channel,
                    AllowVersionDowngrade = false
                });
            // Velopack updates only an installed copy whose app id matches this package; otherwise
            // the worker ends.
            if (!manager.IsInstalled || manager.AppId != ApplicationIdentity.PackageId)
            {
                Report("Otomatik güncelleme için yeni kurulum paketi gerekli");
                return;
            }

            while (!token.IsCancellationRequested)
            {
                try
                {
                    var latest = await LatestAsync(token);
                    // Velopack is consulted only after the server reports a newer release for this
                    // platform, architecture and channel.
                    if (CanUpdate(latest, ApplicationIdentity.Version))
                    {
                        var update = await manager.CheckForUpdatesAsync().WaitAsync(token);
                        // CanUpdate returned true, so latest is not null here; a missing or
                        // mismatched asset waits five minutes, and continue skips the trailing
                        // delay.
                        if (update is null || !ValidAsset(update.TargetFullRelease, latest!.Release.Version))
                        {
                            await Task.Delay(TimeSpan.FromMinutes(5), token);
                            continue;
                        }

                        Report(latest.Release.Version + " indiriliyor");
                        await manager.DownloadUpdatesAsync(update, cancelToken: token);
                        Report(latest.Release.Version + " hazır, boşta bekleniyor");
                        // Up to 30 tries ten seconds apart, about five minutes in all; if none
                        // gets through, the next pass runs the whole check again.
                        for (var attempt = 0; attempt < 30; attempt++)
                        {
                            await Task.Delay(TimeSpan.FromSeconds(10), token);
                            if (!_activity.TryBeginRestart()) continue;
                            try
                            {
                                var current = await LatestAsync(token);
                                // Asks the server again just before installing, so a release that
                                // was withdrawn or replaced during the wait is not applied.
                                if (!CanUpdate(current, ApplicationIdentity.Version) ||
                                    current!.Release.Version != latest.Release.Version)
                                    break;
                                // A cancellation that arrives while the TCP client is stopping
                                // aborts the install.
                                await _tcpClient.StopAsync(token);
                                token.ThrowIfCancellationRequested();
                                Report(latest.Release.Version + " kuruluyor");
                                manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
                                break;
                            }
                            finally
                            {
                                // Runs whether the install was skipped, failed or threw: every
                                // granted restart is paired with CancelRestart, and the TCP client
                                // restarts unless shutdown is under way.
                                _activity.CancelRestart();
                                if (!token.IsCancellationRequested) await _tcpClient.StartAsync(token);
                            }
                        }
                    }
                    else Report("Sürüm " + ApplicationIdentity.Version);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Cancellation ends the worker; any other failure is logged and retried on the
                    // next pass.
                    return;
                }
                catch (Exception ex)
                {
                    Report("Güncelleme kontrolü ertelendi");
                    Log(ex.GetType().Name + ": " + ex.Message);
                }

                await Task.Delay(TimeSpan.FromMinutes(5), token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Reached for failures outside the polling loop, such as building the UpdateManager;
            // the worker then ends.
            Report("Güncelleme başlatılamadı");
            Log(ex.Message);
        }
    }

    private Task<LatestRelease?> LatestAsync(CancellationToken token)
    {
        return _http.GetFromJsonAsync<LatestRelease>(
            $"{UpdateRoot}/latest?platform={ApplicationIdentity.Platform}&architecture={ApplicationIdentity.Architecture}&version={ApplicationIdentity.Version}&channel={ApplicationIdentity.Channel}", token);
    }

    internal static string FeedUrl(string platform, string architecture)
    {
        if (!ApplicationIdentity.IsSupportedTarget(platform, architecture))
            throw new ArgumentException("Unsupported target");
        return $"{UpdateRoot}/feed/{platform}/{architecture}/";
    }

    internal static bool CanUpdate(LatestRelease? latest, string currentVersion)
    {
        // The policy must be enabled, and every field must match this build's platform,
        // architecture and channel; unparsable versions fail the check.
        if (latest is not { Update: true, Policy.Enabled: true, Policy.Channel: ApplicationIdentity.Channel } || latest.Release is not { } release ||
            release.Platform != ApplicationIdentity.Platform ||
            release.Architecture != ApplicationIdentity.Architecture ||
            release.Channel != ApplicationIdentity.Channel ||
            !Version.TryParse(currentVersion, out var current) ||
            !Version.TryParse(release.Version, out var remote))
            return false;
        // Only strictly newer versions pass: current 1.3.0 against remote 1.4.0 gives true, equal
        // versions give false, and 1.4.0-beta fails Version parsing.
        return remote > current;
    }

    /// <summary>
    /// Accepts only a full package for this app at the expected version, sized from 1 byte up to
    /// 512 MiB, with a 64-hex-digit SHA-256 and a bare file name made of a 32-digit hex GUID plus
    /// .nupkg.
    /// </summary>
    internal static bool ValidAsset(Velopack.VelopackAsset asset, string expectedVersion)
        => asset.PackageId == ApplicationIdentity.PackageId &&
            asset.Type == Velopack.VelopackAssetType.Full &&
            asset.Version.ToString() == expectedVersion &&
            asset.Size is > 0 and <= 512 * 1024 * 1024 &&
            asset.SHA256 is { Length: 64 } && asset.SHA256.All(Uri.IsHexDigit) &&
            Guid.TryParseExact(Path.GetFileNameWithoutExtension(asset.FileName), "N", out _) &&
            asset.FileName.EndsWith(".nupkg", StringComparison.Ordinal) &&
            Path.GetFileName(asset.FileName) == asset.FileName;

    private void Report(string value) => StatusChanged?.Invoke(value);

    private static void Log(string value)
    {
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ApplicationIdentity.DataFolder);
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "updates.log");
            // Past 256 KiB the log replaces the single .previous file, so at most two files are
            // kept.
            if (File.Exists(file) && new FileInfo(file).Length > 262144) File.Move(file, file + ".previous", true);
            File.AppendAllText(file, $"{DateTimeOffset.UtcNow:O} {value}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// Cancels the worker without waiting for it to finish.
    /// </summary>
    public void Dispose() => _stop.Cancel();
    internal sealed record UpdatePolicy(bool Enabled, string Channel);
    internal sealed record Release(string Version, string Platform, string Architecture, string Channel);
    internal sealed record LatestRelease(bool Update, UpdatePolicy Policy, Release? Release);
}
