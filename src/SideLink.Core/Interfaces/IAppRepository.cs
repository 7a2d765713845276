using SideLink.Core.Models;

namespace SideLink.Core.Interfaces;

/// <summary>
/// Persists the catalogue of managed apps.
/// </summary>
public interface IAppRepository
{
    Task<IReadOnlyList<ManagedApp>> GetAllAppsAsync();
    Task<ManagedApp?> GetAppByIdAsync(string id);
    Task<ManagedApp?> GetAppByBundleIdAsync(string bundleId, string deviceUdid);
    Task SaveAppAsync(ManagedApp app);
    Task DeleteAppAsync(string id);
    Task UpdateStatusAsync(string id, AppLifecycleStatus status, string? errorMessage = null);
}
