using SideLink.Core.Models;

namespace SideLink.Core.Interfaces;

/// <summary>
/// Signs IPA bundles for a device.
/// </summary>
public interface ISigningService
{
    /// <summary>
    /// Signs the IPA at <paramref name="ipaPath"/> and returns the path of the signed IPA.
    /// </summary>
    Task<string> SignIpaAsync(string ipaPath, SigningConfiguration config, IosDevice device, IProgress<AppOperationProgress>? progress = null, CancellationToken cancellationToken = default);
}
