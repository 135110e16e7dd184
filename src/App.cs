/*
 * Starts a tray-resident desktop app. Once the framework is ready, it builds a singleton service
 * container, shows one shared main window, and starts the update and scheduled-shutdown services.
 * Both services are disposed when the desktop lifetime exits. Closing the window only hides it
 * (unless the operating system ends the session), and the tray and dock menu handlers reopen it or
 * end the process. Exit sets _isExitRequested and detaches the closing handler before calling
 * Shutdown, so the final close is not cancelled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using ZenroFen.Services;
using ZenroFen.ViewModels;
using ZenroFen.Views;
using System;

namespace ZenroFen;

public partial class App : Application
{
    private MainWindow? _mainWindow;
    /// <summary>
    /// Set only by ExitApplication; while it is false, a window close is turned into a hide, unless
    /// the application or the operating system is shutting down.
    /// </summary>
    private bool _isExitRequested;

    /// <summary>
    /// Holds null until OnFrameworkInitializationCompleted builds the container, so reading it
    /// earlier yields null.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var services = new ServiceCollection();
        ConfigureServices(services);
        Services = services.BuildServiceProvider();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The process keeps running while the window is hidden; only desktop.Shutdown in
            // ExitApplication ends it.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _mainWindow = Services.GetRequiredService<MainWindow>();
            desktop.MainWindow = _mainWindow;
            _mainWindow.Closing += MainWindow_OnClosing;

            var updater = Services.GetRequiredService<ClassroomUpdateService>();
            // The update is posted to the UI thread so the view model property is set there,
            // whichever thread raises the event; each resolve returns the same singleton view
            // model.
            updater.StatusChanged += value => Dispatcher.UIThread.Post(() =>
                Services.GetRequiredService<MainViewModel>().UpdateStatus = value);
            desktop.Exit += (_, _) => updater.Dispose();
            updater.Start();

            var shutdown = Services.GetRequiredService<ScheduledShutdownService>();
            desktop.Exit += (_, _) => shutdown.Dispose();
            shutdown.Start();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void MainWindow_OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_isExitRequested || e.CloseReason is WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown)
            return;

        e.Cancel = true;
        HideMainWindow();
    }

    private void TrayIcon_OnClicked(object? sender, EventArgs e)
    {
        ShowMainWindow();
    }

    private void ShowApplication_OnClick(object? sender, EventArgs e)
    {
        ShowMainWindow();
    }

    private void ExitApplication_OnClick(object? sender, EventArgs e)
    {
        ExitApplication();
    }

    public void ShowMainWindow()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_mainWindow is null)
                return;

            if (_mainWindow.WindowState == WindowState.Minimized)
                _mainWindow.RestoreWindowMode();

            _mainWindow.ShowInTaskbar = true;
            if (!_mainWindow.IsVisible)
                _mainWindow.Show();

            _mainWindow.Activate();
            // Turning Topmost on and then off brings the window in front of others without leaving
            // it pinned above them.
            _mainWindow.Topmost = true;
            _mainWindow.Topmost = false;
            _mainWindow.Focus();
        });
    }

    private void HideMainWindow()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_mainWindow is null)
                return;

            _mainWindow.ShowInTaskbar = false;
            _mainWindow.Hide();
        });
    }

    private void ExitApplication()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
                return;

            _isExitRequested = true;
            // Removing the handler lets the close raised during shutdown go through instead of
            // being turned into a hide.
            if (_mainWindow is not null)
                _mainWindow.Closing -= MainWindow_OnClosing;

            desktop.Shutdown();
        });
    }

    /// <summary>
    /// Every service is a singleton, so the window hidden on close is the same instance that is
    /// shown again later.
    /// </summary>
    private static void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IAudioPlayerService, AudioPlayerService>();
        services.AddSingleton<ITcpClientService, TcpClientService>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<UpdateActivity>();
        services.AddSingleton<ClassroomUpdateService>();
        services.AddSingleton<IStartupService, StartupService>();
        services.AddSingleton<ISystemPowerService, SystemPowerService>();
        services.AddSingleton<ScheduledShutdownService>();
        services.AddSingleton<MainWindow>();
    }
}
