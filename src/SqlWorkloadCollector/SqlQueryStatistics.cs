/*
 * Holds one snapshot of per-plan query statistics, keyed by the identifier each statistic
 * produces, with the snapshot's start and end time and counters for ignored and duplicate items
 * and for hitting the item limit. Statistics enter through Add or through the dictionary given to
 * the second constructor, and callers read them by enumerating the collection. The three delta
 * methods match this snapshot's plans against earlier data, give each plan a status and a
 * LastCollectedAt, mostly rebuild its Delta, and return a summary of counts. The two methods that
 * take a dictionary also write each current plan into it, so that dictionary carries the last-seen
 * statistic per plan from one call to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlWorkloadCollector {
    /// <summary>
    /// Enumerating the collection yields the stored statistics in the dictionary's order, which is
    /// not tied to insertion time or plan identity.
    /// </summary>
    internal class SqlQueryStatistics : IEnumerable<SqlQueryStatistic> {
        /// <summary>
        /// Leaves moStatistics as the empty dictionary from its field initializer, so statistics
        /// must be added afterwards through Add; CreateCopy relies on this.
        /// </summary>
        public SqlQueryStatistics(bool bContainsDelta, DateTime dtStartTime, DateTime dtEndTime, int iIgnoredStatCount, int iDuplicateStatCount, bool bHitMaximumItemLimit) {
            mbContainsDelta = bContainsDelta;
            mdtStartTime = dtStartTime;
            mdtEndTime = dtEndTime;
            miIgnoredStatCount = iIgnoredStatCount;
            miDuplicateStatCount = iDuplicateStatCount;
            mbHitMaximumItemLimit = bHitMaximumItemLimit;
        }

        /// <summary>
        /// Stores the given dictionary reference in place of the empty one, so the caller's
        /// dictionary and this object share the same entries, and later Add or Remove calls change
        /// both.
        /// </summary>
        public SqlQueryStatistics(
            bool bContainsDelta
          , DateTime dtStartTime
          , DateTime dtEndTime
          , int iIgnoredStatCount
          , int iDuplicateStatCount
          , bool bHitMaximumItemLimit
          , Dictionary<SqlQueryPlanIdentifier, SqlQueryStatistic> oStatistics
          ) {
            mbContainsDelta = bContainsDelta;
            mdtStartTime = dtStartTime;
            mdtEndTime = dtEndTime;
            moStatistics = oStatistics;
            miIgnoredStatCount = iIgnoredStatCount;
            miDuplicateStatCount = iDuplicateStatCount;
            mbHitMaximumItemLimit = bHitMaximumItemLimit;
        }

        public bool ContainsDelta {
            get { return mbContainsDelta; }
        }

        public DateTime StartTime {
            get { return mdtStartTime; }
        }

        public DateTime EndTime {
            get { return mdtEndTime; }
        }

        /// <summary>
        /// End minus start; the delta methods use the previous snapshot's Duration as the yardstick
        /// for deciding whether an unseen plan is too old to count.
        /// </summary>
        public TimeSpan Duration {
            get { return mdtEndTime.Subtract(mdtStartTime); }
        }

        public int IgnoredStatCount {
            get { return miIgnoredStatCount; }
        }

        public int DuplicatedStatCount {
            get { return miDuplicateStatCount; }
        }

        public bool HitMaximumItemLimit {
            get { return mbHitMaximumItemLimit; }
        }

        /// <summary>
        /// The key comes from the statistic itself. A key that is already present is dropped
        /// silently when the advanced setting allows it and otherwise raises ApplicationException;
        /// neither path touches the duplicate counter, which callers must bump through
        /// CountDuplicateStatistic.
        /// </summary>
        public void Add(SqlQueryStatistic oStatistic) {
            SqlQueryPlanIdentifier oKey = oStatistic.GetQueryPlanIdentifier();

            if (moStatistics.ContainsKey(oKey)) {
                if (Settings.Default.Adv_IgnoreQueryIdAlreadyInDictionary) {
                    return;
                } else {
                    throw new ApplicationException("SqlQueryStatistics: Query Identifier is already in dictionary!");
                }
            }

            moStatistics.Add(oKey, oStatistic);
        }

        /// <summary>
        /// These counters and the limit flag change only through these calls or the constructors,
        /// never as a side effect of Add.
        /// </summary>
        public void CountIgnoredStatistic() {
            miIgnoredStatCount++;
        }

        public void CountDuplicateStatistic() {
            miDuplicateStatCount++;
        }

        public void FlagHitMaximumItemLimit() {
            mbHitMaximumItemLimit = true;
        }

        /// <summary>
        /// Returns the statistic stored here under the same plan identifier as oOther, or null when
        /// this snapshot has no such plan.
        /// </summary>
        public SqlQueryStatistic FindQueryPlan(SqlQueryStatistic oOther) {
            SqlQueryPlanIdentifier oKey = oOther.GetQueryPlanIdentifier();
            SqlQueryStatistic oStat = null;

            moStatistics.TryGetValue(oKey, out oStat);

            return oStat;
        }

        /// <summary>
        /// oLastStatistics is read oldest to newest, and its last element is the immediately
        /// preceding snapshot, so the list must not be empty. DeleteCount counts plans in that
        /// predecessor that are missing now. Each current plan is then looked up in the
        /// predecessors from newest to oldest to choose its status and Delta.
        /// </summary>
        public SqlQueryStatDeltaSummary PopulateDeltasBasedOnFullStatistics(List<SqlQueryStatistics> oLastStatistics) {
            SqlQueryStatDeltaSummary oSummary = new SqlQueryStatDeltaSummary();
            oSummary.PreviousCount = oLastStatistics[oLastStatistics.Count - 1].Count();
            oSummary.CurrentCount = moStatistics.Count;
            oSummary.DeleteCount = 0;
            oSummary.ExistingCount = 0;
            oSummary.NewCount = 0;
            oSummary.ResetCount = 0;
            oSummary.SkippedAndDiscardedCount = 0;

            foreach (SqlQueryStatistic oOld in oLastStatistics[oLastStatistics.Count - 1]) {
                if (FindQueryPlan(oOld) == null) {
                    oSummary.DeleteCount++;
                }
            }

            // Despite its name this is this snapshot's end, so a plan's age is measured up to the
            // end of the current window.
            DateTime dtEndPrior = this.EndTime;
            double dLastDurationInSeconds = oLastStatistics[oLastStatistics.Count - 1].Duration.TotalSeconds;

            foreach (SqlQueryStatistic oCurrent in moStatistics.Values) {
                // Default start for the delta window is the predecessor's end; if the plan turns
                // up in an older snapshot, the start moves back to that snapshot's end.
                DateTime dtStartCurrent = oLastStatistics[oLastStatistics.Count - 1].EndTime;
                SqlQueryStatistic oLast = null;
                int iIterationsBack = 0;

                for (int iIteration = oLastStatistics.Count - 1; iIteration >= 0; iIteration--) {
                    oLast = oLastStatistics[iIteration].FindQueryPlan(oCurrent);

                    if (oLast != null) {
                        // Distance from the newest predecessor, for example with four earlier
                        // snapshots a match at index 1 gives 4 - 1 - 1 = 2 iterations back.
                        iIterationsBack = oLastStatistics.Count - 1 - iIteration;
                        dtStartCurrent = oLastStatistics[iIteration].EndTime;
                        break;
                    }
                }

                // Unseen in every kept snapshot. A plan older than twice the last window is either
                // skipped outright when it has zero executions, with no status, delta or count
                // set, or discarded when its age exceeds five times its average elapsed time per
                // execution.
                if (oLast == null) {
                    double dSecondsSinceCreated = dtEndPrior.Subtract(oCurrent.CreationTime).TotalSeconds;

                    if (dSecondsSinceCreated > 2 * dLastDurationInSeconds) {
                        if (oCurrent.ServerTotals.ExecutionCount == 0) {
                            continue;
                        } else {
                            // Average per execution, for example 20 elapsed over 4 executions
                            // gives 5; with a 60-second last window and a plan created 150 seconds
                            // before this end, 150 > 120 and 150 > 25, so it is discarded.
                            double dPlanAverageElapsedTimeInSeconds = (oCurrent.ServerTotals.ElapsedTime / oCurrent.ServerTotals.ExecutionCount).Value;

                            if (dSecondsSinceCreated > 5 * dPlanAverageElapsedTimeInSeconds) {
                                oSummary.SkippedAndDiscardedCount += 1;
                                oCurrent.PlanStatus = SqlQueryPlanStatus.SkippedAndDiscarded;
                                continue;
                            }
                        }
                    }

                    // A new plan's whole server total is taken as its delta over the window from
                    // the chosen start to this end.
                    oSummary.NewCount += 1;
                    oCurrent.LastCollectedAt = dtStartCurrent;
                    oCurrent.PlanStatus = SqlQueryPlanStatus.New;
                    oCurrent.Delta = new SqlQueryBaseMetric(dtStartCurrent, this.EndTime);
                    oCurrent.Delta.SetValuesTo(oCurrent.ServerTotals);
                } else if (iIterationsBack == 0) {
                    // A drop in execution count means the server's counters started over, so the
                    // current totals are the delta. If either count is null the comparison is
                    // false and the plan is treated as existing.
                    if (oCurrent.ServerTotals.ExecutionCount < oLast.ServerTotals.ExecutionCount) {
                        oSummary.ResetCount += 1;
                        oCurrent.LastCollectedAt = dtStartCurrent;
                        oCurrent.PlanStatus = SqlQueryPlanStatus.Reset;
                        oCurrent.Delta = new SqlQueryBaseMetric(dtStartCurrent, this.EndTime);
                        oCurrent.Delta.SetValuesTo(oCurrent.ServerTotals);
                    } else {
                        oSummary.ExistingCount += 1;
                        oCurrent.LastCollectedAt = dtStartCurrent;
                        oCurrent.PlanStatus = SqlQueryPlanStatus.Existing;
                        oCurrent.Delta = new SqlQueryBaseMetric(dtStartCurrent, this.EndTime);
                        // Normal case: the delta is the current totals minus the predecessor's
                        // totals over the window since that predecessor ended.
                        oCurrent.Delta.SetValuesEqualToDifferenceBetween(oCurrent.ServerTotals, oLast.ServerTotals);
                    }
                } else {
                    // The breakdown is keyed by how many snapshots back the plan was last seen,
                    // counting one per plan.
                    if (oSummary.SkippedAndFoundAgainBreakdown.ContainsKey(iIterationsBack)) {
                        oSummary.SkippedAndFoundAgainBreakdown[iIterationsBack] += 1;
                    } else {
                        oSummary.SkippedAndFoundAgainBreakdown[iIterationsBack] = 1;
                    }

                    if (oCurrent.ServerTotals.ExecutionCount < oLast.ServerTotals.ExecutionCount) {
                        oSummary.ResetCount += 1;
                        oCurrent.LastCollectedAt = dtStartCurrent;
                        oCurrent.PlanStatus = SqlQueryPlanStatus.Reset;
                        oCurrent.Delta = new SqlQueryBaseMetric(dtStartCurrent, this.EndTime);
                        oCurrent.Delta.SetValuesTo(oCurrent.ServerTotals);
                    } else {
                        oSummary.ExistingCount += 1;
                        oCurrent.LastCollectedAt = dtStartCurrent;
                        oCurrent.PlanStatus = SqlQueryPlanStatus.SkippedAndFoundAgain;
                        // The difference against an older snapshot spans several windows, yet the
                        // delta is stamped with this snapshot's own start and end.
                        oCurrent.Delta = new SqlQueryBaseMetric(this.StartTime, this.EndTime);
                        oCurrent.Delta.SetValuesEqualToDifferenceBetween(oCurrent.ServerTotals, oLast.ServerTotals);

                        // update delta statistics...

                        DateTime dtStartRecent = dtStartCurrent;
                        DateTime dtEndRecent = this.EndTime;
                        DateTime dtStart = this.StartTime;
                        DateTime dtEnd = this.EndTime;

                        double dRecentDurationInSeconds = dtEndRecent.Subtract(dtStartRecent).TotalSeconds;
                        double dDurationInSeconds = dtEnd.Subtract(dtStart).TotalSeconds;
                        // Ratio of the span since the plan was last seen to this window's length,
                        // for example 180 seconds over 60 gives 3, and the delta is then
                        // multiplied by 1/3; a ratio such as 80/60 = 1.33 stays at or below 1.5,
                        // so the delta is left unscaled.
                        double dDurationScaler = dRecentDurationInSeconds / dDurationInSeconds;

                        if (dDurationScaler > 1.5) {
                            oCurrent.Delta.Multiply(1.0 / dDurationScaler);
                        }
                    }
                }
            }

            return oSummary;
        }

        /// <summary>
        /// Uses the previous snapshot only for its Duration. Plan history comes from
        /// oLastQueryPlanStatistics, which the caller keeps between calls and which this method
        /// updates for every current plan.
        /// </summary>
        public SqlQueryStatDeltaSummary PopulateDeltasBasedOnRecentlyExecutedStatisticsOnly(SqlQueryStatistics oLastStatistics, Dictionary<SqlQueryPlanIdentifier, SqlQueryStatistic> oLastQueryPlanStatistics) {
            SqlQueryStatDeltaSummary oSummary = new SqlQueryStatDeltaSummary();
            oSummary.ExistingCount = 0;
            oSummary.NewCount = 0;
            oSummary.ResetCount = 0;
            oSummary.SkippedAndDiscardedCount = 0;

            DateTime dtEndPrior = this.EndTime;
            double dLastDurationInSeconds = oLastStatistics.Duration.TotalSeconds;

            foreach (SqlQueryStatistic oCurrent in moStatistics.Values) {
                SqlQueryStatistic oLast = null;
                // The key is built from QueryId and PlanId here rather than through
                // GetQueryPlanIdentifier.
                var oQueryPlanIdentifier = new SqlQueryPlanIdentifier(oCurrent.QueryId, oCurrent.PlanId);

                oLastQueryPlanStatistics.TryGetValue(oQueryPlanIdentifier, out oLast);
                // The map is overwritten before classification, so even plans that are later
                // skipped or discarded become the last-seen entry for the next call.
                oLastQueryPlanStatistics[oQueryPlanIdentifier] = oCurrent;

                if (oLast == null) {
                    double dSecondsSinceCreated = dtEndPrior.Subtract(oCurrent.CreationTime).TotalSeconds;

                    if (dSecondsSinceCreated > 2 * dLastDurationInSeconds) {
                        if (oCurrent.ServerTotals.ExecutionCount == 0) {
                            continue;
                        } else {
                            double dPlanAverageElapsedTimeInSeconds = (oCurrent.ServerTotals.ElapsedTime / oCurrent.ServerTotals.ExecutionCount).Value;

                            if (dSecondsSinceCreated > 5 * dPlanAverageElapsedTimeInSeconds) {
                                oSummary.SkippedAndDiscardedCount += 1;
                                // Clears any Delta the statistic arrived with, so a discarded plan
                                // carries no delta into DeltaSize or
                                // RemoveWhereDeltaExecutionCountIsNullOrEqualsZero.
                                oCurrent.Delta = null;
                                oCurrent.PlanStatus = SqlQueryPlanStatus.SkippedAndDiscarded;
                                continue;
                            }
                        }
                    }

                    oSummary.NewCount += 1;
                    // In this mode every delta window is exactly this snapshot's start and end,
                    // because no older snapshot times are available.
                    oCurrent.LastCollectedAt = this.StartTime;
                    oCurrent.PlanStatus = SqlQueryPlanStatus.New;
                    oCurrent.Delta = new SqlQueryBaseMetric(this.StartTime, this.EndTime);
                    oCurrent.Delta.SetValuesTo(oCurrent.ServerTotals);
                } else {
                    // A plan whose previous totals plus its current delta don't add up to its current totals
                    // is handled as skipped and found again.

                    bool bDeltaIsConsistent = true;

                    // The check reads the Delta the current statistic arrived with, before it is
                    // replaced below. It stays true unless all six values are present; for
                    // example, a last count of 100 plus an incoming delta of 10 is consistent with
                    // a current 110 and inconsistent with 130.
                    if (oLast.ServerTotals != null) {
                        if (oLast.ServerTotals.ExecutionCount.HasValue) {
                            if (oCurrent.Delta != null) {
                                if (oCurrent.Delta.ExecutionCount.HasValue) {
                                    if (oCurrent.ServerTotals != null) {
                                        if (oCurrent.ServerTotals.ExecutionCount.HasValue) {
                                            bDeltaIsConsistent = oLast.ServerTotals.ExecutionCount.Value + oCurrent.Delta.ExecutionCount.Value == oCurrent.ServerTotals.ExecutionCount.Value;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (bDeltaIsConsistent) {
                        // Same reset test as the full mode: a falling execution count replaces the
                        // delta with the full current totals.
                        if (oCurrent.ServerTotals.ExecutionCount < oLast.ServerTotals.ExecutionCount) {
                            oSummary.ResetCount += 1;
                            oCurrent.LastCollectedAt = this.StartTime;
                            oCurrent.PlanStatus = SqlQueryPlanStatus.Reset;
                            oCurrent.Delta = new SqlQueryBaseMetric(this.StartTime, this.EndTime);
                            oCurrent.Delta.StartTime = this.StartTime;
                            oCurrent.Delta.EndTime = this.EndTime;
                            oCurrent.Delta.SetValuesTo(oCurrent.ServerTotals);
                        } else {
                            oSummary.ExistingCount += 1;
                            oCurrent.LastCollectedAt = this.StartTime;
                            oCurrent.PlanStatus = SqlQueryPlanStatus.Existing;
                            oCurrent.Delta = new SqlQueryBaseMetric(this.StartTime, this.EndTime);
                            // Consistent, non-reset plans get current minus last-seen totals as
                            // their delta.
                            oCurrent.Delta.SetValuesEqualToDifferenceBetween(oCurrent.ServerTotals, oLast.ServerTotals);
                        }
                    } else {
                        // Counting SkippedAndFoundAgain is difficult in this mode since we don't keep a buffer of logs from what we had 
                        // prior from the last log we processed.  There isn't really a reason to.  However, we will keep a count for
                        // the rare case when this occurs.

                        if (oSummary.SkippedAndFoundAgainBreakdown.ContainsKey(-1)) {
                            oSummary.SkippedAndFoundAgainBreakdown[-1] += 1;
                        } else {
                            oSummary.SkippedAndFoundAgainBreakdown[-1] = 1;
                        }

                        // The -1 key stands in the breakdown for "gap of unknown length", since no
                        // per-snapshot history exists in this mode.
                        if (oCurrent.ServerTotals.ExecutionCount < oLast.ServerTotals.ExecutionCount) {
                            oSummary.ResetCount += 1;
                            oCurrent.LastCollectedAt = this.StartTime;
                            oCurrent.PlanStatus = SqlQueryPlanStatus.Reset;
                            oCurrent.Delta = new SqlQueryBaseMetric(this.StartTime, this.EndTime);
                            oCurrent.Delta.StartTime = this.StartTime;
                            oCurrent.Delta.EndTime = this.EndTime;
                            oCurrent.Delta.SetValuesTo(oCurrent.ServerTotals);
                        } else {
                            oSummary.ExistingCount += 1;
                            oCurrent.LastCollectedAt = this.StartTime;
                            oCurrent.PlanStatus = SqlQueryPlanStatus.SkippedAndFoundAgain;
                            oCurrent.Delta = new SqlQueryBaseMetric(this.StartTime, this.EndTime);
                            // The delta still covers everything since the last-seen totals,
                            // whenever those were recorded.
                            oCurrent.Delta.SetValuesEqualToDifferenceBetween(oCurrent.ServerTotals, oLast.ServerTotals);

                            // update delta statistics...

                            DateTime dtStartRecent = this.StartTime;
                            DateTime dtEndRecent = this.EndTime;
                            DateTime dtStart = this.StartTime;
                            DateTime dtEnd = this.EndTime;

                            double dRecentDurationInSeconds = dtEndRecent.Subtract(dtStartRecent).TotalSeconds;
                            double dDurationInSeconds = dtEnd.Subtract(dtStart).TotalSeconds;
                            double dDurationScaler = dRecentDurationInSeconds / dDurationInSeconds;

                            if (dDurationScaler > 1.5) {
                                oCurrent.Delta.Multiply(1.0 / dDurationScaler);
                            }
                        }
                    }
                }
            }

            return oSummary;
        }

        /// <summary>
        /// Classifies plans like PopulateDeltasBasedOnRecentlyExecutedStatisticsOnly and also
        /// updates the caller's map, but keeps the incoming Delta except for resets, which get the
        /// full totals, and discards, which get null.
        /// </summary>
        public SqlQueryStatDeltaSummary CheckDeltas(SqlQueryStatistics oLastStatistics, Dictionary<SqlQueryPlanIdentifier, SqlQueryStatistic> oLastQueryPlanStatistics) {
            SqlQueryStatDeltaSummary oSummary = new SqlQueryStatDeltaSummary();
            oSummary.ExistingCount = 0;
            oSummary.NewCount = 0;
            oSummary.ResetCount = 0;
            oSummary.SkippedAndDiscardedCount = 0;

            DateTime dtEndPrior = this.EndTime;
            double dLastDurationInSeconds = oLastStatistics.Duration.TotalSeconds;

            foreach (SqlQueryStatistic oCurrent in moStatistics.Values) {
                SqlQueryStatistic oLast = null;
                var oQueryPlanIdentifier = new SqlQueryPlanIdentifier(oCurrent.QueryId, oCurrent.PlanId);

                oLastQueryPlanStatistics.TryGetValue(oQueryPlanIdentifier, out oLast);
                oLastQueryPlanStatistics[oQueryPlanIdentifier] = oCurrent;

                if (oLast == null) {
                    // A plan missing from the map but already marked Existing is counted as
                    // existing without the age test.
                    if (oCurrent.PlanStatus == SqlQueryPlanStatus.Existing) {
                        oSummary.ExistingCount += 1;
                        oCurrent.LastCollectedAt = this.StartTime;
                    } else {
                        double dSecondsSinceCreated = dtEndPrior.Subtract(oCurrent.CreationTime).TotalSeconds;

                        if (dSecondsSinceCreated > 2 * dLastDurationInSeconds) {
                            if (oCurrent.ServerTotals.ExecutionCount == 0) {
                                continue;
                            } else {
                                double dPlanAverageElapsedTimeInSeconds = (oCurrent.ServerTotals.ElapsedTime / oCurrent.ServerTotals.ExecutionCount).Value;

                                if (dSecondsSinceCreated > 5 * dPlanAverageElapsedTimeInSeconds) {
                                    oSummary.SkippedAndDiscardedCount += 1;
                                    oCurrent.Delta = null;
                                    oCurrent.PlanStatus = SqlQueryPlanStatus.SkippedAndDiscarded;
                                    continue;
                                }
                            }
                        }

                        // New plans are counted here, but their status and Delta are left as they
                        // arrived.
                        oSummary.NewCount += 1;
                        oCurrent.LastCollectedAt = this.StartTime;
                    }
                } else {
                    // A plan whose previous totals plus its current delta don't add up to its current totals
                    // is handled as skipped and found again.

                    bool bDeltaIsConsistent = true;

                    if (oLast.ServerTotals != null) {
                        if (oLast.ServerTotals.ExecutionCount.HasValue) {
                            // The consistency check uses the incoming Delta, which this method
                            // does not rebuild for non-reset plans.
                            if (oCurrent.Delta != null) {
                                if (oCurrent.Delta.ExecutionCount.HasValue) {
                                    if (oCurrent.ServerTotals != null) {
                                        if (oCurrent.ServerTotals.ExecutionCount.HasValue) {
                                            bDeltaIsConsistent = oLast.ServerTotals.ExecutionCount.Value + oCurrent.Delta.ExecutionCount.Value == oCurrent.ServerTotals.ExecutionCount.Value;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (bDeltaIsConsistent) {
                        if (oCurrent.ServerTotals.ExecutionCount < oLast.ServerTotals.ExecutionCount) {
                            oSummary.ResetCount += 1;
                            oCurrent.LastCollectedAt = this.StartTime;
                            oCurrent.PlanStatus = SqlQueryPlanStatus.Reset;
                            oCurrent.Delta = new SqlQueryBaseMetric(this.StartTime, this.EndTime);
                            oCurrent.Delta.StartTime = this.StartTime;
                            oCurrent.Delta.EndTime = this.EndTime;
                            oCurrent.Delta.SetValuesTo(oCurrent.ServerTotals);
                        } else {
                            // Consistent plans with a rising or equal count keep both their
                            // incoming status and their Delta.
                            oSummary.ExistingCount += 1;
                            oCurrent.LastCollectedAt = this.StartTime;
                        }
                    } else {
                        // Counting SkippedAndFoundAgain is difficult in this mode since we don't keep a buffer of logs from what we had 
                        // prior from the last log we processed.  There isn't really a reason to.  However, we will keep a count for
                        // the rare case when this occurs.

                        if (oSummary.SkippedAndFoundAgainBreakdown.ContainsKey(-1)) {
                            oSummary.SkippedAndFoundAgainBreakdown[-1] += 1;
                        } else {
                            oSummary.SkippedAndFoundAgainBreakdown[-1] = 1;
                        }

                        if (oCurrent.ServerTotals.ExecutionCount < oLast.ServerTotals.ExecutionCount) {
                            oSummary.ResetCount += 1;
                            oCurrent.LastCollectedAt = this.StartTime;
                            oCurrent.PlanStatus = SqlQueryPlanStatus.Reset;
                            oCurrent.Delta = new SqlQueryBaseMetric(this.StartTime, this.EndTime);
                            oCurrent.Delta.StartTime = this.StartTime;
                            oCurrent.Delta.EndTime = this.EndTime;
                            oCurrent.Delta.SetValuesTo(oCurrent.ServerTotals);
                        } else {
                            oSummary.ExistingCount += 1;
                            oCurrent.LastCollectedAt = this.StartTime;
                            // Only the status changes here; the incoming Delta is kept unscaled.
                            oCurrent.PlanStatus = SqlQueryPlanStatus.SkippedAndFoundAgain;
                        }
                    }
                }
            }

            return oSummary;
        }

        /// <summary>
        /// Zero when the snapshot is not marked as holding deltas; otherwise counts plans whose
        /// Delta exists and has an execution count above zero, and a null count compares false and
        /// is left out.
        /// </summary>
        public int DeltaSize {
            get {
                if (!this.ContainsDelta) {
                    return 0;
                } else {
                    return moStatistics.Values.Where(
                        s => (s.Delta == null) ? false : s.Delta.ExecutionCount > 0
                    ).Count();
                }
            }
        }

        /// <summary>
        /// Builds the copy through the first constructor and Add, so each copied statistic is
        /// re-keyed by its own GetQueryPlanIdentifier, and a clash follows Add's rules.
        /// </summary>
        public SqlQueryStatistics CreateCopy() {
            SqlQueryStatistics oCopy = new SqlQueryStatistics(
                mbContainsDelta
              , mdtStartTime
              , mdtEndTime
              , miIgnoredStatCount
              , miDuplicateStatCount
              , mbHitMaximumItemLimit
              );

            foreach (SqlQueryStatistic oStat in moStatistics.Values) {
                oCopy.Add(oStat.CreateCopy());
            }

            return oCopy;
        }

        /// <summary>
        /// Keys are gathered into a list first because removing from a dictionary while enumerating
        /// its Values throws InvalidOperationException. Each key is re-derived from the statistic,
        /// and a key that is not stored is simply not removed.
        /// </summary>
        public void RemoveWhereDeltaExecutionCountIsNullOrEqualsZero() {
            foreach (SqlQueryPlanIdentifier oKey in (
                from s in moStatistics.Values
                where s.Delta == null || s.Delta.ExecutionCount == null || s.Delta.ExecutionCount == 0
                select s.GetQueryPlanIdentifier()).ToList()
                ) {
                moStatistics.Remove(oKey);
            }
        }

        /// <summary>
        /// Passes the shared string dictionary to each statistic that has query text, and skips
        /// statistics whose QueryText is null.
        /// </summary>
        public void LinkToStringDictionary(StringDictionary oStrings) {
            foreach (SqlQueryStatistic oStat in moStatistics.Values) {
                if (oStat.QueryText != null) {
                    oStat.QueryText.LinkToStringDictionary(oStrings);
                }
            }
        }

        /// <summary>
        /// Enumerates the live Values collection, so calling Add or removing items during a foreach
        /// over this object throws.
        /// </summary>
        public IEnumerator<SqlQueryStatistic> GetEnumerator() {
            return moStatistics.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return moStatistics.Values.GetEnumerator();
        }

        private bool mbContainsDelta = false;
        private DateTime mdtStartTime;
        private DateTime mdtEndTime;
        /// <summary>
        /// Replaced wholesale by the second constructor; only the first constructor keeps this
        /// empty instance.
        /// </summary>
        private Dictionary<SqlQueryPlanIdentifier, SqlQueryStatistic> moStatistics = new Dictionary<SqlQueryPlanIdentifier, SqlQueryStatistic>();
        private int miIgnoredStatCount;
        private int miDuplicateStatCount;
        private bool mbHitMaximumItemLimit;
    }
}
