/*
 * A bool completion promise; TaskWrapper.ToTask awaits it and drops the value.
 */
using System.Threading;

namespace Jalmetra.Egs.Sdk
{
    internal class IngestResult : CompletionPromise<bool>
    {
        public IngestResult(CancellationToken cancellationToken) : base(cancellationToken)
        {
        }
    }
}
