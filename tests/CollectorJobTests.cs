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
    // The jobs, through the program's own path, on the SQL Server stand-in.
    public class CollectorJobTests
    {
        private class LineFeeder : TextReader
        {
            private readonly BlockingCollection<string> moLines = new BlockingCollection<string>();
            public void Enter() { moLines.Add(""); }
            public override string ReadLine() { return moLines.Take(); }
        }

        private static string WriteSettingsFile(SqlQueryStatCollectionSettings oSettings)
        {
            string sFile = Path.GetTempFileName();
            File.WriteAllText(sFile, JsonSerializer.Serialize(oSettings));
            return sFile;
        }

        private static void WaitFor(Func<bool> fCondition)
        {
            DateTime dtUntil = DateTime.UtcNow.AddSeconds(30);
            while (!fCondition()) { Assert.True(DateTime.UtcNow < dtUntil, "timed out"); Thread.Sleep(50); }
        }

        private static int Count(StringWriter oOutput, string sText)
        {
            string sAll;
            lock (oOutput) sAll = oOutput.ToString();
            return (sAll.Length - sAll.Replace(sText, "").Length) / sText.Length;
        }

        [Fact]
        public void Start_StopsAtTheExpiryDate()
        {
            ProcessStartInfo oStart = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "SqlWorkloadCollector.dll") + "\"") { RedirectStandardError = true, RedirectStandardOutput = true };
            using (Process oProcess = Process.Start(oStart))
            {
                string sError = oProcess.StandardError.ReadToEnd();
                Assert.True(oProcess.WaitForExit(30000));
                Assert.NotEqual(0, oProcess.ExitCode);
                Assert.Contains("expired", sError);
            }
        }

        [Fact]
        public void Run_ReportsAServerThatDoesNotAnswer()
        {
            SqlQueryStatCollectionSettings oSettings = StandIn.Settings(SqlQueryStatCollectionMethods.M2_RetrieveStatisticsForAllQueriesAndCalculateDeltaClientSide, "");
            oSettings.MonitorConnectionString = "Data Source=127.0.0.1,1;User ID=sa;Password=x;Connect Timeout=3";
            StringWriter oOutput = new StringWriter();

            Task<int> oRun = Task.Run(() => Program.Run(WriteSettingsFile(oSettings), new LineFeeder(), oOutput, CancellationToken.None));

            Assert.True(oRun.Wait(60000));
            Assert.Equal(1, oRun.Result);
            Assert.Contains("Error looking up database ids", oOutput.ToString());
        }

        [Fact]
        public void M1_RecentlyExecuted_PrintsDeltasThroughRun()
        {
            string sDatabase = StandIn.CreateDatabase("m1");
            StringWriter oOutput = new StringWriter();
            LineFeeder oInput = new LineFeeder();
            using (CancellationTokenSource oCts = new CancellationTokenSource())
            {
                string sFile = WriteSettingsFile(StandIn.Settings(SqlQueryStatCollectionMethods.M1_RetrieveStatisticsForRecentlyExecutedQueriesAndCalculateDeltaClientSide, sDatabase));
                Task<int> oRun = Task.Run(() => Program.Run(sFile, oInput, TextWriter.Synchronized(oOutput), oCts.Token));

                WaitFor(() => Count(oOutput, "-> Waiting") == 1);
                oInput.Enter();
                WaitFor(() => Count(oOutput, "-> Waiting") == 2);
                StandIn.RunWorkload(sDatabase);
                oInput.Enter();
                WaitFor(() => Count(oOutput, "-> Waiting") == 3);
                oCts.Cancel();

                Assert.True(oRun.Wait(30000));
                Assert.Equal(0, oRun.Result);
                string sOutput = oOutput.ToString();
                Assert.DoesNotContain("Error", sOutput);
                Assert.Contains("New plans = 2", sOutput);
                Assert.Contains("  New x3 [" + sDatabase + "] SELECT 1", sOutput);
                Assert.Contains("  New x2 [" + sDatabase + "] SELECT 2 AS two", sOutput);
            }
        }

        [Fact]
        public void M2_AllQueries_DeltasAgainstHistory()
        {
            string sDatabase = StandIn.CreateDatabase("m2");
            using (SqlQueryStatCollector oCollector = StandIn.Start(StandIn.Settings(SqlQueryStatCollectionMethods.M2_RetrieveStatisticsForAllQueriesAndCalculateDeltaClientSide, sDatabase)))
            {
                StandIn.CollectNow(oCollector);
                StandIn.RunWorkload(sDatabase);
                List<SqlQueryStatCollectionBaseNotification> oItems = StandIn.CollectNow(oCollector);
                StandIn.Execute("SELECT 1", sDatabase);
                Dictionary<string, SqlQueryStatistic> oThird = StandIn.Executed(StandIn.CollectNow(oCollector));

                Dictionary<string, SqlQueryStatistic> oExecuted = StandIn.Executed(oItems);
                Assert.Equal(new[] { "SELECT 1", "SELECT 2 AS two" }, oExecuted.Keys.OrderBy(s => s));
                Assert.Equal(3, oExecuted["SELECT 1"].Delta.ExecutionCount);
                Assert.Equal(2, oExecuted["SELECT 2 AS two"].Delta.ExecutionCount);
                Assert.Equal(SqlQueryPlanStatus.New, oExecuted["SELECT 1"].PlanStatus);
                Assert.Equal(sDatabase, oExecuted["SELECT 1"].QueryText.DatabaseName);
                Assert.Equal(2, oItems.OfType<SqlQueryStatCollectionStatisticsNotification>().Single().DeltaSummary.NewCount);

                Assert.Equal(new[] { "SELECT 1" }, oThird.Keys);
                Assert.Equal(1, oThird["SELECT 1"].Delta.ExecutionCount);
                Assert.Equal(4, oThird["SELECT 1"].ServerTotals.ExecutionCount);
                Assert.Equal(SqlQueryPlanStatus.Existing, oThird["SELECT 1"].PlanStatus);
            }
        }

        [Fact]
        public void M3_ServerSideDelta()
        {
            string sDatabase = StandIn.CreateDatabase("m3");
            using (SqlQueryStatCollector oCollector = StandIn.Start(StandIn.Settings(SqlQueryStatCollectionMethods.M3_ProcessStatisticsForAllQueriesServerSideAndRetrieveDeltaOnly, sDatabase)))
            {
                StandIn.CollectNow(oCollector);
                StandIn.RunWorkload(sDatabase);
                List<SqlQueryStatCollectionBaseNotification> oItems = StandIn.CollectNow(oCollector);
                StandIn.Execute("SELECT 1", sDatabase);
                Dictionary<string, SqlQueryStatistic> oThird = StandIn.Executed(StandIn.CollectNow(oCollector));

                Dictionary<string, SqlQueryStatistic> oExecuted = StandIn.Executed(oItems);
                Assert.Equal(new[] { "SELECT 1", "SELECT 2 AS two" }, oExecuted.Keys.OrderBy(s => s));
                Assert.Equal(3, oExecuted["SELECT 1"].Delta.ExecutionCount);
                Assert.Equal(2, oExecuted["SELECT 2 AS two"].Delta.ExecutionCount);
                Assert.Equal(SqlQueryPlanStatus.New, oExecuted["SELECT 1"].PlanStatus);
                Assert.Equal(sDatabase, oExecuted["SELECT 2 AS two"].QueryText.DatabaseName);
                Assert.Equal(2, oItems.OfType<SqlQueryStatCollectionStatisticsNotification>().Single().DeltaSummary.NewCount);

                Assert.Equal(1, oThird["SELECT 1"].Delta.ExecutionCount);
                Assert.Equal(SqlQueryPlanStatus.Existing, oThird["SELECT 1"].PlanStatus);
            }
        }
    }
}
