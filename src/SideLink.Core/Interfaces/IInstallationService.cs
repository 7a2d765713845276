using SideLink.Core.Models;

namespace SideLink.Core.Interfaces;

/// <summary>
/// Installs signed IPA bundles on a device.
/// </summary>
public interface IInstallationService
{
    /// <summary>
    /// Installs the IPA at <paramref name="ipaPath"/> and returns whether the device took it.
    /// </summary>
    Task<bool> InstallIpaAsync(string ipaPath, IosDevice device, IProgress<AppOperationProgress>? progress = null, CancellationToken cancellationToken = default);
}
