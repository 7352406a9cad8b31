/*
 * Each method awaits twice. It first awaits the issued task, which yields the promise once the
 * native call has been made. It then awaits the promise's own task, which finishes when the
 * callback completes it. A fault or cancellation of either task surfaces from the returned task.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Jalmetra.Egs.Sdk
{
    /// <summary>
    /// Turns the scheduler task that issued a native call into the task its callback completes.
    /// </summary>
    internal static class TaskWrapper
    {
        public static async Task<T> Unwrap<T>(Task<CompletionPromise<T>> issued, CancellationToken cancellationToken)
        {
            var promise = await issued.ConfigureAwait(false);
            return await promise.Task.ConfigureAwait(false);
        }

        public static async Task ToTask(Task<IngestResult> issued, CancellationToken cancellationToken)
        {
            var promise = await issued.ConfigureAwait(false);
            // The bool result is dropped; only completion or failure is passed on.
            await promise.Task.ConfigureAwait(false);
        }

        public static async Task<T> ToTask<T>(Task<QueryResult<T>> issued, CancellationToken cancellationToken)
        {
            var promise = await issued.ConfigureAwait(false);
            return await promise.Task.ConfigureAwait(false);
        }
    }
}
