/*
 * Unit and headless tests of the services around the main view model: scheduled shutdown driven by
 * a fake clock and a counting power stub, the XDG autostart entry, the settings file, the
 * tray-driven window lifetime, and the static rules for new cards, access scope and updates. Clock
 * and Power stand in for time and shutdown so a whole day's plan runs in a few calls. The lifetime
 * test runs its steps inside the dispatcher loop that desktop.Start drives and hands any failure
 * back through a captured variable.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using ZenroFen.Services;
using ZenroFen.ViewModels;

namespace ZenroFen.Tests;

public class ServiceTests
{
    /// <summary>
    /// A settable clock whose local zone is UTC, so a planned "14:30" is compared with the UTC time
    /// set here.
    /// </summary>
    private sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
    }

    /// <summary>
    /// Counts Shutdown calls instead of powering off.
    /// </summary>
    private sealed class Power : ISystemPowerService
    {
        public int Calls { get; private set; }
        public void Shutdown() => Calls++;
    }

    [Fact]
    public async Task Shuts_down_once_a_day_when_the_planned_time_comes_also_across_a_restart()
    {
        var settings = new MemorySettings();
        // 14:29 is one minute before the plan, so the first check only reports the plan.
        var clock = new Clock(new DateTimeOffset(2026, 12, 24, 14, 29, 0, TimeSpan.Zero));
        var power = new Power();
        var statuses = new List<string>();
        var shutdown = new ScheduledShutdownService(power, settings, clock);
        shutdown.StatusChanged += (_, text) => statuses.Add(text);
        var access = new ComputerAccess { Enabled = true, AutoShutdownEnabled = true, AutoShutdownTime = "14:30" };
        shutdown.SetAccess(access);
        await shutdown.CheckAsync();
        Assert.Equal("Otomatik kapanma 14:30 için planlandı", statuses[0]);
        Assert.Equal(0, power.Calls);

        // At 14:30 the first check shuts down; the second check and the restarted service share
        // the settings whose LastAutoShutdownAttemptDate is now 2026-12-24, so the count stays 1.
        clock.Now = clock.Now.AddMinutes(1);
        await shutdown.CheckAsync();
        await shutdown.CheckAsync();
        var restarted = new ScheduledShutdownService(power, settings, clock);
        restarted.SetAccess(access);
        await restarted.CheckAsync();
        Assert.Equal(1, power.Calls);
        Assert.Equal("2026-12-24", settings.Settings.LastAutoShutdownAttemptDate);

        // The first access message starts a check and saves the kiosk's name at the same time.
        ISettingsService file = new SettingsService(Path.Combine(Directory.CreateTempSubdirectory("zenrofen-settings").FullName, "settings.json"));
        // Defaults are saved first, so the file exists before the two writers below.
        await file.SaveAsync(new AppSettings());
        var first = new Power();
        // SetAccess alone, with no CheckAsync, is expected to start a check here.
        new ScheduledShutdownService(first, file, clock).SetAccess(access);
        // Runs while that check may save its date; both fields must survive, so neither write may
        // overwrite the other.
        await file.UpdateAsync(stored => stored.ComputerName = "Lab-1");
        await Wait.Until(() => first.Calls == 1, "shutdown");
        var saved = await file.LoadAsync();
        Assert.Equal(("Lab-1", "2026-12-24"), (saved.ComputerName, saved.LastAutoShutdownAttemptDate));
    }

    [Fact]
    public async Task A_malformed_time_or_a_disabled_switch_plans_nothing()
    {
        var power = new Power();
        var statuses = new List<string>();
        // At 23:00, "25:99" has no valid hour or minute and must be reported as invalid, and a
        // disabled switch must report off; neither shuts down.
        var shutdown = new ScheduledShutdownService(power, new MemorySettings(), new Clock(new DateTimeOffset(2026, 12, 24, 23, 0, 0, TimeSpan.Zero)));
        shutdown.StatusChanged += (_, text) => statuses.Add(text);
        shutdown.SetAccess(new ComputerAccess { Enabled = true, AutoShutdownEnabled = true, AutoShutdownTime = "25:99" });
        await shutdown.CheckAsync();
        shutdown.SetAccess(new ComputerAccess { Enabled = true, AutoShutdownEnabled = false, AutoShutdownTime = "14:30" });
        await shutdown.CheckAsync();
        Assert.Equal(["Otomatik kapanma saati geçersiz: 25:99", "Otomatik kapanma kapalı"], statuses);
        Assert.Equal(0, power.Calls);
    }

    [Fact]
    public async Task Start_at_login_creates_and_removes_the_autostart_entry()
    {
        var config = Directory.CreateTempSubdirectory("zenrofen-config").FullName;
        // XDG_CONFIG_HOME is process-wide, so the autostart entry lands in the temp folder, and
        // later tests in this process see it too.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        var entry = Path.Combine(config, "autostart", "ZenroFen.desktop");
        // Disabling with no entry present must not fail.
        await new StartupService().ApplyAsync(false);
        await new StartupService().ApplyAsync(true);
        // The Exec line holds the quoted path of the running process.
        Assert.Contains("Exec=\"" + Environment.ProcessPath + "\"", File.ReadAllText(entry));
        await new StartupService().ApplyAsync(false);
        Assert.False(File.Exists(entry));
    }

    [Fact]
    public async Task Settings_are_kept_in_the_file_and_a_missing_file_gives_the_defaults()
    {
        // The ZenroFen subfolder does not exist yet, so SaveAsync must create it; loading the
        // missing file first must give defaults, where StartAtLogin is true.
        var path = Path.Combine(Directory.CreateTempSubdirectory("zenrofen-settings").FullName, "ZenroFen", "settings.json");
        var settings = new SettingsService(path);
        Assert.True((await settings.LoadAsync()).StartAtLogin);
        await settings.SaveAsync(new AppSettings { ShowOnNewCard = true, WindowMode = "FullScreen", StartAtLogin = false });
        var loaded = await new SettingsService(path).LoadAsync();
        Assert.Equal((true, "FullScreen", false), (loaded.ShowOnNewCard, loaded.WindowMode, loaded.StartAtLogin));
    }

    [AvaloniaTheory, InlineData(true), InlineData(false)]
    public void Closing_hides_the_window_the_tray_opens_it_again_and_exits(bool fromTray)
    {
        var config = Directory.CreateTempSubdirectory("zenrofen-app").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        // Written through the parameterless SettingsService after XDG_CONFIG_HOME is pointed at
        // the temp folder; KioskPort 1 is the stored port.
        Task.Run(() => new SettingsService().SaveAsync(new AppSettings { KioskPort = 1 })).Wait();
        var desktop = new ClassicDesktopStyleApplicationLifetime();
        var app = new App { ApplicationLifetime = desktop };
        app.Initialize();
        app.OnFrameworkInitializationCompleted();
        var window = desktop.MainWindow!;
        // Finds the tray menu item by its header and raises its click through the bridge
        // interface, as a click in the tray would.
        void Click(string header) => ((INativeMenuItemExporterEventsImplBridge)TrayIcon.GetIcons(app)![0].Menu!.Items
            .OfType<NativeMenuItem>().First(item => item.Header == header)).RaiseClicked();
        // Exceptions inside the posted steps would not reach this test method, so they are stored
        // and the lifetime shut down so Start returns.
        Exception? failure = null;
        var exitClicked = false;
        // Start shows the main window and runs the loop until the lifetime shuts down, which also
        // stops the dispatcher; so the steps run inside it and this test awaits nothing.
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                await Wait.Until(() => window.IsVisible, "start");
                window.Close();
                await Wait.Until(() => !window.IsVisible, "close to tray");
                Click("Uygulamayı Aç");
                await Wait.Until(() => window.IsVisible, "open from the tray");
                // Set just before the exit so the final assertion proves every earlier step ran.
                exitClicked = true;
                if (fromTray) Click("Çıkış");
                else Assert.True(desktop.TryShutdown()); // as when the operating system ends the session
                await Wait.Until(() => false, "exit"); // never resumes once the exit stops the loop
            }
            catch (Exception exception) { failure = exception; desktop.Shutdown(); }
        });
        // Blocks until the lifetime shuts down by the tray, by TryShutdown or by the catch.
        desktop.Start();
        Assert.Null(failure);
        // The window must be hidden once the exit has run.
        Assert.True(exitClicked && !window.IsVisible);
    }

    [AvaloniaFact]
    public async Task A_failed_login_registration_shows_in_the_preferences_status()
    {
        var startup = new RecordingStartup { Fail = true };
        // KioskPort 1 is given to the client; the model's own settings are a separate store.
        var model = new MainViewModel(new TcpClientService(new MemorySettings { Settings = { KioskPort = 1 } }, Path.GetTempFileName()),
            new MemorySettings(), new RecordingPlayer(), startupService: startup);
        // The model applies the start-at-login preference once on its own; only after that call
        // does the test change it.
        await Wait.Until(() => startup.Calls.Count == 1, "start-up registration");
        // This second call throws, and the model must report the exception message in its
        // preferences status.
        model.StartAtLogin = false;
        await Wait.Until(() => model.PreferencesStatus.StartsWith("Tercih uygulanamadı: kayıt reddedildi"), "failure status");
    }

    [Fact]
    public void Rules_for_cards_access_scope_and_updates()
    {
        // A classroom access that is enabled, for classroom 1.
        var classroom = new ComputerAccess { Enabled = true, Role = "Classroom", ClassroomId = 1 };
        TcpMessage Scan(long classroomId) => new() { Message = "NewAbsences", LastAbsences = new AbsencesStudent { ClassroomId = classroomId } };
        // A scan counts as a new card for the matching classroom, not for classroom 2; a Manager
        // sees every classroom; an access that is not enabled sees none.
        Assert.True(MainViewModel.IsNewCardMessage(Scan(1), classroom));
        Assert.False(MainViewModel.IsNewCardMessage(Scan(2), classroom));
        Assert.True(MainViewModel.IsNewCardMessage(Scan(2), new ComputerAccess { Enabled = true, Role = "Manager" }));
        Assert.False(MainViewModel.IsNewCardMessage(Scan(1), new ComputerAccess { Role = "Classroom", ClassroomId = 1 }));

        // DisplayName and Revision alone do not change the scope, while AnnouncementsEnabled does.
        Assert.False(MainViewModel.AccessScopeChanged(classroom, new ComputerAccess { Enabled = true, Role = "Classroom", ClassroomId = 1, DisplayName = "x", Revision = 3 }));
        Assert.True(MainViewModel.AccessScopeChanged(classroom, new ComputerAccess { Enabled = true, Role = "Classroom", ClassroomId = 1, AnnouncementsEnabled = true }));

        // Builds an offered release for this app's platform and architecture, with Update true and
        // the policy's channel matching the release's.
        ClassroomUpdateService.LatestRelease Latest(string version, bool policy = true, string channel = "stable") =>
            new(true, new(policy, channel), new(version, ApplicationIdentity.Platform, ApplicationIdentity.Architecture, channel));
        // Only 1.2.0 over 1.1.4 with policy on and the stable channel passes; the same version,
        // policy off or the beta channel are refused.
        Assert.True(ClassroomUpdateService.CanUpdate(Latest("1.2.0"), "1.1.4"));
        Assert.False(ClassroomUpdateService.CanUpdate(Latest("1.1.4"), "1.1.4"));
        Assert.False(ClassroomUpdateService.CanUpdate(Latest("1.2.0", policy: false), "1.1.4"));
        Assert.False(ClassroomUpdateService.CanUpdate(Latest("1.2.0", channel: "beta"), "1.1.4"));
    }
}
