/*
 * Identifies three ways of gathering query statistics: client-side deltas over recent or all
 * queries, or deltas computed server-side.
 */
namespace SqlWorkloadCollector
{
    internal enum SqlQueryStatCollectionMethods
    {
        Unknown = 0,
        M1_RetrieveStatisticsForRecentlyExecutedQueriesAndCalculateDeltaClientSide = 1,
        M2_RetrieveStatisticsForAllQueriesAndCalculateDeltaClientSide = 2,
        M3_ProcessStatisticsForAllQueriesServerSideAndRetrieveDeltaOnly = 3
    }
}
