/*
 * Declares stat calls between a local and a target user: ingesting named int values, and querying
 * named stats with an optional start and end time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Jalmetra.Egs.Sdk.Stats
{
    public interface IEgsStats
    {
        Task IngestStatAsync(string localUserId, string targetUserId, IReadOnlyDictionary<string, int> stats,
            CancellationToken cancellationToken);

        Task<Stat[]> QueryStatsAsync(string localUserId, string targetUserId, DateTime? startTime,
            DateTime? endTime, IReadOnlyCollection<string> statNames, CancellationToken cancellationToken);
    }
}
