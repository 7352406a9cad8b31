/*
 * Exposes the native stats interface as tasks. Each async method runs a local function through the
 * shared task factory. That function lays out native option structs and UTF-8 strings on its own
 * stack, creates a pending result object through AsyncPinner and passes that object's handle to
 * the native call as client data. The native completion callback turns the client data back into
 * the same object and completes or fails it. The returned task therefore finishes when the
 * callback arrives, not when the local function returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalmetra.Egs.Sdk;
using Jalmetra.Egs.Sdk.Stats;
using JetBrains.Annotations;
using EgsStat = Jalmetra.Egs.Sdk.Stats.Stat;

internal class EgsStatsClient : IEgsStats
{
	private readonly unsafe void* handle;

	[NotNull]
	private readonly TaskFactory taskFactory;

	/// <summary>
	/// The callbacks are delegate fields created once in the constructor, so the same delegate
	/// instances stay reachable for as long as this client while native code may still call them.
	/// </summary>
	[NotNull]
	private readonly EosSdkNative.StatsNative.IngestStatCallback onIngestStatCallback;

	[NotNull]
	private readonly EosSdkNative.StatsNative.QueryStatsCallback onQueryStatsComplete;

	public unsafe EgsStatsClient(void* handle, [NotNull] TaskFactory taskFactory)
	{
		this.handle = handle;
		this.taskFactory = taskFactory;
		this.onIngestStatCallback = this.OnIngestStatComplete;
		this.onQueryStatsComplete = this.OnQueryStatsComplete;
	}

	[NotNull]
	public Task IngestStatAsync([CanBeNull] string localUserId, string targetUserId,
		IReadOnlyDictionary<string, int> stats, CancellationToken cancellationToken)
	{
		return TaskWrapper.ToTask(this.taskFactory.StartNew<IngestResult>(OnIngestStat), cancellationToken);
		unsafe IngestResult OnIngestStat()
		{
			EosSdkNative.StatsNative.IngestStatOptions* opts = stackalloc EosSdkNative.StatsNative.IngestStatOptions[1];
			opts->ApiVersion = EosSdkNative.StatsNative.IngestStatApiVersion;
			if (localUserId != null)
			{
				int localUserIdByteCount = Utf8Sizing.GetUtf8BufferSize(localUserId);
				byte* localUserIdStr = stackalloc byte[localUserIdByteCount];
				Utf8Sizing.WriteUtf8(localUserId, localUserIdStr, localUserIdByteCount);
				opts->LocalUserId = EosSdkNative.ProductUserIdNative.FromString(localUserIdStr);
			}

			// There is one IngestData entry per dictionary entry. ingestStats is moved forward as
			// a cursor in the loop, while opts->Stats keeps the start.
			EosSdkNative.StatsNative.IngestData* ingestStats = stackalloc EosSdkNative.StatsNative.IngestData[stats.Count];
			opts->Stats = ingestStats;

			// A single buffer holds all stat names: the UTF-8 worst case for every key character
			// combined, plus one byte per key for the byte left after each name. For keys "a" and
			// "bc" that is GetMaxByteCount(3) plus 2.
			byte* statStrs = stackalloc byte[
				System.Text.Encoding.UTF8.GetMaxByteCount(stats.Keys.Sum(k => k.Length)) + stats.Count];
			foreach (KeyValuePair<string, int> kv in stats)
			{
				ingestStats->ApiVersion = 1;
				ingestStats->StatName = statStrs;
				// Each name is written at the cursor, which then moves past the name and one more
				// byte, so names lie back to back and each entry's StatName points at its own
				// name.
				int byteCount = Utf8Sizing.WriteUtf8(kv.Key, statStrs, 1024) + 1;
				statStrs += byteCount;

				ingestStats->IngestAmount = kv.Value;
				++ingestStats;
			}

			opts->StatsCount = (uint)stats.Count;

			int targetUserIdByteCount = Utf8Sizing.GetUtf8BufferSize(targetUserId);
			byte* targetUserIdStr = stackalloc byte[targetUserIdByteCount];
			Utf8Sizing.WriteUtf8(targetUserId, targetUserIdStr, targetUserIdByteCount);
			opts->TargetUserId = EosSdkNative.ProductUserIdNative.FromString(targetUserIdStr);

			// The pending result's handle is the client data that OnIngestStatComplete later turns
			// back into this same object.
			IngestResult ingestResult = AsyncPinner.Create(cancellationToken);
			ResultCode submitted = EosSdkNative.StatsNative.IngestStat(this.handle, opts, (void*)ingestResult.Handle, this.onIngestStatCallback);
			// A refused submission gets no callback, so the task is failed here.
			if (submitted != ResultCode.Success)
				AsyncPinner.FromClientData<IngestResult>((void*)ingestResult.Handle).SetException(new EgsSdkException(submitted, "EOS_Stats_IngestStat"));
			return ingestResult;
		}
	}

	[NotNull, ItemCanBeNull]
	public Task<EgsStat[]> QueryStatsAsync([CanBeNull] string localUserId, string targetUserId,
		DateTime? startTime, DateTime? endTime, IReadOnlyCollection<string> statNames,
		CancellationToken cancellationToken)
	{
		return TaskWrapper.ToTask<EgsStat[]>(this.taskFactory.StartNew<QueryResult<EgsStat[]>>(OnQueryStats), cancellationToken);
		unsafe QueryResult<EgsStat[]> OnQueryStats()
		{
			EosSdkNative.StatsNative.QueryStatsOptions* opts = stackalloc EosSdkNative.StatsNative.QueryStatsOptions[1];
			opts->ApiVersion = 3;
			if (localUserId != null)
			{
				int localUserIdByteCount = Utf8Sizing.GetUtf8BufferSize(localUserId);
				byte* localUserIdStr = stackalloc byte[localUserIdByteCount];
				Utf8Sizing.WriteUtf8(localUserId, localUserIdStr, localUserIdByteCount);
				opts->LocalUserId = EosSdkNative.ProductUserIdNative.FromString(localUserIdStr);
			}

			// A missing start or end time is sent as -1, and a given one as Unix seconds.
			opts->StartTime = startTime.HasValue ? new DateTimeOffset(startTime.Value).ToUnixTimeSeconds() : -1L;
			opts->EndTime = endTime.HasValue ? new DateTimeOffset(endTime.Value).ToUnixTimeSeconds() : -1L;

			// With null or empty statNames, no name array is written into opts.
			if (statNames?.Count > 0)
			{
				// One pointer per name, each pointing into the shared statStrs buffer that
				// FillUtf8Array fills.
				byte** statNameStrings = stackalloc byte*[statNames.Count];
				int byteCount = Utf8Sizing.GetUtf8BufferSize(statNames);
				byte* statStrs = stackalloc byte[byteCount];
				Utf8Marshaller.FillUtf8Array(statNameStrings, statStrs, byteCount, statNames);
				opts->StatNames = statNameStrings;
				opts->StatNameCount = (uint)statNames.Count;
			}

			int targetUserIdByteCount = Utf8Sizing.GetUtf8BufferSize(targetUserId);
			byte* targetUserIdStr = stackalloc byte[targetUserIdByteCount];
			Utf8Sizing.WriteUtf8(targetUserId, targetUserIdStr, targetUserIdByteCount);
			opts->TargetUserId = EosSdkNative.ProductUserIdNative.FromString(targetUserIdStr);

			QueryResult<EgsStat[]> queryResult = AsyncPinner.Create<EgsStat[]>(cancellationToken);

			EosSdkNative.StatsNative.QueryStats(this.handle, opts, (void*)queryResult.Handle,
				this.onQueryStatsComplete);

			return queryResult;
		}
	}

	#region Callback implementations

	/// <summary>
	/// Completes the ingest task; OperationWillRetry means the callback comes again.
	/// </summary>
	private unsafe void OnIngestStatComplete(EosSdkNative.StatsNative.IngestStatCallbackInfo* data)
	{
		// Returning here leaves the task pending until the retry's callback.
		if (data->ResultCode == ResultCode.OperationWillRetry)
			return;

		IngestResult result = AsyncPinner.FromClientData<IngestResult>(data->ClientData);
		if (data->ResultCode == ResultCode.Success)
			result.SetResult(true);
		else
			result.SetException(new EgsSdkException(data->ResultCode, "EOS_Stats_IngestStat"));
	}

	/// <summary>
	/// Completes the query task with the stats the query cached for the target user.
	/// </summary>
	private unsafe void OnQueryStatsComplete(EosSdkNative.StatsNative.QueryStatsCallbackInfo* data)
	{
		if (data->ResultCode == ResultCode.OperationWillRetry)
			return;

		QueryResult<EgsStat[]> result = AsyncPinner.FromClientData<QueryResult<EgsStat[]>>(data->ClientData);
		// Any exception from the result check or from counting and copying fails the task here
		// instead of escaping the callback.
		try
		{
			data->ResultCode.EnsureSuccess("EOS_Stats_QueryStats");
			uint statsCount = this.GetStatsCount(data->TargetUserId);
			result.SetResult(this.CopyStats(statsCount, data->TargetUserId));
		}
		catch (Exception e)
		{
			result.SetException(e);
		}
	}

	private unsafe uint GetStatsCount(void* targetUserId)
	{
		EosSdkNative.StatsNative.GetStatsCountOptions* opts = stackalloc EosSdkNative.StatsNative.GetStatsCountOptions[1];
		{
			opts->ApiVersion = EosSdkNative.StatsNative.GetStatsCountApiVersion;
			opts->LocalUserId = targetUserId;
		}

		return EosSdkNative.StatsNative.GetStatsCount(this.handle, opts);
	}

	[NotNull]
	private unsafe EgsStat[] CopyStats(uint statsCount, void* targetUserId)
	{
		// A count of zero gives an empty array.
		var stats = new EgsStat[statsCount];

		EosSdkNative.StatsNative.CopyStatByIndexOptions* opts = stackalloc EosSdkNative.StatsNative.CopyStatByIndexOptions[1];
		opts->ApiVersion = EosSdkNative.StatsNative.CopyStatByIndexApiVersion;
		opts->TargetUserId = targetUserId;

		for (uint i = 0; i < statsCount; ++i)
		{
			EosSdkNative.StatsNative.Stat* statPtr = null;
			opts->StatIndex = i;
			// A failed copy throws, and OnQueryStatsComplete turns that into a failed task; stats
			// copied before it are dropped along with the array.
			ResultCodeExtensions.EnsureSuccess(
				EosSdkNative.StatsNative.CopyStatByIndex(this.handle, opts, &statPtr),
				"EOS_Stats_CopyStatByIndex");
			// Start and end times arrive as Unix seconds and become UTC DateTime values.
			stats[i] = new EgsStat
			{
				Name = Utf8Marshaller.PtrToString(statPtr->Name),
				StartTime = DateTimeOffset.FromUnixTimeSeconds(statPtr->StartTime).UtcDateTime,
				EndTime = DateTimeOffset.FromUnixTimeSeconds(statPtr->EndTime).UtcDateTime,
				Value = statPtr->Value
			};
			// Each native stat is released right after its fields are copied into the managed
			// Stat.
			EosSdkNative.StatsNative.StatRelease(statPtr);
		}

		return stats;
	}

	#endregion
}
