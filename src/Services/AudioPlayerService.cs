/*
 * Plays sound bytes through the operating system's own player: the bytes go to a temporary file,
 * which aplay (Linux), afplay (macOS) or the .NET SoundPlayer in PowerShell (Windows) plays to the
 * end. Empty sounds are skipped.
 */
using System.Diagnostics;

namespace ZenroFen.Services;

public sealed class AudioPlayerService : IAudioPlayerService
{
    public async Task PlayAsync(byte[]? sound, CancellationToken cancellationToken = default)
    {
        if (sound is null || sound.Length == 0) return;
        var file = Path.Combine(Path.GetTempPath(), "zenrofen-" + Guid.NewGuid().ToString("N") + ".wav");
        await File.WriteAllBytesAsync(file, sound, cancellationToken);
        try
        {
            var start = OperatingSystem.IsWindows()
                ? new ProcessStartInfo("powershell", ["-NoProfile", "-Command", $"(New-Object Media.SoundPlayer '{file.Replace("'", "''")}').PlaySync()"])
                : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "afplay" : "aplay", OperatingSystem.IsMacOS() ? [file] : ["-q", file]);
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            using var process = Process.Start(start) ?? throw new InvalidOperationException("Ses çalınamadı.");
            try { await process.WaitForExitAsync(cancellationToken); }
            catch (OperationCanceledException) { process.Kill(); throw; }
            if (process.ExitCode != 0) throw new InvalidOperationException("Ses çalınamadı: çıkış kodu " + process.ExitCode);
        }
        finally { File.Delete(file); }
    }
}
