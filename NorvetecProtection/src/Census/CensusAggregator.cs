/*
 * Turns one sweep's piece observations into a CensusReport in a single pass. Every non-null piece
 * is counted, ownerless or exempt pieces are tallied apart, and the rest are grouped into one
 * summary per owner key. Each summary carries a last-seen time from the supplied map, and
 * revisions are compared with the previous ledger, which must be read before
 * RevisionLedgerStore.Update records this sweep, or every revision would match.
 */
using System;
using System.Collections.Generic;

namespace Norvetec.Protection.Census
{
    /// <summary>Per-player aggregate row of one census sweep.</summary>
    public class PlayerCensusSummary
    {
        public string StablePlayerId;
        public int    PieceCount;
        public int    UnworkedCount;
        public int    TouchedSinceLastSweep;
        public DateTime? OwnerLastSeenUtc;
    }

    /// <summary>Roll-up of one census sweep. Pure data.</summary>
    public class CensusReport
    {
        public DateTime SweepAtUtc;
        public int TotalPieces;
        public int UnattributedCount;
        public int ExemptCount;
        public int NewSinceLastLedger;
        public List<PlayerCensusSummary> Players = new List<PlayerCensusSummary>();
    }

    /// <summary>
    /// Pure aggregation: PieceObservation list + previous revision ledger + last-seen map -> CensusReport.
    /// </summary>
    public static class CensusAggregator
    {
        public static CensusReport Aggregate(
            IEnumerable<PieceObservation> observations,
            IDictionary<string, uint> previousRevisions,
            IDictionary<string, DateTime> lastSeenByPlayer,
            DateTime nowUtc)
        {
            var report = new CensusReport { SweepAtUtc = nowUtc };
            // A null input still yields a report stamped with the sweep time and with all counts
            // at zero.
            if (observations == null) return report;

            var byPlayer = new Dictionary<string, PlayerCensusSummary>();
            foreach (var p in observations)
            {
                if (p == null) continue;
                report.TotalPieces++;

                // Ownerless pieces are counted here even when they are also exempt, because this
                // check runs first; neither kind reaches a player summary.
                if (string.IsNullOrEmpty(p.OwnerStablePlayerId)) { report.UnattributedCount++; continue; }
                if (p.Exempt) { report.ExemptCount++; continue; }

                PlayerCensusSummary summary;
                // Players keeps first-seen order, and the dictionary only finds the summary
                // already added to it.
                if (!byPlayer.TryGetValue(p.OwnerStablePlayerId, out summary))
                {
                    summary = new PlayerCensusSummary { StablePlayerId = p.OwnerStablePlayerId };
                    DateTime last;
                    if (lastSeenByPlayer != null && lastSeenByPlayer.TryGetValue(p.OwnerStablePlayerId, out last))
                        summary.OwnerLastSeenUtc = last;
                    byPlayer[p.OwnerStablePlayerId] = summary;
                    report.Players.Add(summary);
                }
                summary.PieceCount++;
                if (!p.WorkbenchCovered) summary.UnworkedCount++;

                // With no previous ledger or no key, a piece counts as neither touched nor new.
                // Example: the ledger holds key K at revision 4 and piece K now reads 5, so its
                // owner gets one touch; a piece whose key is absent from the ledger adds one to
                // NewSinceLastLedger.
                if (!string.IsNullOrEmpty(p.ZdoKey) && previousRevisions != null)
                {
                    uint prev;
                    if (previousRevisions.TryGetValue(p.ZdoKey, out prev))
                    {
                        if (prev != p.Revision) summary.TouchedSinceLastSweep++;
                    }
                    else
                    {
                        report.NewSinceLastLedger++;
                    }
                }
            }
            return report;
        }
    }
}
