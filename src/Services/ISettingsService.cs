/*
 * Settings storage contract with a load, change and save helper.
 */
namespace ZenroFen.Services;

public interface ISettingsService
{
    private static readonly SemaphoreSlim UpdateGate = new(1, 1);

    Task<AppSettings> LoadAsync();
    Task SaveAsync(AppSettings settings);

    /// <summary>
    /// Applies the change to a freshly loaded copy; if the change throws, nothing is saved. Updates
    /// run one at a time, so one update never saves over another's change.
    /// </summary>
    public async Task UpdateAsync(Action<AppSettings> change)
    {
        await UpdateGate.WaitAsync();
        try
        {
            var settings = await LoadAsync();
            change(settings);
            await SaveAsync(settings);
        }
        finally { UpdateGate.Release(); }
    }
}
