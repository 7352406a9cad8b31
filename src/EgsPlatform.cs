/*
 * Holds a native platform handle, hands out lazily created clients for its sub-interfaces and
 * keeps the platform ticking. The constructor starts a thread-pool loop that runs Tick every
 * TickInterval until stoppingToken is cancelled. Each Tick goes through the same task factory that
 * every client receives, and the loop waits for it to finish.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Jalmetra.Egs.Sdk.Achievements;
using Jalmetra.Egs.Sdk.Auth;
using Jalmetra.Egs.Sdk.Connect;
using Jalmetra.Egs.Sdk.Ecom;
using Jalmetra.Egs.Sdk.Platform;
using Jalmetra.Egs.Sdk.Stats;
using JetBrains.Annotations;
using NotNullAttribute = JetBrains.Annotations.NotNullAttribute;

[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
[SuppressMessage("ReSharper", "PossibleNullReferenceException")]
internal class EgsPlatform : IEgsPlatform
{
	[NotNull]
	public EgsSdkPlatformOptions Options { get; }

	private readonly unsafe void* handle;

	private readonly TaskFactory taskFactory;

	[CanBeNull]
	private IEgsAchievements achievements;

	[CanBeNull]
	private IEgsAuth auth;

	[CanBeNull]
	private IEgsConnect connect;

	[CanBeNull]
	private IEgsEcom ecom;

	[CanBeNull]
	private IEgsStats stats;

	/// <summary>
	/// Each client is created on first read, and the cached instance is returned after that.
	/// </summary>
	public unsafe IEgsAchievements Achievements =>
		this.achievements ?? (this.achievements =
			new AchievementsClient(EosSdkNative.PlatformNative.GetAchievementsInterface(this.handle), this.taskFactory));

	public unsafe IEgsAuth Auth =>
		this.auth ?? (this.auth =
			new AuthClient(EosSdkNative.PlatformNative.GetAuthInterface(this.handle), this.taskFactory));

	public unsafe IEgsConnect Connect =>
		this.connect ?? (this.connect =
			new ConnectClient(EosSdkNative.PlatformNative.GetConnectInterface(this.handle),
				this.taskFactory));

	public unsafe IEgsEcom Ecom =>
		this.ecom ?? (this.ecom =
			new EcomClient(EosSdkNative.PlatformNative.GetEcomInterface(this.handle), this.taskFactory));

	public unsafe IEgsStats Stats =>
		this.stats ?? (this.stats =
			new EgsStatsClient(EosSdkNative.PlatformNative.GetStatsInterface(this.handle), this.taskFactory));

	public unsafe EgsPlatform([NotNull] void* handle, EgsSdkPlatformOptions options,
		TaskFactory taskFactory, CancellationToken stoppingToken)
	{
		this.handle = handle;
		this.Options = options;
		this.taskFactory = taskFactory;
		// Ticking starts as soon as the platform is built, on a thread-pool thread, so the
		// constructor returns without waiting.
		this.QueueTickWorkItem(stoppingToken);
	}

	private void QueueTickWorkItem(CancellationToken stoppingToken)
	{
		ThreadPool.QueueUserWorkItem(this.OnWorkItem, stoppingToken);
	}

	public unsafe void Tick()
	{
		EosSdkNative.PlatformNative.Tick(this.handle);
	}

	private void ExecuteTickWorkItem(CancellationToken stoppingToken)
	{
		try
		{
			while (!stoppingToken.IsCancellationRequested)
			{
				// WaitOne returns true once stoppingToken is cancelled, so Tick runs only when a
				// full interval passed without cancellation.
				if (!stoppingToken.WaitHandle.WaitOne(this.Options.TickInterval))
				{
					// Blocking on the started task means this loop has only one Tick pending at a
					// time. If the token is cancelled first, the cancellation exception from
					// GetResult ends the loop.
					this.taskFactory.StartNew(this.Tick, stoppingToken).ConfigureAwait(false).GetAwaiter()
						.GetResult();
				}
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception)
		{
			// Any other failure queues a fresh work item, which restarts the loop with the same
			// token.
			this.QueueTickWorkItem(stoppingToken);
		}
	}

	[UsedImplicitly]
	private void OnWorkItem(object state)
	{
		this.ExecuteTickWorkItem((CancellationToken)state);
	}
}
