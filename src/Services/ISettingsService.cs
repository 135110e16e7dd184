/*
 * Settings storage contract with a load, change and save helper.
 */
namespace ZenroFen.Services;

public interface ISettingsService
{
    Task<AppSettings> LoadAsync();
    Task SaveAsync(AppSettings settings);

    /// <summary>
    /// Applies the change to a freshly loaded copy; if the change throws, nothing is saved.
    /// </summary>
    public async Task UpdateAsync(Action<AppSettings> change)
    {
        var settings = await LoadAsync();
        change(settings);
        await SaveAsync(settings);
    }
}
