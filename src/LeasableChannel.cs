/*
 * Wraps a channel so that one tenant at a time can own it, and forwards all download, error and
 * diagnostic calls to the wrapped channel. TryLease and Dispose(reason) move the ownership flag
 * with compare-and-exchange, so of several concurrent callers only one wins each step. The winner
 * then fires OnLeased or OnLeaseRevoked. Dispose() revokes any lease and then disposes the wrapped
 * channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Jalmetra.Network.MultichannelDownloading;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

internal class LeasableChannel : IChannel
{
	// Fields and Properties

	private Action<LeasableChannel> _leasedHandler;
	private Action<LeasableChannel, ChannelRevokationReason> _channelRevokedHandler;

	/// <summary>
	/// Object that holds the lease; it is null while the channel is free or being revoked, and only
	/// TryLease and Dispose(reason) set it.
	/// </summary>
	private object _busyTenant;
	private bool _isTenantImportant;

	private readonly IChannel _rawChannel;

	/// <summary>
	/// 0 means free, 1 leased and 2 revoking; it changes only through the Interlocked calls in
	/// TryLease and Dispose(reason).
	/// </summary>
	private int _ownershipFlag;

	public bool IsSpare => _rawChannel.IsSpare;
	public bool IsBusy => _rawChannel.IsBusy;
	public System.Uri Endpoint => _rawChannel.Endpoint;

	public object Tenant
	{
		get => _busyTenant;
		private set => _busyTenant = value;
	}

	/// <summary>
	/// Needs both a taken flag and a tenant, so it reads false in the gap after TryLease takes the
	/// flag but before it sets Tenant, during a revoke, and for a lease taken with a null tenant.
	/// </summary>
	public bool IsLeased => _ownershipFlag != 0 && Tenant != null;

	// True while Dispose(reason) resets the tenant, before the flag drops and the revoke handlers run.
	public bool IsRevoking => _ownershipFlag == 2;

	public bool IsImportant
	{
		get => _isTenantImportant;
		private set => _isTenantImportant = value;
	}

	/// <summary>
	/// The data-reading events keep their handlers on the wrapped channel, so subscribers hear its
	/// reads directly and unsubscribe there.
	/// </summary>
	public event Action OnDataReadingStarted
	{
		add => _rawChannel.OnDataReadingStarted += value;
		remove => _rawChannel.OnDataReadingStarted -= value;
	}

	public event Action<int> OnDataRead
	{
		add => _rawChannel.OnDataRead += value;
		remove => _rawChannel.OnDataRead -= value;
	}

	public event Action OnDataReadingCompleted
	{
		add => _rawChannel.OnDataReadingCompleted += value;
		remove => _rawChannel.OnDataReadingCompleted -= value;
	}

	public event Action<LeasableChannel> OnLeased
	{
		add
		{
			// Lock-free subscribe: the snapshot is combined with the new handler and published
			// only if the field still holds that snapshot; if another thread changed the field,
			// CompareExchange returns the newer list and the loop retries on it, so no concurrent
			// add or remove is lost.
			Action<LeasableChannel> oldEventHandler;
			Action<LeasableChannel> newEventHandler = _leasedHandler;
			do
			{
				oldEventHandler = newEventHandler;
				Action<LeasableChannel> combinedHandler = (Action<LeasableChannel>) Delegate.Combine(oldEventHandler, value);
				newEventHandler = Interlocked.CompareExchange(ref _leasedHandler, combinedHandler,
					oldEventHandler);
			} while (newEventHandler != oldEventHandler);
		}
		remove
		{
			// Same retry loop for removal; removing an absent handler leaves the list unchanged,
			// and removing the last one leaves null, which the ?.Invoke calls skip.
			Action<LeasableChannel> oldEventHandler;
			Action<LeasableChannel> newEventHandler = _leasedHandler;
			do
			{
				oldEventHandler = newEventHandler;
				Action<LeasableChannel> combinedHandler = (Action<LeasableChannel>) Delegate.Remove(oldEventHandler, value);
				newEventHandler = Interlocked.CompareExchange(ref _leasedHandler, combinedHandler,
					oldEventHandler);
			} while (newEventHandler != oldEventHandler);
		}
	}

	public event Action<LeasableChannel, ChannelRevokationReason> OnLeaseRevoked
	{
		add
		{
			// Same compare-and-retry pattern as OnLeased, applied to the revoke handlers.
			Action<LeasableChannel, ChannelRevokationReason> oldEventHandler;
			Action<LeasableChannel, ChannelRevokationReason> newEventHandler = _channelRevokedHandler;
			do
			{
				oldEventHandler = newEventHandler;
				Action<LeasableChannel, ChannelRevokationReason> combinedHandler =
					(Action<LeasableChannel, ChannelRevokationReason>) Delegate.Combine(oldEventHandler, value);
				newEventHandler = Interlocked.CompareExchange(ref _channelRevokedHandler, combinedHandler,
					oldEventHandler);
			} while (newEventHandler != oldEventHandler);
		}
		remove
		{
			Action<LeasableChannel, ChannelRevokationReason> oldEventHandler;
			Action<LeasableChannel, ChannelRevokationReason> newEventHandler = _channelRevokedHandler;
			do
			{
				oldEventHandler = newEventHandler;
				Action<LeasableChannel, ChannelRevokationReason> combinedHandler =
					(Action<LeasableChannel, ChannelRevokationReason>) Delegate.Remove(oldEventHandler, value);
				newEventHandler = Interlocked.CompareExchange(ref _channelRevokedHandler, combinedHandler,
					oldEventHandler);
			} while (newEventHandler != oldEventHandler);
		}
	}

	// Constructors and Destructors

	public LeasableChannel(IChannel channel)
	{
		_rawChannel = channel;
	}

	// Methods

	public bool TryLease(object tenant, bool isImportant = false)
	{
		// Only the caller that moves the flag from 0 to 1 wins; a channel that is leased or being
		// revoked (flag 1 or 2) returns false without touching the tenant.
		if (Interlocked.CompareExchange(ref _ownershipFlag, 1, 0) == 0)
		{
			IsImportant = isImportant;
			Tenant = tenant;

			// Handlers run on the leasing thread after the tenant is set, so they can read Tenant
			// and IsImportant.
			_leasedHandler?.Invoke(this);

			return true;
		}

		return false;
	}

	public void Dispose(ChannelRevokationReason reason)
	{
		// The tenant is reset before the flag drops, so a handler or thread that leases the channel
		// again keeps its tenant.
		if (Interlocked.CompareExchange(ref _ownershipFlag, 2, 1) == 1)
		{
			// Only a leased channel (flag 1) is revoked; on a free channel, or one that another
			// thread is already revoking, the call does nothing, so the revoke handlers run once
			// per lease.
			IsImportant = false;

			Tenant = null;

			// The flag is freed before the handlers run, which lets a revoke handler call TryLease
			// on this channel and succeed.
			Interlocked.Exchange(ref _ownershipFlag, 0);

			_channelRevokedHandler?.Invoke(this, reason);
		}
	}

	public bool CanDownloadFile(string relativeUri)
	{
		return _rawChannel.CanDownloadFile(relativeUri);
	}

	public Task<long> GetFileSizeAsync(string relativeUri, CancellationToken cancellationToken)
	{
		return _rawChannel.GetFileSizeAsync(relativeUri, cancellationToken);
	}

	public void FillChunk(string relativeUri, IChunk chunk, CancellationToken cancellationToken)
	{
		_rawChannel.FillChunk(relativeUri, chunk, cancellationToken);
	}

	public void DownloadFile(string relativeUri, Stream destinationStream, CancellationToken cancellationToken)
	{
		_rawChannel.DownloadFile(relativeUri, destinationStream, cancellationToken);
	}

	public void ResetErrors()
	{
		_rawChannel.ResetErrors();
	}

	public void AddError(Exception exception)
	{
		_rawChannel.AddError(exception);
	}

	public void Dispose()
	{
		// Any current lease is revoked with ChannelDestruction first so that revoke handlers hear
		// of it; the wrapped channel is disposed even if no lease was held.
		Dispose(ChannelRevokationReason.ChannelDestruction);

		_rawChannel.Dispose();
	}

	public override string ToString()
	{
		return _rawChannel.ToString();
	}

	public bool TryGetIpAddresses(out IPAddress[] ips)
	{
		return _rawChannel.TryGetIpAddresses(out ips);
	}

	public bool TryGetDiagnosticInfo(out IReadOnlyDictionary<string, string> diagnosticInfo)
	{
		return _rawChannel.TryGetDiagnosticInfo(out diagnosticInfo);
	}
}
