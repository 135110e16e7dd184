using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Headless;
using ZenroFen.Services;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(ZenroFen.Tests.TestApplication))]

namespace ZenroFen.Tests;

public static class TestApplication
{
    /// <summary>
    /// Skia with headless drawing switched off makes bitmaps and rendering real, so tests can save
    /// PNGs and read pixel sizes.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<Application>().UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>
/// LoadAsync hands back the same instance it holds, so changes made to the loaded object are seen
/// without a save; SaveAsync swaps the instance.
/// </summary>
internal sealed class MemorySettings : ISettingsService
{
    public AppSettings Settings { get; set; } = new();
    public Task<AppSettings> LoadAsync() => Task.FromResult(Settings);
    public Task SaveAsync(AppSettings settings) { Settings = settings; return Task.CompletedTask; }
}

internal sealed class RecordingPlayer : IAudioPlayerService
{
    public List<string> Played { get; } = new();
    public Task PlayAsync(byte[]? sound, CancellationToken cancellationToken = default)
    {
        // Each sound is decoded as UTF-8 text, so tests write a name into a file and compare
        // played names in order; the lock guards concurrent plays.
        lock (Played) Played.Add(System.Text.Encoding.UTF8.GetString(sound ?? []));
        return Task.Delay(50, cancellationToken);
    }
}

internal sealed class RecordingStartup : IStartupService
{
    public List<bool> Calls { get; } = new();
    public bool Fail { get; set; }
    /// <summary>
    /// The call is recorded first; when Fail is set the exception is thrown at call time, not as a
    /// faulted task.
    /// </summary>
    public Task ApplyAsync(bool enabled) { Calls.Add(enabled); return Fail ? throw new IOException("kayıt reddedildi") : Task.CompletedTask; }
}

/// <summary>Runs the kiosk stand-in on a free loopback port with its own state folder.</summary>
internal sealed class KioskProcess : IDisposable
{
    private readonly Process _process;
    public int Port { get; }
    public string Folder { get; }

    public KioskProcess(string? folder = null, int port = 0, string? token = null)
    {
        Folder = folder ?? Directory.CreateTempSubdirectory("zenrofen-kiosk").FullName;
        Port = port != 0 ? port : FreePort();
        // Five levels up from bin/Debug/net10.0 of the test project is the repository root; the
        // kiosk's Debug build must already exist there.
        var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        var start = new ProcessStartInfo("dotnet", [Path.Combine(root, "stubs/Kiosk/bin/Debug/net10.0/Kiosk.dll"),
            "--port", Port.ToString(), "--data", Path.Combine(root, "stubs/Kiosk/data"), "--state", Folder, .. token is null ? Array.Empty<string>() : ["--token", token]])
        { RedirectStandardInput = true, RedirectStandardOutput = true };
        _process = Process.Start(start)!;
        _process.StandardOutput.ReadLine();
    }

    public string File(string name, string text) { var path = Path.Combine(Folder, name); System.IO.File.WriteAllText(path, text); return path; }

    public void Send(string command) => _process.StandardInput.WriteLine(command);

    /// <summary>
    /// Waiting for exit frees the port before a test starts another kiosk on it.
    /// </summary>
    public void Dispose() { _process.Kill(); _process.WaitForExit(); }

    /// <summary>
    /// Binding port 0 lets the OS pick a free port; it is released before the kiosk binds it, so
    /// another process could take it in between.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

internal static class Wait
{
    public static async Task Until(Func<bool> condition, string what)
    {
        // Polls every 50 ms up to 200 times, about 10 seconds, then asserts once more so the
        // message names what never happened.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition(), "timed out waiting for " + what);
    }
}
