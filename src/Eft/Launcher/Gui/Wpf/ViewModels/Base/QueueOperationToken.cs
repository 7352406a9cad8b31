using System.Threading.Tasks;

namespace Eft.Launcher.Gui.Wpf.ViewModels.Base
{
    /// <summary>
    /// Handed to a queued operation; <see cref="Release"/> frees the queue for the next operation before this one
    /// ends. Releasing more than once does nothing.
    /// </summary>
    public sealed class QueueOperationToken
    {
        private readonly TaskCompletionSource<bool> _released = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal Task Released => _released.Task;

        public void Release()
        {
            _released.TrySetResult(true);
        }
    }
}
