/*
 * Shuts the computer down with the operating system's own shutdown command.
 */
using System.Diagnostics;

namespace ZenroFen.Services;

public sealed class SystemPowerService : ISystemPowerService
{
    public void Shutdown()
    {
        var arguments = OperatingSystem.IsWindows() ? new[] { "/s", "/t", "0" } : ["-h", "now"];
        using var process = Process.Start(new ProcessStartInfo("shutdown", arguments) { UseShellExecute = false, CreateNoWindow = true });
    }
}
