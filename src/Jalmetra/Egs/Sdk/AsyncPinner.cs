/*
 * Creates the promise types that a native SDK callback completes, each tied to a cancellation
 * token. It also recovers a promise from the client-data pointer the callback receives.
 * FromClientData frees the handle, so it must run exactly once per promise.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Jalmetra.Egs.Sdk
{
    internal static class AsyncPinner
    {
        public static CompletionPromise<T> CreateCompletionPromise<T>(CancellationToken cancellationToken)
            => new CompletionPromise<T>(cancellationToken);

        public static IngestResult Create(CancellationToken cancellationToken)
            => new IngestResult(cancellationToken);

        public static QueryResult<T> Create<T>(CancellationToken cancellationToken)
            => new QueryResult<T>(cancellationToken);

        /// <summary>
        /// Gives back the promise whose Handle was passed as client data, and frees the handle.
        /// </summary>
        public static unsafe TPromise FromClientData<TPromise>(void* clientData)
            where TPromise : class
        {
            var handle = GCHandle.FromIntPtr((IntPtr) clientData);
            var promise = (TPromise) handle.Target;
            // Freed after Target is read; from here the promise stays alive only through the
            // returned reference.
            handle.Free();
            return promise;
        }
    }
}
