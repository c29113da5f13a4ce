/*
 * Holds one collected statistics entry for a query plan. The identity data (query and plan
 * identifiers, numeric ids, creation time, text and hashes) is set only through the constructor
 * and then exposed read-only. Collection values such as Delta, ServerTotals, ServerLimitValues,
 * the timestamps and PlanStatus stay settable afterwards. CreateCopy builds an independent copy by
 * calling CreateCopy on each nested object and cloning the hash arrays, then copies across the
 * settable values the constructor does not take.
 */
using System;

namespace SqlWorkloadCollector
{
    internal class SqlQueryStatistic
    {
        // Object Specific Values
        private SqlQueryIdentifier moQueryId = null;
        private SqlPlanIdentifier moPlanId = null;
        /// <summary>
        /// These defaults are always overwritten by the constructor, the class's only one, so they
        /// are never visible from outside.
        /// </summary>
        private long mipProcedureOrBatchId = -1;
        private long mipQueryId = -1;
        private long mipPlanId = -1;
        private DateTime mdtCreationTime = DateTime.MinValue;
        private byte[] mbQueryHash = null;
        private byte[] mbQueryPlanHash = null;
        private SqlQueryText moQueryText = null;

        // Download Dependent Values
        public DateTime LastExecutionTime { get; set; }
        

        // Differenz Specific Values
        public SqlQueryBaseMetric Delta { get; set; }

        // Server Totals
        public SqlQueryBaseMetric ServerTotals { get; set; }
        public SqlQueryServerLimitValues ServerLimitValues { get; set; }


        public SqlQueryPlanStatus PlanStatus { get; set; }

        public SqlQueryStatistic(SqlQueryIdentifier oQueryId, SqlPlanIdentifier oPlanId, long ipProcedureOrBatchId, long ipQueryId, long ipPlanId, 
                                          DateTime dtCreationTime, DateTime dtCollectedAt, 
                                          SqlQueryBaseMetric oDelta, SqlQueryBaseMetric oServerTotals, SqlQueryServerLimitValues oServerLimitValues, 
                                          SqlQueryText oText, byte[] bQueryHash, byte[] bQueryPlanHash)
        {
            moQueryId = oQueryId;
            moPlanId = oPlanId;
            mipProcedureOrBatchId = ipProcedureOrBatchId;
            mipQueryId = ipQueryId;
            mipPlanId = ipPlanId;
            mdtCreationTime = dtCreationTime;
            // LastExecutionTime and LastCollectedAt are not constructor parameters, so they keep
            // DateTime.MinValue and null until assigned.
            CollectedAt = dtCollectedAt;
            Delta = oDelta;
            ServerTotals = oServerTotals;
            ServerLimitValues = oServerLimitValues;
            moQueryText = oText;
            mbQueryHash = bQueryHash;
            mbQueryPlanHash = bQueryPlanHash;
            // Every new instance starts as Unknown; CreateCopy then overrides this from its
            // initializer with the source's status.
            PlanStatus = SqlQueryPlanStatus.Unknown;
        }
        public SqlQueryIdentifier QueryId { get { return moQueryId; } }
        public SqlPlanIdentifier PlanId { get { return moPlanId; } }

        public long pProcedureOrBatchId { get { return mipProcedureOrBatchId; } }
        public long pQueryId { get { return mipQueryId; } }
        public long pPlanId { get { return mipPlanId; } }
        public DateTime CreationTime { get { return mdtCreationTime; } }
        public SqlQueryText QueryText { get { return moQueryText; } }
        public byte[] QueryHash { get { return mbQueryHash; } }
        public byte[] QueryPlanHash { get { return mbQueryPlanHash; } }
        public DateTime CollectedAt { get; set; }
        public DateTime? LastCollectedAt { get; set; }

        public SqlQueryStatistic CreateCopy()
        {
            // Only Delta and the two hash arrays are null-checked, so QueryId, PlanId,
            // ServerTotals, ServerLimitValues and QueryText must be non-null for the copy to
            // succeed. The object initializer carries over the three values the constructor
            // doesn't accept; without it the copy would have a default LastExecutionTime, Unknown
            // status and null LastCollectedAt.
            return new SqlQueryStatistic(moQueryId.CreateCopy(), moPlanId.CreateCopy(), mipProcedureOrBatchId, mipQueryId, mipPlanId, 
                                         CreationTime, CollectedAt, 
                                         Delta == null ? null: Delta.CreateCopy(),
                                         ServerTotals.CreateCopy(),
                                         ServerLimitValues.CreateCopy(),
                                         QueryText.CreateCopy(), 
                                         mbQueryHash == null ? null : (byte[])QueryHash.Clone(), 
                                         mbQueryPlanHash == null ? null : (byte[])mbQueryPlanHash.Clone()) 
                                         { 
                                             LastExecutionTime = LastExecutionTime,
                                             PlanStatus = PlanStatus,
                                             LastCollectedAt = LastCollectedAt
                                         };
        }

        public SqlQueryPlanIdentifier GetQueryPlanIdentifier()
        {
            // The identifier instances are passed as they are, not copied, so the result shares
            // them with this statistic.
            return new SqlQueryPlanIdentifier(moQueryId, moPlanId);
        }

    }

}
