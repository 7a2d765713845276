// Stand-in for the iPhone connected over USB, which this machine does not have. It takes a package
// only when it opens as a zip archive holding a Payload/ folder, as an IPA does, and refuses any
// other file, as a device refusing the install.
using System.IO.Compression;
using SideLink.Core.Interfaces;
using SideLink.Core.Models;

namespace SideLink.Stubs.Device;

public class StandInInstallationService : IInstallationService
{
    public Task<bool> InstallIpaAsync(string ipaPath, IosDevice device, IProgress<AppOperationProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            using var archive = ZipFile.OpenRead(ipaPath);
            return Task.FromResult(archive.Entries.Any(e => e.FullName.StartsWith("Payload/", StringComparison.Ordinal)));
        }
        catch (InvalidDataException)
        {
            return Task.FromResult(false);
        }
    }
}
