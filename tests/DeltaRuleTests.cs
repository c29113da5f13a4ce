/*
 * Checks how a collection classifies each plan as New, Existing, Reset, SkippedAndFoundAgain or
 * SkippedAndDiscarded, and what delta it gives the plan, using statistics built in memory with
 * small whole numbers. Three entry points are covered. PopulateDeltasBasedOnFullStatistics works
 * against a list of earlier collections. PopulateDeltasBasedOnRecentlyExecutedStatisticsOnly works
 * against a dictionary of last-seen statistics. CheckDeltas works on deltas the statistics already
 * carry. Query-text copying and Utilities.GetLines are checked as well.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace SqlWorkloadCollector.Tests
{
    // The delta rules the collection methods rest on, without a server.
    public class DeltaRuleTests
    {
        /// <summary>
        /// Every time in these tests is a whole number of seconds after this instant.
        /// </summary>
        private static readonly DateTime mdtBase = new DateTime(2024, 1, 1);

        /// <summary>
        /// Builds a statistic whose query and plan identifiers both come from the byte bId, so
        /// equal bIds mean the same plan across collections. Totals carry lExecutions executions,
        /// with ElapsedTime set to the same number. The delta stays null unless lDeltaExecutions
        /// supplies one, as a server-side delta would. The default creation at 195 falls inside the
        /// 150–200 collections used below, while 0 puts creation long before them.
        /// </summary>
        private static SqlQueryStatistic Stat(byte bId, long lExecutions, int iCreatedAt = 195, long? lDeltaExecutions = null, SqlQueryPlanStatus eStatus = SqlQueryPlanStatus.Unknown)
        {
            DateTime dtCreated = mdtBase.AddSeconds(iCreatedAt);
            SqlQueryBaseMetric oTotals = new SqlQueryBaseMetric(dtCreated, dtCreated) { ExecutionCount = lExecutions, ElapsedTime = lExecutions };
            SqlQueryBaseMetric oDelta = lDeltaExecutions == null ? null : new SqlQueryBaseMetric(dtCreated, dtCreated) { ExecutionCount = lDeltaExecutions };
            return new SqlQueryStatistic(new SqlQueryIdentifier(new byte[] { bId }, 0, -1), new SqlPlanIdentifier(new byte[] { bId }, 1), bId, bId, bId, dtCreated, dtCreated,
                oDelta, oTotals, new SqlQueryServerLimitValues(), new SqlQueryText(1, "db", null, null, null, "", ""), null, null) { PlanStatus = eStatus };
        }

        /// <summary>
        /// Builds a collection spanning iStart to iEnd seconds that holds the given statistics.
        /// </summary>
        private static SqlQueryStatistics Collection(int iStart, int iEnd, params SqlQueryStatistic[] oStats)
        {
            SqlQueryStatistics oCollection = new SqlQueryStatistics(true, mdtBase.AddSeconds(iStart), mdtBase.AddSeconds(iEnd), 0, 0, false);
            foreach (SqlQueryStatistic oStat in oStats) oCollection.Add(oStat);
            return oCollection;
        }

        /// <summary>
        /// Indexes statistics by plan identifier; a later statistic with the same identifier
        /// replaces an earlier one.
        /// </summary>
        private static Dictionary<SqlQueryPlanIdentifier, SqlQueryStatistic> History(params SqlQueryStatistic[] oStats)
        {
            Dictionary<SqlQueryPlanIdentifier, SqlQueryStatistic> oHistory = new Dictionary<SqlQueryPlanIdentifier, SqlQueryStatistic>();
            foreach (SqlQueryStatistic oStat in oStats) oHistory[oStat.GetQueryPlanIdentifier()] = oStat;
            return oHistory;
        }

        [Fact]
        public void FullStatistics_NewExistingResetSkippedAndDeleted()
        {
            List<SqlQueryStatistics> oHistory = new List<SqlQueryStatistics> { Collection(0, 100, Stat(4, 1)), Collection(100, 150, Stat(1, 5), Stat(2, 5), Stat(6, 1)) };
            // Against the last collection (100–150), plan 1 grows from 5 to 8, giving a delta of
            // 3. Plan 2 drops from 5 to 2, so it counts as reset, with both executions as its
            // delta. Plan 3 is absent from history and was created at 195, inside this collection,
            // so all 7 executions are new.
            SqlQueryStatistic oExisting = Stat(1, 8), oReset = Stat(2, 2), oNew = Stat(3, 7), oFoundAgain = Stat(4, 5), oDiscarded = Stat(5, 9, 0);
            SqlQueryStatistics oCurrent = Collection(150, 200, oExisting, oReset, oNew, oFoundAgain, oDiscarded);

            SqlQueryStatDeltaSummary oSummary = oCurrent.PopulateDeltasBasedOnFullStatistics(oHistory);

            Assert.Equal((SqlQueryPlanStatus.Existing, 3L), (oExisting.PlanStatus, oExisting.Delta.ExecutionCount.Value));
            Assert.Equal((SqlQueryPlanStatus.Reset, 2L), (oReset.PlanStatus, oReset.Delta.ExecutionCount.Value));
            Assert.Equal((SqlQueryPlanStatus.New, 7L), (oNew.PlanStatus, oNew.Delta.ExecutionCount.Value));
            // found two collections back: its delta of 4 is scaled down to the current collection's share of the time
            Assert.Equal((SqlQueryPlanStatus.SkippedAndFoundAgain, 2L), (oFoundAgain.PlanStatus, oFoundAgain.Delta.ExecutionCount.Value));
            // Plan 5 was created at 0, before the last collection, yet is missing from it; it
            // comes out discarded with no delta.
            Assert.Equal(SqlQueryPlanStatus.SkippedAndDiscarded, oDiscarded.PlanStatus);
            Assert.Null(oDiscarded.Delta);
            // Plan 6 was in the last collection but not this one, which gives the one delete. The
            // found-again plan counts as existing, making 2. The previous and current counts are
            // the 3 and 5 plans of the two collections.
            Assert.Equal((1, 1, 2L, 1, 1, 3, 5), (oSummary.NewCount, oSummary.ResetCount, oSummary.ExistingCount, oSummary.SkippedAndDiscardedCount, oSummary.DeleteCount, oSummary.PreviousCount, oSummary.CurrentCount));
            Assert.Equal(new Dictionary<int, int> { { 1, 1 } }, oSummary.SkippedAndFoundAgainBreakdown);
            // DeltaSize 4 counts the plans given a delta: all five except the discarded one.
            Assert.Equal(4, oCurrent.DeltaSize);
        }

        [Fact]
        public void RecentlyExecuted_NewExistingResetAndInconsistentDelta()
        {
            // History holds plans 1, 2 and 4 at 5 executions each, and the previous collection
            // passed below is empty.
            Dictionary<SqlQueryPlanIdentifier, SqlQueryStatistic> oHistory = History(Stat(1, 5), Stat(2, 5), Stat(4, 5));
            SqlQueryStatistic oExisting = Stat(1, 8), oReset = Stat(2, 2), oNew = Stat(3, 7), oInconsistent = Stat(4, 8, 195, 1), oDiscarded = Stat(5, 9, 0);

            SqlQueryStatDeltaSummary oSummary = Collection(150, 200, oExisting, oReset, oNew, oInconsistent, oDiscarded).PopulateDeltasBasedOnRecentlyExecutedStatisticsOnly(Collection(100, 150), oHistory);

            Assert.Equal((SqlQueryPlanStatus.Existing, 3L), (oExisting.PlanStatus, oExisting.Delta.ExecutionCount.Value));
            Assert.Equal((SqlQueryPlanStatus.Reset, 2L), (oReset.PlanStatus, oReset.Delta.ExecutionCount.Value));
            Assert.Equal((SqlQueryPlanStatus.New, 7L), (oNew.PlanStatus, oNew.Delta.ExecutionCount.Value));
            // Plan 4 arrives with a delta of 1, but history puts it at 8 − 5 = 3. The mismatch
            // makes it SkippedAndFoundAgain with the history delta of 3, recorded under breakdown
            // key -1.
            Assert.Equal((SqlQueryPlanStatus.SkippedAndFoundAgain, 3L), (oInconsistent.PlanStatus, oInconsistent.Delta.ExecutionCount.Value));
            Assert.Equal(SqlQueryPlanStatus.SkippedAndDiscarded, oDiscarded.PlanStatus);
            Assert.Equal((1, 1, 2L, 1), (oSummary.NewCount, oSummary.ResetCount, oSummary.ExistingCount, oSummary.SkippedAndDiscardedCount));
            Assert.Equal(new Dictionary<int, int> { { -1, 1 } }, oSummary.SkippedAndFoundAgainBreakdown);
            // The history dictionary is updated in place: plan 1's entry is now the current
            // statistic object.
            Assert.Same(oExisting, oHistory[oExisting.GetQueryPlanIdentifier()]);
        }

        [Fact]
        public void CheckDeltas_KeepsTheServersDeltaAndFindsResets()
        {
            Dictionary<SqlQueryPlanIdentifier, SqlQueryStatistic> oHistory = History(Stat(2, 5), Stat(4, 5));
            // Statuses and deltas are preset here, as the server-side method would deliver them.
            SqlQueryStatistic oExisting = Stat(1, 8, 195, 3, SqlQueryPlanStatus.Existing), oNew = Stat(3, 7, 195, 7, SqlQueryPlanStatus.New);
            SqlQueryStatistic oReset = Stat(2, 2, 195, -3, SqlQueryPlanStatus.Existing), oInconsistent = Stat(4, 8, 195, 1, SqlQueryPlanStatus.Existing);

            SqlQueryStatDeltaSummary oSummary = Collection(150, 200, oExisting, oNew, oReset, oInconsistent).CheckDeltas(Collection(100, 150), oHistory);

            // Plan 1 is not in history, yet it keeps its Existing status and its supplied delta of
            // 3.
            Assert.Equal((SqlQueryPlanStatus.Existing, 3L), (oExisting.PlanStatus, oExisting.Delta.ExecutionCount.Value));
            Assert.Equal((SqlQueryPlanStatus.New, 7L), (oNew.PlanStatus, oNew.Delta.ExecutionCount.Value));
            // Plan 2's supplied delta of −3 (2 after 5) is taken as a reset, and its delta becomes
            // its total of 2.
            Assert.Equal((SqlQueryPlanStatus.Reset, 2L), (oReset.PlanStatus, oReset.Delta.ExecutionCount.Value));
            // Plan 4's supplied delta of 1 disagrees with the 8 − 5 = 3 that history gives.
            Assert.Equal(SqlQueryPlanStatus.SkippedAndFoundAgain, oInconsistent.PlanStatus);
            Assert.Equal((1, 1, 2L), (oSummary.NewCount, oSummary.ResetCount, oSummary.ExistingCount));
            Assert.Equal(new Dictionary<int, int> { { -1, 1 } }, oSummary.SkippedAndFoundAgainBreakdown);
        }

        [Fact]
        public void LinkedQueryTexts_KeepTheirNullTextsInACopy()
        {
            SqlQueryStatistic oStat = Stat(1, 1);
            oStat.QueryText.DatabaseName = null;
            oStat.QueryText.BatchOrProcedureText = null;
            SqlQueryStatistics oCollection = Collection(0, 100, oStat);

            // After linking to a StringDictionary, CreateCopy must still give null for the
            // database and batch texts and an empty query text.
            oCollection.LinkToStringDictionary(new StringDictionary());
            SqlQueryText oCopy = oCollection.CreateCopy().Single().QueryText;

            Assert.Equal((null, null, ""), (oCopy.DatabaseName, oCopy.BatchOrProcedureText, oCopy.QueryText));
        }

        [Fact]
        public void GetLines_SplitsEveryLineBreakAndDropsBlankLinesWhenAsked()
        {
            // "\r\n", "\n" and a lone "\r" each end a line. With true, empty and whitespace-only
            // lines are dropped, but leading spaces on kept lines stay, as in " c".
            Assert.Equal(new[] { "a", "b", " c" }, Utilities.GetLines("a\r\nb\n\n  \n c\r", true));
            // With false every piece is kept, including the empty string after the final "\r".
            Assert.Equal(new[] { "a", "b", "", "  ", " c", "" }, Utilities.GetLines("a\r\nb\n\n  \n c\r", false));
            Assert.Null(Utilities.GetLines(null, true));
        }
    }
}
