/*
 * Turns the computer off.
 */
namespace ZenroFen.Services;

public interface ISystemPowerService
{
    void Shutdown();
}
