/*
 * Shuts the computer down at the time that the latest access plans. SetAccess reports the plan, or
 * why there is none; a timer started by Start checks every 15 seconds. Once the local time reaches
 * the planned time, today's date is saved in LastAutoShutdownAttemptDate before the power service
 * is called, so the computer is asked at most once a day, also across a restart of the program.
 */
using System.Globalization;

namespace ZenroFen.Services;

public sealed class ScheduledShutdownService : IDisposable
{
    private readonly ISystemPowerService _power;
    private readonly ISettingsService _settings;
    private readonly TimeProvider _clock;
    private readonly SemaphoreSlim _checking = new(1, 1);
    private ComputerAccess? _access;
    private ITimer? _timer;

    public ScheduledShutdownService(ISystemPowerService power, ISettingsService settings, TimeProvider? clock = null)
    {
        _power = power;
        _settings = settings;
        _clock = clock ?? TimeProvider.System;
    }

    public event EventHandler<string>? StatusChanged;

    public void Start() => _timer ??= _clock.CreateTimer(_ => _ = CheckAsync(), null, TimeSpan.Zero, TimeSpan.FromSeconds(15));

    public void SetAccess(ComputerAccess access)
    {
        Volatile.Write(ref _access, access);
        StatusChanged?.Invoke(this, !access.Enabled || !access.AutoShutdownEnabled
            ? "Otomatik kapanma kapalı"
            : TryPlannedTime(access, out var time)
                ? $"Otomatik kapanma {time:HH:mm} için planlandı"
                : $"Otomatik kapanma saati geçersiz: {access.AutoShutdownTime}");
        _ = CheckAsync();
    }

    internal async Task CheckAsync()
    {
        // A check that is still running makes the next one return, so one due time gives one call.
        if (!await _checking.WaitAsync(0)) return;
        try
        {
            var access = Volatile.Read(ref _access);
            if (access is not { Enabled: true, AutoShutdownEnabled: true } || !TryPlannedTime(access, out var time)) return;
            var now = _clock.GetLocalNow();
            if (TimeOnly.FromTimeSpan(now.TimeOfDay) < time) return;
            var settings = await _settings.LoadAsync();
            var today = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (settings.LastAutoShutdownAttemptDate == today) return;
            await _settings.UpdateAsync(stored => stored.LastAutoShutdownAttemptDate = today);
            StatusChanged?.Invoke(this, $"Otomatik kapanma: bilgisayar kapatılıyor ({time:HH:mm})");
            _power.Shutdown();
        }
        catch (Exception exception) { StatusChanged?.Invoke(this, "Otomatik kapanma yapılamadı: " + exception.Message); }
        finally { _checking.Release(); }
    }

    private static bool TryPlannedTime(ComputerAccess access, out TimeOnly time) =>
        TimeOnly.TryParseExact(access.AutoShutdownTime, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out time);

    public void Dispose() => _timer?.Dispose();
}
