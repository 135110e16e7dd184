/*
 * Binds the main window to its view model and keeps the window mode in step with saved settings.
 * When the window opens, it loads settings, fits the size limits to the current screen's working
 * area, centres the window and applies the saved mode. Only after that are later non-minimized
 * state changes saved through the view model. The last expanded state is kept so that a card
 * request can bring a minimized window back in that mode.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using ZenroFen.Services;
using ZenroFen.ViewModels;
using System;

namespace ZenroFen.Views;

public partial class MainWindow : Window
{
    private bool _restored; // Pencere ilk açılmadan kaydetmemek için.
    private WindowState _expandedState = WindowState.Normal;

    public MainWindow()
    {
        InitializeComponent();
    }

    // DI constructor’ı ViewModel da enjekte edilsin diye
    public MainWindow(MainViewModel viewModel, ISettingsService settingsService) : this()
    {
        DataContext = viewModel;

        // Kart üzerinden açıldığında geri getir.
        viewModel.CardWindowRequested += (_, _) => RevealForCard();
        viewModel.FullScreenRequested += (_, enabled) =>
            WindowState = enabled ? WindowState.FullScreen : WindowState.Normal;

        // Kayıtlı pencere modunu uygula.
        Opened += async (_, _) =>
        {
            var settings = await settingsService.LoadAsync();

            // Pencere, bulunduğu ekranın çalışma alanından büyük kalmasın ve ortalansın.
            if (Screens.ScreenFromWindow(this)?.WorkingArea is { } workingArea)
            {
                // Working area is in physical pixels, so dividing by scaling gives window units;
                // e.g. a working height of 1040 at scaling 1.5 is 693.3, so Height 850 shrinks to
                // 693.3.
                var scaling = Screens.ScreenFromWindow(this)!.Scaling;
                MinWidth  = Math.Min(MinWidth, workingArea.Width / scaling);
                MinHeight = Math.Min(MinHeight, workingArea.Height / scaling);
                Width  = Math.Min(Width,  workingArea.Width  / scaling);
                Height = Math.Min(Height, workingArea.Height / scaling);

                // Position is in pixels, so Width is scaled back; e.g. (1920 - 1200 * 1.5) / 2 =
                // 60.
                Position = new PixelPoint(
                    workingArea.X + (int)((workingArea.Width  - Width  * scaling) / 2),
                    workingArea.Y + (int)((workingArea.Height - Height * scaling) / 2));
            }

            // This assignment runs while _restored is still false, so the loaded mode is not saved
            // again.
            WindowState = settings.WindowMode switch
            {
                "FullScreen" => WindowState.FullScreen,
                "Maximized"  => WindowState.Maximized,
                _            => WindowState.Normal
            };

            _expandedState = WindowState;
            _restored = true;
        };

        PropertyChanged += async (_, change) =>
        {
            // Skipping Minimized means the saved mode and _expandedState only ever hold a visible
            // mode.
            if (!_restored || change.Property != WindowStateProperty || WindowState == WindowState.Minimized)
            {
                return;
            }

            _expandedState = WindowState;
            await viewModel.SaveWindowModeAsync(WindowState.ToString());
        };
    }

    private void RevealForCard()
    {
        // A window that is visible and not minimized is left as it is.
        if (IsVisible && WindowState != WindowState.Minimized)
        {
            return;
        }

        RestoreWindowMode();
        ShowInTaskbar = true;
        Show();
        Activate();
    }

    public void RestoreWindowMode()
    {
        if (WindowState == WindowState.Minimized)
            WindowState = _expandedState;
    }
}
