using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Runs every queued task in arrival order on one background thread, so native calls made through
/// it never overlap.
/// </summary>
internal class DedicatedTaskScheduler : TaskScheduler, IDisposable
{
	private readonly Thread workerThread;

	private readonly LinkedList<Task> taskQueue = new LinkedList<Task>();

	private readonly ManualResetEventSlim taskEnqueued = new ManualResetEventSlim();

	private readonly CancellationTokenSource cancellationSource = new CancellationTokenSource();

	public override int MaximumConcurrencyLevel => 1;

	public DedicatedTaskScheduler()
	{
		workerThread = new Thread(ThreadStart)
			{Name = "StaThreadTaskScheduler", IsBackground = true};
		workerThread.Start();
	}

	[SuppressMessage("ReSharper", "InconsistentlySynchronizedField")]
	protected override IEnumerable<Task> GetScheduledTasks()
	{
		var lockTaken = false;
		try
		{
			Monitor.Enter(this.taskQueue, ref lockTaken);
			foreach (Task task in this.taskQueue)
			{
				yield return task;
			}
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(this.taskQueue);
			}
		}
	}

	protected override void QueueTask(Task task)
	{
		lock (this.taskQueue)
		{
			this.taskQueue.AddLast(task);
		}

		this.taskEnqueued.Set();
	}

	protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
	{
		// Inlining is allowed only on the worker thread itself; a queued task runs inline only if
		// it can still be pulled from the queue, so it never runs twice.
		return Environment.CurrentManagedThreadId == workerThread.ManagedThreadId
		       && (!taskWasPreviouslyQueued || this.TryDequeue(task))
		       && this.TryExecuteTask(task);
	}

	protected override bool TryDequeue(Task task)
	{
		var lockTaken = false;
		try
		{
			Monitor.Enter(this.taskQueue, ref lockTaken);
			return this.taskQueue.Remove(task);
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(this.taskQueue);
			}
		}
	}

	private void ThreadStart()
	{
		try
		{
			var cancellationToken = this.cancellationSource.Token;
			while (true)
			{
				// Reset comes after the wake-up and before draining, so a task queued during the
				// drain sets the event again and is not missed.
				this.taskEnqueued.Wait(cancellationToken);
				cancellationToken.ThrowIfCancellationRequested();
				this.taskEnqueued.Reset();

				// Drains until empty, taking each task under the lock but running it outside, so
				// QueueTask is never blocked by a running task.
				while (true)
				{
					Task task;
					var lockTaken = false;
					try
					{
						Monitor.Enter(this.taskQueue, ref lockTaken);
						if (this.taskQueue.Count == 0)
						{
							break;
						}

						task = this.taskQueue.First.Value;
						this.taskQueue.RemoveFirst();
					}
					finally
					{
						if (lockTaken)
						{
							Monitor.Exit(this.taskQueue);
						}
					}

					this.TryExecuteTask(task);
				}
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (ObjectDisposedException)
		{
		}
	}

	public void Dispose()
	{
		// Cancelling wakes the worker out of Wait, and its OperationCanceledException ends the
		// thread; a worker still running a task ends at its next Wait, on the disposed event. Tasks
		// still queued are not run.
		this.cancellationSource?.Cancel();
		this.cancellationSource?.Dispose();
		this.taskEnqueued.Dispose();
	}
}
