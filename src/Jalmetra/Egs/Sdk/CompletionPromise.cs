using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Jalmetra.Egs.Sdk
{
    /// <summary>
    /// A task that a native callback completes. Handle is passed to the native call as its client
    /// data; the callback gets this promise back through AsyncPinner.FromClientData, which frees it.
    /// </summary>
    internal class CompletionPromise<T>
    {
        private readonly TaskCompletionSource<T> _tcs =
            new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

        private readonly CancellationTokenRegistration _registration;

        public IntPtr Handle { get; }

        public Task<T> Task => _tcs.Task;

        public CompletionPromise(CancellationToken cancellationToken)
        {
            Handle = GCHandle.ToIntPtr(GCHandle.Alloc(this));
            // A cancelled caller stops waiting; the handle is still freed by the late callback.
            _registration = cancellationToken.Register(() => _tcs.TrySetCanceled(cancellationToken));
        }

        public void SetResult(T result)
        {
            _registration.Dispose();
            _tcs.TrySetResult(result);
        }

        public void SetException(Exception exception)
        {
            _registration.Dispose();
            _tcs.TrySetException(exception);
        }
    }
}
