/*
 * Defines one asynchronous, cancellable operation that returns anisette headers as string
 * name-value pairs.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SideLink.Signing
{
    public interface IAnisetteClient
    {
        Task<Dictionary<string, string>> GetAnisetteHeadersAsync(CancellationToken cancellationToken = default);
    }
}
