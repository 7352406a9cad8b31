/*
 * A completion promise for a query; TaskWrapper.ToTask returns its value.
 */
using System.Threading;

namespace Jalmetra.Egs.Sdk
{
    internal class QueryResult<T> : CompletionPromise<T>
    {
        public QueryResult(CancellationToken cancellationToken) : base(cancellationToken)
        {
        }
    }
}
