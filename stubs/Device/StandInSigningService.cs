// Stand-in for Apple's signing services, which this machine cannot reach. It does no code signing:
// the "signed" IPA is a plain copy of the original under the temp folder.
using SideLink.Core.Interfaces;
using SideLink.Core.Models;

namespace SideLink.Stubs.Device;

public class StandInSigningService : ISigningService
{
    public Task<string> SignIpaAsync(string ipaPath, SigningConfiguration config, IosDevice device, IProgress<AppOperationProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var signedPath = Path.Combine(Path.GetTempPath(), $"{Path.GetFileNameWithoutExtension(ipaPath)}-signed-{Guid.NewGuid():N}.ipa");
        File.Copy(ipaPath, signedPath);
        return Task.FromResult(signedPath);
    }
}
