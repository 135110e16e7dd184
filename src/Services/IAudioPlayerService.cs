/*
 * Plays one announcement sound that the kiosk sent.
 */
namespace ZenroFen.Services;

public interface IAudioPlayerService
{
    Task PlayAsync(byte[]? sound, CancellationToken cancellationToken = default);
}
