/*
 * Contract for a named adapter that sends a string payload asynchronously and reports a send
 * result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ZenmeDex
{
    public interface IFiscalAdapter { string Name { get; } Task<FiscalSendResult> SendAsync(string payload, CancellationToken cancellationToken = default); }
}
