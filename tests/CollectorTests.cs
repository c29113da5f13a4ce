/*
 * Drives the collector end to end against the server StandIn connects to, both through Program.Run
 * with scripted console input and directly through SqlQueryStatCollector instances. Most
 * collection tests create a fresh database and take a first collection as a baseline. They then
 * run StandIn.RunWorkload and check the deltas the next collection reports. Several tests change
 * the settings object while its collector is running, and rely on the next collection picking up
 * the change. Failure paths covered are an unreachable server, an unknown database in the filter,
 * broken custom scripts, item limits, and errors while writing and processing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SqlWorkloadCollector.Tests
{
    // The program and its collector, through the program's own path, on the SQL Server stand-in.
    public class CollectorTests
    {
        /// <summary>
        /// Console input that the test controls for Program.Run. ReadLine blocks in Take until
        /// Enter queues an empty line, so each Enter call hands the program exactly one blank line,
        /// as a user pressing Enter would. Only ReadLine is overridden; other TextReader reads fall
        /// back to the base class.
        /// </summary>
        private class LineFeeder : TextReader
        {
            /// <summary>
            /// Unbounded queue shared between the test thread, which adds lines, and the thread
            /// running Program.Run, which takes them.
            /// </summary>
            private readonly BlockingCollection<string> moLines = new BlockingCollection<string>();
            public void Enter() { moLines.Add(""); }
            public override string ReadLine() { return moLines.Take(); }
        }

        /// <summary>
        /// Program.Run takes a settings path rather than an object, so the settings are serialized
        /// to JSON in a new temporary file and that file's path is returned.
        /// </summary>
        private static string WriteSettingsFile(SqlQueryStatCollectionSettings oSettings)
        {
            string sFile = Path.GetTempFileName();
            File.WriteAllText(sFile, JsonSerializer.Serialize(oSettings));
            return sFile;
        }

        /// <summary>
        /// Polls the condition every 50 ms and fails the test with "timed out" once 30 seconds have
        /// passed. The condition is checked before the deadline, so a condition that is already
        /// true returns at once.
        /// </summary>
        private static void WaitFor(Func<bool> fCondition)
        {
            DateTime dtUntil = DateTime.UtcNow.AddSeconds(30);
            while (!fCondition()) { Assert.True(DateTime.UtcNow < dtUntil, "timed out"); Thread.Sleep(50); }
        }

        /// <summary>
        /// Counts occurrences of sText by how much the text shrinks when every occurrence is
        /// removed. In "x-&gt; Waiting y-&gt; Waiting", removing "-&gt; Waiting" (10 characters)
        /// drops 20 characters, giving 2. sText must not be empty, because its length is the
        /// divisor.
        /// </summary>
        private static int Count(StringWriter oOutput, string sText)
        {
            string sAll;
            lock (oOutput) sAll = oOutput.ToString();
            return (sAll.Length - sAll.Replace(sText, "").Length) / sText.Length;
        }

        /// <summary>
        /// Starts the built program as a separate process with no arguments. It expects the process
        /// to exit with a nonzero code and to write a message containing "expired" to standard
        /// error.
        /// </summary>
        [Fact]
        public void Start_StopsAtTheExpiryDate()
        {
            // The DLL path is quoted so that a build directory containing spaces stays a single
            // argument.
            ProcessStartInfo oStart = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "SqlWorkloadCollector.dll") + "\"") { RedirectStandardError = true, RedirectStandardOutput = true };
            using (Process oProcess = Process.Start(oStart))
            {
                // Standard error is read to its end before waiting for exit. ReadToEnd returns
                // only when the process closes the stream, and reading first keeps the child from
                // blocking on a full pipe while the test waits.
                string sError = oProcess.StandardError.ReadToEnd();
                // The 30-second limit makes a program that keeps running fail the test instead of
                // hanging it.
                Assert.True(oProcess.WaitForExit(30000));
                Assert.NotEqual(0, oProcess.ExitCode);
                Assert.Contains("expired", sError);
            }
        }

        /// <summary>
        /// Points the monitor connection at port 1 on the loopback address with a 3-second connect
        /// timeout, so connecting fails. Run is expected to return 1 and to print the database-id
        /// lookup error.
        /// </summary>
        [Fact]
        public void Run_ReportsAServerThatDoesNotAnswer()
        {
            SqlQueryStatCollectionSettings oSettings = StandIn.Settings(SqlQueryStatCollectionMethods.M2_RetrieveStatisticsForAllQueriesAndCalculateDeltaClientSide, "");
            oSettings.MonitorConnectionString = "Data Source=127.0.0.1,1;User ID=sa;Password=x;Connect Timeout=3";
            StringWriter oOutput = new StringWriter();

            // The LineFeeder is never fed, so the test passes only if Run returns on the
            // connection failure without waiting for input.
            Task<int> oRun = Task.Run(() => Program.Run(WriteSettingsFile(oSettings), new LineFeeder(), oOutput, CancellationToken.None));

            Assert.True(oRun.Wait(60000));
            Assert.Equal(1, oRun.Result);
            Assert.Contains("Error looking up database ids", oOutput.ToString());
        }

        /// <summary>
        /// Runs method M1 through Program.Run, stepping it with Enter presses and checking its
        /// console output.
        /// </summary>
        [Fact]
        public void M1_RecentlyExecuted_PrintsDeltasThroughRun()
        {
            string sDatabase = StandIn.CreateDatabase("m1");
            StringWriter oOutput = new StringWriter();
            LineFeeder oInput = new LineFeeder();
            using (CancellationTokenSource oCts = new CancellationTokenSource())
            {
                string sFile = WriteSettingsFile(StandIn.Settings(SqlQueryStatCollectionMethods.M1_RetrieveStatisticsForRecentlyExecutedQueriesAndCalculateDeltaClientSide, sDatabase));
                // The output is wrapped in TextWriter.Synchronized because Run writes from its own
                // task while Count reads from the test thread.
                Task<int> oRun = Task.Run(() => Program.Run(sFile, oInput, TextWriter.Synchronized(oOutput), oCts.Token));

                // Each "-> Waiting" marks Run idle again. The test waits for the first, presses
                // Enter for a collection before the workload, and waits for the second. It then
                // runs the workload, presses Enter for the collection that should report it, and
                // waits for the third before cancelling.
                WaitFor(() => Count(oOutput, "-> Waiting") == 1);
                oInput.Enter();
                WaitFor(() => Count(oOutput, "-> Waiting") == 2);
                StandIn.RunWorkload(sDatabase);
                oInput.Enter();
                WaitFor(() => Count(oOutput, "-> Waiting") == 3);
                // Cancelling the token is what ends Run here, and the test expects it to return 0
                // afterwards.
                oCts.Cancel();

                Assert.True(oRun.Wait(30000));
                Assert.Equal(0, oRun.Result);
                string sOutput = oOutput.ToString();
                Assert.DoesNotContain("Error", sOutput);
                // Both statements are new plans in the fresh database: SELECT 1 with 3 executions
                // and SELECT 2 AS two with 2. Each line carries the database name in brackets.
                Assert.Contains("New plans = 2", sOutput);
                Assert.Contains("  New x3 [" + sDatabase + "] SELECT 1", sOutput);
                Assert.Contains("  New x2 [" + sDatabase + "] SELECT 2 AS two", sOutput);
            }
        }

        // Two collections around the workload, then one more around a single execution of SELECT 1.
        private static void AssertDeltasOfTheWorkload(SqlQueryStatCollectionMethods eMethod)
        {
            // The database is named "m" plus the method's numeric enum value and a random suffix,
            // so each method works in its own database.
            string sDatabase = StandIn.CreateDatabase("m" + (int)eMethod);
            using (SqlQueryStatCollector oCollector = StandIn.Start(StandIn.Settings(eMethod, sDatabase)))
            {
                // This collection's result is dropped; it only becomes the history the next
                // collection's deltas are measured against.
                StandIn.CollectNow(oCollector);
                StandIn.RunWorkload(sDatabase);
                List<SqlQueryStatCollectionBaseNotification> oItems = StandIn.CollectNow(oCollector);
                // One more SELECT 1 runs between the second and third collections. Its plan moves
                // from 3 to 4 server executions, so the third collection should show a delta of 1
                // and status Existing, and SELECT 2 AS two should be absent because its count did
                // not change.
                StandIn.Execute("SELECT 1", sDatabase);
                Dictionary<string, SqlQueryStatistic> oThird = StandIn.Executed(StandIn.CollectNow(oCollector));

                Dictionary<string, SqlQueryStatistic> oExecuted = StandIn.Executed(oItems);
                Assert.Equal(new[] { "SELECT 1", "SELECT 2 AS two" }, oExecuted.Keys.OrderBy(s => s));
                Assert.Equal(3, oExecuted["SELECT 1"].Delta.ExecutionCount);
                Assert.Equal(2, oExecuted["SELECT 2 AS two"].Delta.ExecutionCount);
                Assert.Equal(SqlQueryPlanStatus.New, oExecuted["SELECT 1"].PlanStatus);
                Assert.Equal(sDatabase, oExecuted["SELECT 2 AS two"].QueryText.DatabaseName);
                // The second collection yields exactly one statistics notification, and its
                // summary counts the two new plans.
                Assert.Equal(2, oItems.OfType<SqlQueryStatCollectionStatisticsNotification>().Single().DeltaSummary.NewCount);

                Assert.Equal(new[] { "SELECT 1" }, oThird.Keys);
                Assert.Equal(1, oThird["SELECT 1"].Delta.ExecutionCount);
                Assert.Equal(4, oThird["SELECT 1"].ServerTotals.ExecutionCount);
                Assert.Equal(SqlQueryPlanStatus.Existing, oThird["SELECT 1"].PlanStatus);
            }
        }

        /// <summary>
        /// M2 and M3 are held to identical numbers, whichever side computes the delta.
        /// </summary>
        [Fact]
        public void M2_AllQueries_DeltasAgainstHistory()
        {
            AssertDeltasOfTheWorkload(SqlQueryStatCollectionMethods.M2_RetrieveStatisticsForAllQueriesAndCalculateDeltaClientSide);
        }

        [Fact]
        public void M3_ServerSideDelta()
        {
            AssertDeltasOfTheWorkload(SqlQueryStatCollectionMethods.M3_ProcessStatisticsForAllQueriesServerSideAndRetrieveDeltaOnly);
        }

        /// <summary>
        /// Covers, in order, the database filter, a filter naming an unknown database, the
        /// batch-text filter, the query-text filter, and hiding the collector's own batches.
        /// </summary>
        [Fact]
        public void Filters_DatabaseTextsAndTheCollectorsOwnBatches()
        {
            string sDatabase = StandIn.CreateDatabase("filter");
            string sOther = StandIn.CreateDatabase("other");
            SqlQueryStatCollectionSettings oSettings = StandIn.Settings(SqlQueryStatCollectionMethods.M2_RetrieveStatisticsForAllQueriesAndCalculateDeltaClientSide, sDatabase);
            using (SqlQueryStatCollector oCollector = StandIn.Start(oSettings))
            {
                StandIn.CollectNow(oCollector);
                StandIn.RunWorkload(sDatabase);
                StandIn.RunWorkload(sOther);
                // Both databases run the same workload, yet only statistics from sDatabase may
                // appear.
                Assert.Equal(new[] { sDatabase }, StandIn.Executed(StandIn.CollectNow(oCollector)).Values.Select(s => s.QueryText.DatabaseName).Distinct());
            }

            // The filter holds one database per line. Naming a database that does not exist makes
            // the constructor itself throw, with that name in the message.
            oSettings.DataCollectionFilter_DatabaseName = sDatabase + "\r\nno_such_database";
            ApplicationException oEx = Assert.Throws<ApplicationException>(() => new SqlQueryStatCollector(oSettings, CancellationToken.None));
            Assert.Contains("no_such_database", oEx.Message);

            oSettings.DataCollectionFilter_DatabaseName = "";
            // With the database filter cleared, "AS TWO" differs in case from "SELECT 2 AS two"
            // yet still keeps only that statement, so the text match ignores case.
            oSettings.DataCollectionFilter_ProcedureOrBatchText = "AS TWO";
            using (SqlQueryStatCollector oCollector = StandIn.Start(oSettings))
            {
                StandIn.CollectNow(oCollector);
                StandIn.RunWorkload(sDatabase);
                Assert.Equal(new[] { "SELECT 2 AS two" }, StandIn.Executed(StandIn.CollectNow(oCollector)).Keys);
            }

            oSettings.DataCollectionFilter_ProcedureOrBatchText = "";
            // Blank lines around the entry and the lower-case "select 1" still leave only SELECT
            // 1. So blank filter lines do not widen the match, and case is ignored.
            oSettings.DataCollectionFilter_QueryText = "\n  \nselect 1\n";
            using (SqlQueryStatCollector oCollector = StandIn.Start(oSettings))
            {
                StandIn.CollectNow(oCollector);
                StandIn.RunWorkload(sDatabase);
                Assert.Equal(new[] { "SELECT 1" }, StandIn.Executed(StandIn.CollectNow(oCollector)).Keys);
            }

            oSettings.DataCollectionFilter_QueryText = "";
            // Each pass takes three collections. By the third, the collector's own batches, marked
            // with "-- SqlQryStatCollector", have executed twice, and they must appear among the
            // statistics only when hiding is off.
            foreach (bool bHide in new[] { true, false })
            {
                oSettings.HideDataCollectionQueryInResults = bHide;
                using (SqlQueryStatCollector oCollector = StandIn.Start(oSettings))
                {
                    StandIn.CollectNow(oCollector);
                    StandIn.CollectNow(oCollector);
                    SqlQueryStatistics oStatistics = StandIn.CollectNow(oCollector).OfType<SqlQueryStatCollectionStatisticsNotification>().Single().Statistics;
                    Assert.Equal(!bHide, oStatistics.Any(s => s.QueryText.BatchOrProcedureText.Contains("-- SqlQryStatCollector")));
                }
            }
        }

        /// <summary>
        /// Replaces the simple script and the three complex ones with versions that also require an
        /// execution count of 3. Of the workload, only SELECT 1 (run three times) can then pass,
        /// under M2 and M3 alike.
        /// </summary>
        [Fact]
        public void CustomSql_ReplacesTheDefaultScripts()
        {
            SqlQueryStatCollectionSettings oSettings = StandIn.Settings(SqlQueryStatCollectionMethods.Unknown, null);
            oSettings.UseCustomSqlDataCollectionScript = true;
            // {MaxStatsPerCollection} and {DatabaseAndClause} are left as placeholders for the
            // collector to replace. The script returns txt.text twice, the second time under the
            // name subtext.
            oSettings.CustomDataCollectionSQL_Simple = "SELECT TOP ({MaxStatsPerCollection}) qs.*, txt.dbid, txt.text, txt.text AS subtext FROM sys.dm_exec_query_stats AS qs "
                + "CROSS APPLY sys.dm_exec_sql_text(qs.plan_handle) AS txt WHERE qs.execution_count = 3 {DatabaseAndClause}";
            oSettings.CustomDataCollectionSQL_Complex1 = Resources.DefaultCollectionQueryComplex1;
            oSettings.CustomDataCollectionSQL_Complex2 = Resources.DefaultCollectionQueryComplex2;
            // The extra condition is inserted just before the placeholder in the default third
            // script, so that script keeps its database clause.
            oSettings.CustomDataCollectionSQL_Complex3 = Resources.DefaultCollectionQueryComplex3.Replace("{DatabaseAndClause}", "AND cur.execution_count = 3 {DatabaseAndClause}");

            // The Unknown method given to Settings is replaced here before each start.
            foreach (SqlQueryStatCollectionMethods eMethod in new[] { SqlQueryStatCollectionMethods.M2_RetrieveStatisticsForAllQueriesAndCalculateDeltaClientSide, SqlQueryStatCollectionMethods.M3_ProcessStatisticsForAllQueriesServerSideAndRetrieveDeltaOnly })
            {
                oSettings.CollectionMethod = eMethod;
                // A fresh database per method, so counts from the first pass cannot leak into the
                // second.
                oSettings.DataCollectionFilter_DatabaseName = StandIn.CreateDatabase("custom");
                using (SqlQueryStatCollector oCollector = StandIn.Start(oSettings))
                {
                    StandIn.CollectNow(oCollector);
                    StandIn.RunWorkload(oSettings.DataCollectionFilter_DatabaseName);
                    Dictionary<string, SqlQueryStatistic> oExecuted = StandIn.Executed(StandIn.CollectNow(oCollector));
                    Assert.Equal(new[] { "SELECT 1" }, oExecuted.Keys);
                    Assert.Equal(3, oExecuted["SELECT 1"].Delta.ExecutionCount);
                }
            }
        }

        /// <summary>
        /// Runs first with manual collection only, then with automatic collection and
        /// CollectionInterval 1.
        /// </summary>
        [Fact]
        public void Scheduling_AutomaticOnItsIntervalManualOnlyWhenAsked()
        {
            SqlQueryStatCollectionSettings oSettings = StandIn.Settings(SqlQueryStatCollectionMethods.M2_RetrieveStatisticsForAllQueriesAndCalculateDeltaClientSide, "");
            using (SqlQueryStatCollector oCollector = StandIn.Start(oSettings))
            {
                // Four idle seconds with no CollectNow: no notification may be queued, and the
                // status must stay Waiting.
                Thread.Sleep(4000);
                Assert.Equal(0, oCollector.NotificationCount);
                Assert.Equal(SqlQueryStatCollectionActivity.Waiting, oCollector.CurrentStatus);
            }

            oSettings.AutomaticDataCollection = true;
            oSettings.CollectionInterval = 1;
            using (SqlQueryStatCollector oCollector = StandIn.Start(oSettings))
            {
                // The due time is read before the first automatic collection, and the collection
                // must not end before it.
                DateTime dtDue = oCollector.NextCollectionDueAtUtc;
                Assert.Single(StandIn.WaitUntilWaiting(oCollector, 10).OfType<SqlQueryStatCollectionStatisticsNotification>());
                DateTime dtFirst = DateTime.UtcNow;
                Assert.True(dtFirst >= dtDue);
                // Even with CollectionInterval 1, the next due time must be at least 7.5 seconds
                // after the first collection returned to Waiting. The second collection must also
                // not arrive earlier than that.
                Assert.True(oCollector.NextCollectionDueAtUtc >= dtFirst.AddSeconds(7.5));
                Assert.Single(StandIn.WaitUntilWaiting(oCollector, 15).OfType<SqlQueryStatCollectionStatisticsNotification>());
                Assert.True(DateTime.UtcNow >= dtFirst.AddSeconds(7.5));
            }
        }

        /// <summary>
        /// One collector works through three outcomes, with the shared settings changed between
        /// collections: a failing custom script, the item limit, and an error under the Writing
        /// activity that ends the collector.
        /// </summary>
        [Fact]
        public void Limits_AndErrors_EndOrSkipACollection()
        {
            string sDatabase = StandIn.CreateDatabase("limits");
            SqlQueryStatCollectionSettings oSettings = StandIn.Settings(SqlQueryStatCollectionMethods.M2_RetrieveStatisticsForAllQueriesAndCalculateDeltaClientSide, sDatabase);
            oSettings.MaxStatsPerCollection = 1;
            oSettings.MaxStatsTotal = 1;
            oSettings.UseCustomSqlDataCollectionScript = true;
            oSettings.CustomDataCollectionSQL_Simple = "SELECT * FROM dbo.no_such_table";
            using (SqlQueryStatCollector oCollector = StandIn.Start(oSettings))
            {
                // The missing table fails the query. This is reported as one error notification
                // during the Collecting activity, and the collector still comes back to Waiting.
                SqlQueryStatCollectionErrorNotification oError = StandIn.CollectNow(oCollector).OfType<SqlQueryStatCollectionErrorNotification>().Single();
                Assert.Equal(SqlQueryStatCollectionActivity.Collecting, oError.Activity);
                Assert.Contains("no_such_table", oError.Exception.Message);

                // Switching custom scripts off on the live settings lets the next collection use
                // the default query. Its workload rows exceed the limit of 1 and set
                // HitMaximumItemLimit.
                oSettings.UseCustomSqlDataCollectionScript = false;
                StandIn.RunWorkload(sDatabase);
                Assert.True(StandIn.CollectNow(oCollector).OfType<SqlQueryStatCollectionStatisticsNotification>().Single().Statistics.HitMaximumItemLimit);

                // With 100 allowed per collection but still 1 in total, the next collection
                // reports an error under the Writing activity. The collector's task must then end
                // faulted within 5 seconds.
                oSettings.MaxStatsPerCollection = 100;
                StandIn.RunWorkload(sDatabase);
                Assert.Equal(SqlQueryStatCollectionActivity.Writing, StandIn.CollectNow(oCollector).OfType<SqlQueryStatCollectionErrorNotification>().Single().Activity);
                // The result of WaitAny is ignored; the IsFaulted assertion is what fails if the
                // task is still running.
                Task.WaitAny(new[] { oCollector.Task }, 5000);
                Assert.True(oCollector.Task.IsFaulted);
            }

            // M3: a failed setup of its tables, or of their first snapshot, is done again at the next collection
            foreach (int iFailingScript in new[] { 1, 2 })
            {
                oSettings = StandIn.Settings(SqlQueryStatCollectionMethods.M3_ProcessStatisticsForAllQueriesServerSideAndRetrieveDeltaOnly, StandIn.CreateDatabase("setup"));
                oSettings.UseCustomSqlDataCollectionScript = true;
                oSettings.CustomDataCollectionSQL_Complex1 = iFailingScript == 1 ? "SELECT * FROM dbo.no_such_table" : Resources.DefaultCollectionQueryComplex1;
                oSettings.CustomDataCollectionSQL_Complex2 = iFailingScript == 2 ? "SELECT * FROM dbo.no_such_table" : Resources.DefaultCollectionQueryComplex2;
                // The workload runs before the collector starts, so its executions predate the
                // setup.
                StandIn.RunWorkload(oSettings.DataCollectionFilter_DatabaseName);
                using (SqlQueryStatCollector oCollector = StandIn.Start(oSettings))
                {
                    // The broken script gives exactly one error notification on the first
                    // collection.
                    Assert.Single(StandIn.CollectNow(oCollector).OfType<SqlQueryStatCollectionErrorNotification>());
                    oSettings.UseCustomSqlDataCollectionScript = false;
                    // With the default scripts restored, the second collection redoes the setup
                    // and takes the first snapshot. Nothing counts as executed yet, not even the
                    // earlier workload.
                    Assert.Empty(StandIn.Executed(StandIn.CollectNow(oCollector)));
                    StandIn.RunWorkload(oSettings.DataCollectionFilter_DatabaseName);
                    // Only a workload run after that snapshot shows up as a delta: 3 executions of
                    // SELECT 1.
                    Assert.Equal(3, StandIn.Executed(StandIn.CollectNow(oCollector))["SELECT 1"].Delta.ExecutionCount);
                }
            }
        }

        /// <summary>
        /// With writing on, the second collection's deltas must reach dbo.QueryStatistics through
        /// the write connection.
        /// </summary>
        [Fact]
        public void Write_BulkCopiesTheDeltasToTheTable()
        {
            string sDatabase = StandIn.CreateDatabase("write");
            SqlQueryStatCollectionSettings oSettings = StandIn.Settings(SqlQueryStatCollectionMethods.M2_RetrieveStatisticsForAllQueriesAndCalculateDeltaClientSide, sDatabase);
            oSettings.WritingEnabled = true;
            using (SqlQueryStatCollector oCollector = StandIn.Start(oSettings))
            {
                StandIn.CollectNow(oCollector);
                StandIn.RunWorkload(sDatabase);
                // Executed is called to fail the test on any error notification; its result is not
                // used.
                StandIn.Executed(StandIn.CollectNow(oCollector));
            }

            // Rows are read after the collector is disposed and filtered by this test's database.
            // ORDER BY ExecutionCount DESC puts SELECT 1 first.
            List<object[]> oRows = StandIn.Rows("SELECT [ExecutionCount], [TotalExecutionCount], [PlanStatus], [QueryText], [pProcedureOrBatchId], [pQueryId], [pPlanId] "
                + "FROM dbo.QueryStatistics WHERE [DatabaseName] = '" + sDatabase + "' ORDER BY [ExecutionCount] DESC");
            Assert.Equal(2, oRows.Count);
            // Counts come back as long, and the plan status comes back as "N" for a new plan. The
            // delta equals the total because both plans were new.
            Assert.Equal(new object[] { 3L, 3L, "N", "SELECT 1" }, oRows[0].Take(4));
            Assert.Equal(new object[] { 2L, 2L, "N", "SELECT 2 AS two" }, oRows[1].Take(4));
            // All three p-id columns are positive, and the two statements get different query ids.
            Assert.All(oRows, r => Assert.True((long)r[4] > 0 && (long)r[5] > 0 && (long)r[6] > 0));
            Assert.NotEqual(oRows[0][5], oRows[1][5]);
        }

        /// <summary>
        /// Checks that ProcessingSQL runs after the write, and that a failing processing step is
        /// reported without stopping the collector.
        /// </summary>
        [Fact]
        public void Processing_RunsAfterTheWriteAndItsErrorsAreReported()
        {
            string sDatabase = StandIn.CreateDatabase("process");
            // A table named after the database keeps this test's processing results separate.
            StandIn.Execute("CREATE TABLE dbo.Processed_" + sDatabase + " ([Executions] bigint)");
            SqlQueryStatCollectionSettings oSettings = StandIn.Settings(SqlQueryStatCollectionMethods.M2_RetrieveStatisticsForAllQueriesAndCalculateDeltaClientSide, sDatabase);
            oSettings.WritingEnabled = true;
            oSettings.ProcessingEnabled = true;
            oSettings.ProcessingSQL = "INSERT INTO dbo.Processed_" + sDatabase + " SELECT SUM(ExecutionCount) FROM dbo.QueryStatistics WHERE DatabaseName = '" + sDatabase + "'";
            using (SqlQueryStatCollector oCollector = StandIn.Start(oSettings))
            {
                StandIn.CollectNow(oCollector);
                StandIn.RunWorkload(sDatabase);
                StandIn.Executed(StandIn.CollectNow(oCollector));
                // The processing statement summed the written deltas: 3 executions of SELECT 1
                // plus 2 of SELECT 2 AS two gives 5.
                Assert.Equal(5L, StandIn.Execute("SELECT [Executions] FROM dbo.Processed_" + sDatabase));

                // Changed on the live settings, so the next collection's processing step fails on
                // the missing table.
                oSettings.ProcessingSQL = "UPDATE dbo.no_such_table SET x = 1";
                StandIn.RunWorkload(sDatabase);
                Assert.Equal(SqlQueryStatCollectionActivity.Processing, StandIn.CollectNow(oCollector).OfType<SqlQueryStatCollectionErrorNotification>().Single().Activity);
                // After the processing error the task is still running, and the next collection
                // again yields statistics.
                Assert.False(oCollector.Task.IsCompleted);
                Assert.Single(StandIn.CollectNow(oCollector).OfType<SqlQueryStatCollectionStatisticsNotification>());
            }
        }
    }
}
