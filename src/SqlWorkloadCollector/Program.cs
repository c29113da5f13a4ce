/*
 * Runs the workload collector as a console program: Main checks an expiry date, ties Ctrl+C to a
 * cancellation token, and passes the settings path and the console to Run. Run builds a
 * SqlQueryStatCollector from JSON settings and starts a background reader whose input lines signal
 * a collection now. It then drains and prints the collector's notifications, waiting up to 200 ms
 * between passes, until the collector's task completes. The exit code is 1 after an expiry, a
 * settings or start-up failure, or a faulted task, and 0 whenever the task ends without faulting.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace SqlWorkloadCollector
{
    internal class Program
    {
        private static int Main(string[] args)
        {
            if (DateTime.Now > Utilities.GetExpiryDate())
            {
                Console.Error.WriteLine("This version of SqlWorkloadCollector expired on " + Utilities.GetExpiryDate().ToString("yyyy-MM-dd") + ".");
                return 1;
            }

            using (CancellationTokenSource oCTS = new CancellationTokenSource())
            {
                // Setting Cancel keeps Ctrl+C from ending the process at once, so Run can return
                // normally and dispose the collector; the collector learns of the request only
                // through the token.
                Console.CancelKeyPress += (oSender, oArgs) => { oArgs.Cancel = true; oCTS.Cancel(); };
                return Run(args.Length > 0 ? args[0] : "settings.json", Console.In, Console.Out, oCTS.Token);
            }
        }

        // Runs the collector until it ends or is cancelled: each line on oInput asks for a collection now.
        internal static int Run(string sSettingsFile, TextReader oInput, TextWriter oOutput, CancellationToken oCT)
        {
            SqlQueryStatCollector oCollector;
            try
            {
                // A missing file, invalid JSON or a failing constructor all end here as one Error
                // line and exit code 1.
                oCollector = new SqlQueryStatCollector(LoadSettings(sSettingsFile), oCT);
            }
            catch (Exception ex)
            {
                oOutput.WriteLine("Error: " + ex.Message);
                return 1;
            }

            using (oCollector)
            {
                Task.Run(() => { while (oInput.ReadLine() != null) oCollector.CollectNowSignaller.Set(); });

                bool bEnded = false;
                while (!bEnded)
                {
                    // The flag is read before the notifications are drained, so items queued just
                    // before the task finished are still printed on the final pass.
                    bEnded = oCollector.Task.IsCompleted;
                    for (SqlQueryStatCollectionBaseNotification oItem = oCollector.GetNextNotification(); oItem != null; oItem = oCollector.GetNextNotification())
                    {
                        Print(oItem, oOutput);
                    }
                    if (!bEnded) Task.WaitAny(new[] { oCollector.Task }, 200);
                }

                if (oCollector.Task.IsFaulted)
                {
                    oOutput.WriteLine("Collector stopped: " + oCollector.Task.Exception.GetBaseException().Message);
                    return 1;
                }
                return 0;
            }
        }

        private static SqlQueryStatCollectionSettings LoadSettings(string sSettingsFile)
        {
            JsonSerializerOptions oOptions = new JsonSerializerOptions();
            // Enum settings such as CollectionMethod may be written as names, while property names
            // still match case-sensitively under the default options.
            oOptions.Converters.Add(new JsonStringEnumConverter());
            return JsonSerializer.Deserialize<SqlQueryStatCollectionSettings>(File.ReadAllText(sSettingsFile), oOptions);
        }

        private static void Print(SqlQueryStatCollectionBaseNotification oItem, TextWriter oOutput)
        {
            if (oItem is SqlQueryStatCollectionStatusNotification oStatus)
            {
                oOutput.WriteLine(oStatus.StartedAtUtc.ToString("HH:mm:ss") + " " + oStatus.OldStatus + " -> " + oStatus.NewStatus);
            }
            else if (oItem is SqlQueryStatCollectionErrorNotification oError)
            {
                oOutput.WriteLine("Error while " + oError.Activity + ": " + oError.Exception.Message);
            }
            else if (oItem is SqlQueryStatCollectionStatisticsNotification oStats)
            {
                SqlQueryStatistics oStatistics = oStats.Statistics;
                oOutput.WriteLine("Statistics from " + oStatistics.StartTime.ToString("s") + " to " + oStatistics.EndTime.ToString("s") + ": " + oStatistics.Count() + " plans, " + oStatistics.DeltaSize + " with executions, " + oStatistics.IgnoredStatCount + " ignored, " + oStatistics.DuplicatedStatCount + " duplicates" + (oStatistics.HitMaximumItemLimit ? ", maximum reached" : ""));
                if (oStats.DeltaSummary != null) oOutput.Write(oStats.DeltaSummary.ToString());
                // Lists only plans that have a delta and ran at least once within it, with line
                // breaks in the query text turned into spaces so each plan takes one line.
                foreach (SqlQueryStatistic oStat in oStatistics.Where(s => s.Delta != null && s.Delta.ExecutionCount > 0))
                {
                    oOutput.WriteLine("  " + oStat.PlanStatus + " x" + oStat.Delta.ExecutionCount + " [" + oStat.QueryText.DatabaseName + "] " + Utilities.TruncStr(oStat.QueryText.QueryText.Replace("\r", " ").Replace("\n", " "), 80));
                }
            }
        }
    }
}
