/*
 * Registers or removes this program's start at login.
 */
namespace ZenroFen.Services;

public interface IStartupService
{
    Task ApplyAsync(bool enabled);
}
