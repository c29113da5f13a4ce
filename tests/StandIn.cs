/*
 * Connects to the server named by the STANDIN_CONNECTION environment variable, or to a local
 * default. The helpers create uniquely named databases, run SQL and build default settings. They
 * also start collectors and drive them one collection at a time, draining notifications until the
 * collector reports Waiting, so each call returns only the notifications of its own collection.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using Xunit;

namespace SqlWorkloadCollector.Tests
{
    // Helpers for the tests that run on the SQL Server stand-in, which stubs/standin.sh starts.
    internal static class StandIn
    {
        public static readonly string ConnectionString = Environment.GetEnvironmentVariable("STANDIN_CONNECTION") ?? "Data Source=127.0.0.1,1433;User ID=sa;Password=x;Connect Timeout=5";

        public static string CreateDatabase(string sPrefix)
        {
            // Eight hex digits of a new GUID make each name unique. The name goes into CREATE
            // DATABASE unquoted, so the prefix must be a plain identifier.
            string sName = sPrefix + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Execute("CREATE DATABASE " + sName);
            return sName;
        }

        /// <summary>
        /// Opens one connection, in sDatabase when one is given, and runs the statement iTimes
        /// times on it. It returns the last scalar result, or null when iTimes is 0.
        /// </summary>
        public static object Execute(string sSql, string sDatabase = null, int iTimes = 1)
        {
            using (SqlConnection oConnection = new SqlConnection(ConnectionString + (sDatabase == null ? "" : ";Initial Catalog=" + sDatabase)))
            {
                oConnection.Open();
                object oResult = null;
                for (int i = 0; i < iTimes; i++) oResult = new SqlCommand(sSql, oConnection).ExecuteScalar();
                return oResult;
            }
        }

        /// <summary>
        /// Reads every row of the result into an object array in column order, on a connection
        /// without an Initial Catalog.
        /// </summary>
        public static List<object[]> Rows(string sSql)
        {
            List<object[]> oRows = new List<object[]>();
            using (SqlConnection oConnection = new SqlConnection(ConnectionString))
            {
                oConnection.Open();
                using (SqlDataReader oReader = new SqlCommand(sSql, oConnection).ExecuteReader())
                {
                    while (oReader.Read())
                    {
                        object[] oValues = new object[oReader.FieldCount];
                        oReader.GetValues(oValues);
                        oRows.Add(oValues);
                    }
                }
            }
            return oRows;
        }

        // The workload the collection tests measure: one statement run three times, another twice.
        public static void RunWorkload(string sDatabase)
        {
            Execute("SELECT 1", sDatabase, 3);
            Execute("SELECT 2 AS two", sDatabase, 2);
        }

        /// <summary>
        /// Settings shared by the collection tests: a 60-second interval, limits high enough for
        /// the workload, and notifications on. When a test turns writing on, rows go to
        /// dbo.QueryStatistics on the same server.
        /// </summary>
        public static SqlQueryStatCollectionSettings Settings(SqlQueryStatCollectionMethods eMethod, string sDatabase)
        {
            return new SqlQueryStatCollectionSettings
            {
                MonitorConnectionString = ConnectionString,
                CollectionMethod = eMethod,
                CollectionInterval = 60,
                MaxStatsPerCollection = 10000,
                MaxStatsTotal = 1000000,
                MaxSqlTextLengthRead = 4000,
                MaxSqlTextLengthWrite = 4000,
                NotificationsEnabled = true,
                HideDataCollectionQueryInResults = true,
                DataCollectionFilter_DatabaseName = sDatabase,
                WriteToConnectionString = ConnectionString,
                WriteToTableName = "dbo.QueryStatistics",
            };
        }

        /// <summary>
        /// Starts a collector with no cancellation and returns once it first reaches Waiting, so
        /// its startup notifications are consumed before the test asks for anything.
        /// </summary>
        public static SqlQueryStatCollector Start(SqlQueryStatCollectionSettings oSettings)
        {
            SqlQueryStatCollector oCollector = new SqlQueryStatCollector(oSettings, CancellationToken.None);
            WaitUntilWaiting(oCollector);
            return oCollector;
        }

        // Asks for a collection now; returns the notifications up to the collector's next wait.
        public static List<SqlQueryStatCollectionBaseNotification> CollectNow(SqlQueryStatCollector oCollector)
        {
            // The signal is set before draining, so the drain covers the collection it starts.
            oCollector.CollectNowSignaller.Set();
            return WaitUntilWaiting(oCollector);
        }

        /// <summary>
        /// Polls GetNextNotification every 20 ms while none is queued, and collects items until a
        /// status change to Waiting, which is included. If the collector's task has completed,
        /// whatever was gathered is returned. After iSeconds without a Waiting status, a
        /// TimeoutException is thrown.
        /// </summary>
        public static List<SqlQueryStatCollectionBaseNotification> WaitUntilWaiting(SqlQueryStatCollector oCollector, int iSeconds = 30)
        {
            List<SqlQueryStatCollectionBaseNotification> oItems = new List<SqlQueryStatCollectionBaseNotification>();
            DateTime dtUntil = DateTime.UtcNow.AddSeconds(iSeconds);
            while (DateTime.UtcNow < dtUntil)
            {
                SqlQueryStatCollectionBaseNotification oItem = oCollector.GetNextNotification();
                if (oItem == null)
                {
                    if (oCollector.Task.IsCompleted) return oItems;
                    Thread.Sleep(20);
                    continue;
                }
                oItems.Add(oItem);
                if (oItem is SqlQueryStatCollectionStatusNotification oStatus && oStatus.NewStatus == SqlQueryStatCollectionActivity.Waiting) return oItems;
            }
            throw new TimeoutException("The collector did not come back to waiting.");
        }

        // The statistics with executions in the last statistics notification, by query text.
        public static Dictionary<string, SqlQueryStatistic> Executed(List<SqlQueryStatCollectionBaseNotification> oItems)
        {
            // Fails the test on any error notification and shows the messages. Otherwise it takes
            // the last statistics notification, which must exist, and keeps the plans with
            // positive executions. ToDictionary throws if two of those plans share a query text.
            Assert.Empty(oItems.OfType<SqlQueryStatCollectionErrorNotification>().Select(o => o.Exception.Message));
            return oItems.OfType<SqlQueryStatCollectionStatisticsNotification>().Last().Statistics
                .Where(s => s.Delta != null && s.Delta.ExecutionCount > 0).ToDictionary(s => s.QueryText.QueryText);
        }
    }
}
