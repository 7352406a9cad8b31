using System;
using System.Threading;
using System.Threading.Tasks;

namespace Eft.Launcher.Gui.Wpf.ViewModels.Base
{
    /// <summary>
    /// Runs queued operations one at a time. The next one starts when the running one ends or releases its token.
    /// </summary>
    internal sealed class SingleOperationQueue
    {
        private readonly SemaphoreSlim _slot = new SemaphoreSlim(1, 1);

        public async Task Execute(Func<QueueOperationToken, Task> operation, CancellationToken cancellationToken = default)
        {
            await _slot.WaitAsync(cancellationToken);
            var token = new QueueOperationToken();
            Task running;
            try
            {
                running = operation(token);
            }
            catch
            {
                _slot.Release();
                throw;
            }

            // The slot is given back once, by whichever comes first: the operation's end or its token.
            _ = Task.WhenAny(running, token.Released).ContinueWith(_ => _slot.Release(), TaskScheduler.Default);
            await running;
        }
    }
}
