/*
 * Samples SQL Server query statistics on a background task, turns them into per-query deltas, and
 * can bulk-write and post-process them. The constructor resolves database ids and text filters,
 * then starts Collect, which loops: WaitForCollection paces it by timer or by CollectNowSignaller,
 * one of three collection methods reads rows through ReadStatistics_Simple or
 * ReadStatistics_Complex, and WriteStatistics and ProcessStatistics run when the new snapshot
 * holds a delta. The simple methods compute deltas in this process from earlier snapshots kept in
 * memory. The complex method keeps a persistent connection and alternates two server-side tables
 * so that SQL Server returns the deltas. Status, the next due time and a notification queue are
 * shared with other threads under moSync, and callers drain notifications through
 * GetNextNotification.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Data.SqlTypes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SqlWorkloadCollector
{
	/// <summary>
	/// Each instance owns one collection loop, which runs as Task. The loop stops when the
	/// constructor's cancellation token is signalled or when an exception escapes Collect, which
	/// leaves Task cancelled or faulted.
	/// </summary>
	internal class SqlQueryStatCollector : IDisposable
	{
		/// <summary>
		/// The running Collect loop, assigned once in the constructor; awaiting it surfaces
		/// cancellation or the exception thrown when MaxStatsTotal is exceeded.
		/// </summary>
		public Task Task { get; set; }

		private SqlQueryStatCollectionSettings moSettings;
		/// <summary>
		/// Earlier full snapshots, used only by CollectStatistics_SimpleAll to compute deltas; its
		/// length is capped and the oldest entry is removed first.
		/// </summary>
		private List<SqlQueryStatistics> moStatisticsHistory = new List<SqlQueryStatistics>();

		/// <summary>
		/// Result of the most recent successful collection. It is the baseline for the next delta
		/// and the source of the rows that WriteStatistics writes.
		/// </summary>
		private SqlQueryStatistics moLastStatistics;
		/// <summary>
		/// Running sum of DeltaSize over delta rounds, compared with MaxStatsTotal in Collect.
		/// </summary>
		private int miStatisticsCollectedTotal;

		private DateTime mdtLastCollectionTimeOnSqlServerClock = new DateTime(2000, 1, 1);
		/// <summary>
		/// Database id to name map, filled by GetUpdatedDatabaseIdsAndNames; entries are added or
		/// overwritten but never removed.
		/// </summary>
		private Dictionary<int, string> moDatabaseNames = new Dictionary<int, string>();

		/// <summary>
		/// Connection kept open between complex collections so that table setup runs once per
		/// connection; it is replaced whenever it is not open or the tables are not ready.
		/// </summary>
		private SqlConnection moComplexDataCollectionPersistentConnection;
		/// <summary>
		/// Timestamp suffix appended to both snapshot table names, so each setup creates a distinct
		/// pair of tables.
		/// </summary>
		private string msComplexDataCollectionTableSuffix;
		/// <summary>
		/// Records which table, A or B, received the last successful snapshot; the next snapshot
		/// goes into the other one.
		/// </summary>
		private bool mbComplexDataCollectionCurrentTableIsA;
		/// <summary>
		/// Set only after the first snapshot on a new connection succeeds; while it is false, the
		/// next complex read repeats setup.
		/// </summary>
		private bool mbComplexDataCollectionTablesReady;

		/// <summary>
		/// Per query-plan statistics passed to the delta routines of the recent-only and complex
		/// methods; created on first use and kept for the life of the collector.
		/// </summary>
		private Dictionary<SqlQueryPlanIdentifier, SqlQueryStatistic> moHistoricalQueryPlanStatistics;

		/// <summary>
		/// Set from the engine edition read in GetUpdatedDatabaseIdsAndNames; when true, the
		/// database-id filter is left out of the collection SQL.
		/// </summary>
		private bool mbIsAzure;
		private string msDatabaseFilter;
		/// <summary>
		/// Parenthesised, comma-separated id list such as (7, 9), built from msDatabaseFilter; null
		/// when no database filter applies.
		/// </summary>
		private string msDatabaseIdCriteria;
		/// <summary>
		/// Substrings matched against batch or procedure text. Null means no filter; the
		/// constructor never leaves an empty array here.
		/// </summary>
		private string[] msProcedureOrBatchTextFilter;
		private string[] msQueryTextFilter;

		/// <summary>
		/// Maps from a handle or query identity to a small sequential id. They are shared by all
		/// collections of this instance, so the same handle keeps the same id in every write.
		/// </summary>
		private Dictionary<SqlHandle, long> moPseudoIds_SqlHandles = new Dictionary<SqlHandle, long>();
		private Dictionary<SqlQueryIdentifier, long> moPseudoIds_QueryId = new Dictionary<SqlQueryIdentifier, long>();
		private Dictionary<SqlHandle, long> moPseudoIds_PlanHandles = new Dictionary<SqlHandle, long>();
		/// <summary>
		/// Last id issued for each map; ids start at 1 because each counter is incremented before
		/// use.
		/// </summary>
		private long miPseudoId_SqlHandles;
		private long miPseudoId_QueryId;
		private long miPseudoId_PlanHandles;

		/// <summary>
		/// Guards the status, the activity start time, the next due time and the notification
		/// queue, which other threads read through the public members.
		/// </summary>
		private object moSync = new object();

		/// <summary>
		/// The first automatic collection is due three seconds after construction.
		/// </summary>
		private DateTime mdtNextCollectionAtUtc = DateTime.UtcNow.AddSeconds(3L);
		private SqlQueryStatCollectionActivity meStatus;
		/// <summary>
		/// UTC time at which the current activity started; set by SetStatus and returned by
		/// StatusSinceUtc.
		/// </summary>
		private DateTime mdtCurrentActivityStartedAtUtc = DateTime.UtcNow;
		/// <summary>
		/// Set when a simple collection fails, so that the next simple collection takes a fresh
		/// baseline instead of computing a delta.
		/// </summary>
		private bool mbSimpleCollectionErrorOnLastIteration = false;
		/// <summary>
		/// Filled by the collection thread and drained by callers through GetNextNotification,
		/// always under moSync.
		/// </summary>
		private Queue<SqlQueryStatCollectionBaseNotification> moNotifications = new Queue<SqlQueryStatCollectionBaseNotification>();

		private CancellationToken moCT = CancellationToken.None;

		/// <summary>
		/// Manual trigger used when AutomaticDataCollection is off. Each Set releases one waiting
		/// collection, because an AutoResetEvent resets itself after releasing a wait.
		/// </summary>
		public AutoResetEvent CollectNowSignaller = new AutoResetEvent(false);

		private bool mbDisposed;

		/// <summary>
		/// Stores the settings, resolves database ids and prepares the text filters, then starts
		/// collecting at once. GetUpdatedDatabaseIdsAndNames runs synchronously here and throws
		/// ApplicationException if the server cannot be queried or a filtered database name is
		/// unknown; in that case no task is started.
		/// </summary>
		public SqlQueryStatCollector(SqlQueryStatCollectionSettings oSettings, CancellationToken oCT)
		{
			moSettings = oSettings;
			moCT = oCT;

			msDatabaseFilter = oSettings.DataCollectionFilter_DatabaseName;
			// Must run before Task.Run so that mbIsAzure and msDatabaseIdCriteria are set before
			// the first SQL text is built.
			GetUpdatedDatabaseIdsAndNames();

			// The setting is split into lines and blank lines are then removed. A filter left with
			// no entries becomes null, so every row passes.
			this.msProcedureOrBatchTextFilter = Utilities.GetLines(oSettings.DataCollectionFilter_ProcedureOrBatchText, true);
			if (this.msProcedureOrBatchTextFilter != null)
			{
				this.msProcedureOrBatchTextFilter = this.msProcedureOrBatchTextFilter.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
				if ((this.msProcedureOrBatchTextFilter.Length == 0))
				{
					this.msProcedureOrBatchTextFilter = null;
				}
			}

			this.msQueryTextFilter = Utilities.GetLines(oSettings.DataCollectionFilter_QueryText, true);
			if (this.msQueryTextFilter != null)
			{
				this.msQueryTextFilter = this.msQueryTextFilter.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
				if ((this.msQueryTextFilter.Length == 0))
				{
					this.msQueryTextFilter = null;
				}
			}

			// Started last, so every field above is initialised before Collect reads it on the
			// thread pool.
			Task = Task.Run(Collect);
		}

		/// <summary>
		/// Main loop: wait, collect with the configured method, adjust the next due time, then
		/// write, process and count the rows when the new snapshot carries deltas. Collection
		/// failures are caught inside the collect methods and only set bCollectedOK to false.
		/// Cancellation raised while waiting, and the MaxStatsTotal exception, escape the loop and
		/// end Task.
		/// </summary>
		private async Task Collect()
		{
			// Cancellation is checked only at the top of each iteration; the wait and the reads
			// also watch moCT themselves.
			while ((moCT.IsCancellationRequested == false))
			{
				await WaitForCollection();

				// Stays false if CollectionMethod matches none of the three branches, so nothing
				// is written in that round.
				bool bCollectedOK = false;

				// M1 and M2 open a new connection for each read, while M3 reuses the persistent
				// connection and its server-side tables.
				if ((moSettings.CollectionMethod == SqlQueryStatCollectionMethods.M1_RetrieveStatisticsForRecentlyExecutedQueriesAndCalculateDeltaClientSide))
				{
					bCollectedOK = await CollectStatistics_SimpleRecent();
				}
				else if ((moSettings.CollectionMethod == SqlQueryStatCollectionMethods.M2_RetrieveStatisticsForAllQueriesAndCalculateDeltaClientSide))
				{
					bCollectedOK = await CollectStatistics_SimpleAll();
				}
				else if ((moSettings.CollectionMethod == SqlQueryStatCollectionMethods.M3_ProcessStatisticsForAllQueriesServerSideAndRetrieveDeltaOnly))
				{
					bCollectedOK = await CollectStatistics_Complex();
				}

				// This runs after the collection, so it can push back the due time that
				// WaitForCollection set before collecting. Example: with a CollectionInterval of
				// 60 and a collection that took 55 seconds, 5 seconds remain, which is under 8, so
				// the next run moves to now plus 8. A 10-second collection leaves 50 seconds, and
				// the due time stays.
				if ((moSettings.AutomaticDataCollection == true))
				{
					DateTime dtUtcNow = DateTime.UtcNow;
					lock (moSync)
					{
						// Do NOT do the following:
						// mdtNextCollectionAtUtc = dtUtcNow.AddSeconds(moSettings.CollectionInterval)
						// ...as that actually causes a REDUCED interval!!!
						// Why?  The collection duration eats into the interval time...

						// New way (Dec 2014): Enforce an 8 second pause at every iteration...
						if ((mdtNextCollectionAtUtc < dtUtcNow) || (mdtNextCollectionAtUtc.Subtract(dtUtcNow).TotalSeconds < 8.0))
						{
							mdtNextCollectionAtUtc = dtUtcNow.AddSeconds(8.0);
						}
					}
				}

				// The order of the test matters: moLastStatistics is only certain to be set after
				// a successful collection. Rounds whose snapshot reports no delta are neither
				// written nor counted.
				if (bCollectedOK && (moLastStatistics.ContainsDelta == true))
				{
					if (moSettings.WritingEnabled)
					{
						// WriteStatistics and ProcessStatistics report their own errors as
						// notifications, so a failed write stops neither the processing step nor
						// the loop.
						await WriteStatistics();
					}

					if (moSettings.ProcessingEnabled)
					{
						await ProcessStatistics();
					}

					// The total is counted after writing, so the round that crosses MaxStatsTotal
					// is still written before the exception is thrown.
					int iNewStatistics = moLastStatistics.DeltaSize;
					miStatisticsCollectedTotal += iNewStatistics;

					// Exceeding the cap ends collection for good, because the exception leaves
					// Collect and faults Task. Example: a MaxStatsTotal of 100000, 99000 rows
					// already counted and a delta of 1500 give 100500, and collection stops.
					if (miStatisticsCollectedTotal > moSettings.MaxStatsTotal)
					{
						ApplicationException oEx = new ApplicationException("Number of statistics collected (" + miStatisticsCollectedTotal.ToString() + ") exceeds the configured maximum allowed count of " + moSettings.MaxStatsTotal.ToString() + ".");
						if (moSettings.NotificationsEnabled)
						{
							// Queued under the Writing activity before the throw, so a
							// notification consumer learns the reason even if nobody observes
							// Task.
							SqlQueryStatCollectionErrorNotification oNotification = new SqlQueryStatCollectionErrorNotification(SqlQueryStatCollectionActivity.Writing, oEx);
							AddNotification(oNotification);
						}
						throw oEx;
					}
				}
			}
		}

		/// <summary>
		/// Returns when the next collection may start. In automatic mode it sleeps until the due
		/// time and then sets the next due time to now plus CollectionInterval, so the interval
		/// runs from the start of one collection to the start of the next. In manual mode it waits
		/// for CollectNowSignaller. Cancellation ends it with an OperationCanceledException, or the
		/// TaskCanceledException that Task.Delay throws.
		/// </summary>
		private async Task WaitForCollection()
		{
			// The status becomes Waiting on every iteration, which also queues a status
			// notification when notifications are enabled.
			SetStatus(SqlQueryStatCollectionActivity.Waiting);

			DateTime dtNextCollectionAtUtc;
			lock (moSync)
			{
				// Copied under the lock because NextCollectionDueAtUtc reads the same field from
				// other threads.
				dtNextCollectionAtUtc = mdtNextCollectionAtUtc;
			}

			if ((moSettings.AutomaticDataCollection == true))
			{
				DateTime dtUtcNow = DateTime.UtcNow;
				if ((dtUtcNow < dtNextCollectionAtUtc))
				{
					// The remaining time is cast to whole milliseconds, and the delay can be
					// cancelled through moCT.
					await Task.Delay((int)dtNextCollectionAtUtc.Subtract(dtUtcNow).TotalMilliseconds, moCT);
				}

				lock (moSync)
				{
					// Computed from the moment the wait ended, not from the previous due time, so
					// a late wake-up shifts the schedule instead of shortening the next interval.
					mdtNextCollectionAtUtc = DateTime.UtcNow.AddSeconds(moSettings.CollectionInterval);
				}
			}
			else
			{
				bool bContinue = false;
				while ((bContinue == false))
				{
					// Waits at most 500 ms per attempt, so a cancellation request is noticed
					// within about half a second even when no signal arrives.
					bContinue = CollectNowSignaller.WaitOne(500);

					if ((moCT.IsCancellationRequested == true))
					{
						throw new OperationCanceledException();
					}
				}
			}
		}

		// SQL 2005 ++
		private async Task<bool> CollectStatistics_SimpleRecent()
		{
			// M1 round: reads only recently finished queries and derives deltas against
			// moHistoricalQueryPlanStatistics. On failure it returns false instead of throwing,
			// after queuing an error notification and marking that the next round must take a new
			// baseline.
			SetStatus(SqlQueryStatCollectionActivity.Collecting);

			try
			{
				// -----------------
				// Get the statistics
				// -----------------
				bool bCalculateDelta = ((moLastStatistics != null) && (mbSimpleCollectionErrorOnLastIteration == false));
				// The previous snapshot's EndTime becomes the start of the new snapshot's window,
				// or DateTime.MinValue on the first round. A delta is attempted only when a
				// previous snapshot exists and the last simple round did not fail.
				DateTime dtTimeOfLastCapture = (moLastStatistics == null) ? DateTime.MinValue : moLastStatistics.EndTime;
				SqlQueryStatistics oStatistics = await ReadStatistics_Simple(bCalculateDelta, dtTimeOfLastCapture);

				// -----------------
				// Calculate the delta
				// -----------------
				if ((moHistoricalQueryPlanStatistics == null))
				{
					// Created on first use and kept for the life of the collector, so query plans
					// seen in any earlier round stay available as baselines.
					moHistoricalQueryPlanStatistics = new Dictionary<SqlQueryPlanIdentifier, SqlQueryStatistic>();
				}
				SqlQueryStatDeltaSummary oDeltaSummary = null;
				if ((oStatistics.ContainsDelta == true))
				{
					// The summary is passed on in the statistics notification; it stays null in
					// baseline rounds.
					oDeltaSummary = oStatistics.PopulateDeltasBasedOnRecentlyExecutedStatisticsOnly(moLastStatistics, moHistoricalQueryPlanStatistics);
				}
				else
				{
					// Baseline rows only seed the history; a later row with the same key
					// overwrites the earlier entry.
					foreach (SqlQueryStatistic oStat in oStatistics)
					{
						moHistoricalQueryPlanStatistics[oStat.GetQueryPlanIdentifier()] = oStat;
					}
				}

				// ------------------
				// Store the history
				// ------------------
				moLastStatistics = oStatistics;

				// -----------------
				// Notify
				// -----------------
				if ((bCalculateDelta == true) && (moSettings.NotificationsEnabled == true))
				{
					// Only delta rounds are announced here, whereas the all-queries and complex
					// methods notify after every successful round when notifications are enabled.
					SqlQueryStatCollectionStatisticsNotification oNotification = new SqlQueryStatCollectionStatisticsNotification(oStatistics.CreateCopy(), oDeltaSummary);
					AddNotification(oNotification);
				}

				mbSimpleCollectionErrorOnLastIteration = false;
				return true;
			}
			catch (Exception ex)
			{
				SqlQueryStatCollectionErrorNotification oNotification = new SqlQueryStatCollectionErrorNotification(SqlQueryStatCollectionActivity.Collecting, ex);
				AddNotification(oNotification);

				mbSimpleCollectionErrorOnLastIteration = true;

				return false;
			}
		}

		private async Task<bool> CollectStatistics_SimpleAll()
		{
			// M2 round: reads every cached query, derives deltas from the retained snapshot
			// history, then appends the new snapshot to that history. Failures are handled as in
			// the recent-only method: an error notification, a false result, and a baseline in the
			// next round.
			SetStatus(SqlQueryStatCollectionActivity.Collecting);

			try
			{
				// -----------------
				// Get the statistics
				// -----------------
				bool bCalculateDelta = ((moLastStatistics != null) && (mbSimpleCollectionErrorOnLastIteration == false));
				DateTime dtTimeOfLastCapture = (moLastStatistics == null) ? DateTime.MinValue : moLastStatistics.EndTime;
				SqlQueryStatistics oStatistics = await ReadStatistics_Simple(bCalculateDelta, dtTimeOfLastCapture);

				// -----------------
				// Calculate the delta
				// -----------------
				SqlQueryStatDeltaSummary oDeltaSummary = null;
				if ((oStatistics.ContainsDelta == true))
				{
					// Deltas are computed against moStatisticsHistory before the new snapshot is
					// added to it.
					oDeltaSummary = oStatistics.PopulateDeltasBasedOnFullStatistics(moStatisticsHistory);
				}

				// ------------------
				// Store the history
				// ------------------
				moLastStatistics = oStatistics;
				// The history length comes from an application setting clamped to between 1 and
				// 20; for example, 50 gives 20 and 0 gives 1. When the list is full, the oldest
				// snapshot is removed before the new one is added.
				int iHistoryLength = Math.Max(1, Math.Min(20, Settings.Default.Adv_CollectorInternalHistoryLength));
				if ((moStatisticsHistory.Count >= iHistoryLength))
				{
					moStatisticsHistory.RemoveAt(0);
				}
				moStatisticsHistory.Add(oStatistics);

				// -----------------
				// Notify
				// -----------------
				if ((moSettings.NotificationsEnabled == true))
				{
					// Also sent in baseline rounds, with a null delta summary.
					SqlQueryStatCollectionStatisticsNotification oNotification = new SqlQueryStatCollectionStatisticsNotification(oStatistics.CreateCopy(), oDeltaSummary);
					AddNotification(oNotification);
				}

				mbSimpleCollectionErrorOnLastIteration = false;
				return true;
			}
			catch (Exception ex)
			{
				SqlQueryStatCollectionErrorNotification oNotification = new SqlQueryStatCollectionErrorNotification(SqlQueryStatCollectionActivity.Collecting, ex);
				AddNotification(oNotification);

				mbSimpleCollectionErrorOnLastIteration = true;

				return false;
			}
		}

		/// <summary>
		/// Runs one collection query for M1 or M2 on a short-lived connection. Each result row
		/// becomes a SqlQueryStatistic that holds server totals and min, max and last values but no
		/// delta. The batch first selects the server's current time, which stamps every row and
		/// becomes the snapshot's end time. Rows with empty key columns are counted as ignored, and
		/// repeated query-plan keys as duplicates. It throws on cancellation, on an absent
		/// mandatory column, or for any other collection method.
		/// </summary>
		private async Task<SqlQueryStatistics> ReadStatistics_Simple(bool bWillContainDelta, DateTime dtTimeOfLastCapture)
		{
			// Keys already turned into statistics in this read; used only to detect duplicates,
			// and its values are unused.
			Dictionary<SqlQueryPlanIdentifier, object> oProcessed = new Dictionary<SqlQueryPlanIdentifier, object>();

			using (SqlConnection oConnection = new SqlConnection(moSettings.MonitorConnectionString))
			{
				string sSQL;

				// A custom script replaces both built-in ones. Without one, M1 uses the separate
				// baseline script when no delta is wanted, and every other case uses the default
				// simple script.
				if (moSettings.UseCustomSqlDataCollectionScript)
				{
					sSQL = moSettings.CustomDataCollectionSQL_Simple;
				}
				else if ((bWillContainDelta == false) && (moSettings.CollectionMethod == SqlQueryStatCollectionMethods.M1_RetrieveStatisticsForRecentlyExecutedQueriesAndCalculateDeltaClientSide))
				{
					sSQL = Resources.DataCollectionQueryBaseline;
				}
				else
				{
					sSQL = Resources.DefaultCollectionQuerySimple;
				}

				// Placeholders are replaced as plain text, so a script that lacks a placeholder is
				// left unchanged.
				sSQL = sSQL.Replace("{MaxStatsPerCollection}", moSettings.MaxStatsPerCollection.ToString());
				sSQL = sSQL.Replace("{MaxTextLength}", moSettings.MaxSqlTextLengthRead.ToString());
				// M1 keeps rows whose last execution time, plus max_elapsed_time divided by
				// 1,000,000 into whole seconds, plus one second, is at or after the previous
				// collection's server time. Example: a last_execution_time of 12:00:00 and a
				// max_elapsed_time of 2,400,000 give 2 + 1 seconds, so 12:00:03 is compared with
				// @FinishedExecutingAfterTime.
				if ((moSettings.CollectionMethod == SqlQueryStatCollectionMethods.M1_RetrieveStatisticsForRecentlyExecutedQueriesAndCalculateDeltaClientSide))
				{
					// No database-id condition is added when mbIsAzure is set or no database
					// filter is configured. Both the WHERE form and the AND form are replaced, so
					// whichever one the script contains gets filled.
					if ((mbIsAzure == true) || (msDatabaseIdCriteria == null))
					{
						sSQL = sSQL.Replace("{DatabaseWhereClause}", " WHERE (dateadd(s, (max_elapsed_time / 1000000) + 1, last_execution_time) >= @FinishedExecutingAfterTime) ");
						sSQL = sSQL.Replace("{DatabaseAndClause}", " AND (dateadd(s, (max_elapsed_time / 1000000) + 1, last_execution_time) >= @FinishedExecutingAfterTime) ");
					}
					else
					{
						sSQL = sSQL.Replace("{DatabaseWhereClause}", " WHERE (dateadd(s, (max_elapsed_time / 1000000) + 1, last_execution_time) >= @FinishedExecutingAfterTime) AND (txt.dbid in " + msDatabaseIdCriteria + ") ");
						sSQL = sSQL.Replace("{DatabaseAndClause}", " AND (dateadd(s, (max_elapsed_time / 1000000) + 1, last_execution_time) >= @FinishedExecutingAfterTime) AND (txt.dbid in " + msDatabaseIdCriteria + ") ");
					}
				}
				else if ((moSettings.CollectionMethod == SqlQueryStatCollectionMethods.M2_RetrieveStatisticsForAllQueriesAndCalculateDeltaClientSide))
				{
					// M2 applies no time condition, only the optional database-id list.
					if ((mbIsAzure == true) || (msDatabaseIdCriteria == null))
					{
						sSQL = sSQL.Replace("{DatabaseWhereClause}", "");
						sSQL = sSQL.Replace("{DatabaseAndClause}", "");
					}
					else
					{
						sSQL = sSQL.Replace("{DatabaseWhereClause}", "WHERE (txt.dbid in " + msDatabaseIdCriteria + ")");
						sSQL = sSQL.Replace("{DatabaseAndClause}", "AND (txt.dbid in " + msDatabaseIdCriteria + ")");
					}
				}
				else
				{
					throw new ApplicationException("Unexpected data collection method: " + moSettings.CollectionMethod.ToString());
				}

				await oConnection.OpenAsync();

				SqlCommand oCommand = new SqlCommand();
				// The leading marker comment lets HideDataCollectionQueryInResults recognise this
				// batch among the returned rows, and select getdate() supplies the server clock as
				// the first result set.
				oCommand.CommandText = "-- SqlQryStatCollector \r\n\r\n select getdate(); \r\n\r\n" + sSQL;
				oCommand.CommandTimeout = 300;
				oCommand.CommandType = CommandType.Text;
				oCommand.Connection = oConnection;

				if ((moSettings.CollectionMethod == SqlQueryStatCollectionMethods.M1_RetrieveStatisticsForRecentlyExecutedQueriesAndCalculateDeltaClientSide))
				{
					// The value is the server time captured by the previous completed read; only
					// the M1 branch supplies this parameter.
					oCommand.Parameters.AddWithValue("@FinishedExecutingAfterTime", mdtLastCollectionTimeOnSqlServerClock);
				}

				SqlDataReader oReader = await oCommand.ExecuteReaderAsync(moCT);

				if ((await oReader.ReadAsync(moCT) == false))
				{
					throw new ApplicationException("Unable to read current SQL Server date time.");
				}
				DateTime dtDbNow = oReader.GetDateTime(0);

				// Moves from the getdate() result set to the statistics result set.
				await oReader.NextResultAsync(moCT);

				// Column ordinals are looked up by name once per read, so scripts may return
				// columns in any order and may leave out optional ones; a repeated name keeps its
				// last ordinal.
				Dictionary<string, int> oFields = new Dictionary<string, int>();
				for (int p = 0; p <= oReader.FieldCount - 1; p++)
				{
					string name = oReader.GetName(p);
					if ((name != null))
					{
						// Note: Don't forget that field names might vary with different versions of SQL Server
						oFields[name] = p;
					}
				}

				// Snapshot covering the window from the previous capture to dtDbNow, with the
				// ignored and duplicate counters starting at zero.
				SqlQueryStatistics oStatistics = new SqlQueryStatistics(bWillContainDelta, dtTimeOfLastCapture, dtDbNow, 0, 0, false);

				DateTime dtDefault = new DateTime(1900, 1, 1);
				int iStatCount = 0;

				// Allows at most one name refresh per read, even if several unknown database ids
				// appear.
				bool bGotNewDbIdsAndNames = false;

				while (await oReader.ReadAsync(moCT))
				{
					// Counts every row read, ignored and duplicate ones included, for the limit
					// check after the loop.
					iStatCount += 1;

					if ((moCT.IsCancellationRequested == true))
					{
						throw new OperationCanceledException();
					}

					// Mandatory fields for a query stats row:
					if ((oFields.ContainsKey("sql_handle") == false))
					{
						// These column checks run per row, so an empty result never fails on an
						// absent column, and the first row that lacks one ends the read.
						throw new ApplicationException("sql_handle field not found in query data!");
					}
					if ((oFields.ContainsKey("statement_start_offset") == false))
					{
						throw new ApplicationException("statement_start_offset field not found in query data!");
					}
					if ((oFields.ContainsKey("statement_end_offset") == false))
					{
						throw new ApplicationException("statement_end_offset field not found in query data!");
					}
					if ((oFields.ContainsKey("plan_handle") == false))
					{
						throw new ApplicationException("plan_handle field not found in query data!");
					}
					if ((oFields.ContainsKey("plan_generation_num") == false))
					{
						throw new ApplicationException("plan_generation_num field not found in query data!");
					}

					// A row without every part of its query and plan key cannot be matched across
					// collections, so it is only counted.
					if ((await oReader.IsDBNullAsync(oFields["sql_handle"]) || await oReader.IsDBNullAsync(oFields["statement_start_offset"]) || await oReader.IsDBNullAsync(oFields["statement_end_offset"]) || await oReader.IsDBNullAsync(oFields["plan_handle"]) || await oReader.IsDBNullAsync(oFields["plan_generation_num"]) == true))
					{
						oStatistics.CountIgnoredStatistic();
					}
					else
					{
						byte[] bSqlHandle = oReader.GetSqlBytes(oFields["sql_handle"]).Buffer;
						int iStatementStartOffset = await oReader.GetFieldValueAsync<int>(oFields["statement_start_offset"]);
						int iStatementEndOffset = await oReader.GetFieldValueAsync<int>(oFields["statement_end_offset"]);

						// A query is identified by its batch handle plus the statement's start and
						// end offsets within the batch; a plan by its plan handle plus its
						// generation number.
						SqlQueryIdentifier oQueryId = new SqlQueryIdentifier(bSqlHandle, iStatementStartOffset, iStatementEndOffset);

						byte[] bPlanHandle = oReader.GetSqlBytes(oFields["plan_handle"]).Buffer;
						long lPlanGenerationNum = await oReader.GetFieldValueAsync<long>(oFields["plan_generation_num"]);

						SqlPlanIdentifier oPlanId = new SqlPlanIdentifier(bPlanHandle, lPlanGenerationNum);

						SqlQueryPlanIdentifier oQueryPlanId = new SqlQueryPlanIdentifier(oQueryId, oPlanId);

						// When the same query and plan appear twice in one result, only the first
						// row is kept.
						if ((oProcessed.ContainsKey(oQueryPlanId) == true))
						{
							// This happens more often in the simple method...
							oStatistics.CountDuplicateStatistic();
						}
						else
						{
							oProcessed.Add(oQueryPlanId, null);

							DateTime dtCreationTime = dtDefault;
							if ((oFields.ContainsKey("creation_time") && !await oReader.IsDBNullAsync(oFields["creation_time"])))
							{
								dtCreationTime = await oReader.GetFieldValueAsync<DateTime>(oFields["creation_time"]);
							}

							DateTime dtLastExecutionTime = dtDefault;
							if ((oFields.ContainsKey("last_execution_time") && !await oReader.IsDBNullAsync(oFields["last_execution_time"])))
							{
								dtLastExecutionTime = await oReader.GetFieldValueAsync<DateTime>(oFields["last_execution_time"]);
							}

							// Holds the cumulative server counters; a counter column that is
							// absent or NULL leaves that counter at the metric's default.
							SqlQueryBaseMetric oServerTotals = new SqlQueryBaseMetric(dtCreationTime, dtLastExecutionTime); // It will become the totals

							if ((oFields.ContainsKey("execution_count") && !await oReader.IsDBNullAsync(oFields["execution_count"])))
							{
								oServerTotals.ExecutionCount = await oReader.GetFieldValueAsync<long>(oFields["execution_count"]);
							}
							if ((oFields.ContainsKey("total_worker_time") && !await oReader.IsDBNullAsync(oFields["total_worker_time"])))
							{
								oServerTotals.WorkerTime = await oReader.GetFieldValueAsync<long>(oFields["total_worker_time"]);
							}
							if ((oFields.ContainsKey("total_physical_reads") && !await oReader.IsDBNullAsync(oFields["total_physical_reads"])))
							{
								oServerTotals.PhysicalReads = await oReader.GetFieldValueAsync<long>(oFields["total_physical_reads"]);
							}
							if ((oFields.ContainsKey("total_logical_writes") && !await oReader.IsDBNullAsync(oFields["total_logical_writes"])))
							{
								oServerTotals.LogicalWrites = await oReader.GetFieldValueAsync<long>(oFields["total_logical_writes"]);
							}
							if ((oFields.ContainsKey("total_logical_reads") && !await oReader.IsDBNullAsync(oFields["total_logical_reads"])))
							{
								oServerTotals.LogicalReads = await oReader.GetFieldValueAsync<long>(oFields["total_logical_reads"]);
							}
							if ((oFields.ContainsKey("total_clr_time") && !await oReader.IsDBNullAsync(oFields["total_clr_time"])))
							{
								oServerTotals.ClrTime = await oReader.GetFieldValueAsync<long>(oFields["total_clr_time"]);
							}
							if ((oFields.ContainsKey("total_elapsed_time") && !await oReader.IsDBNullAsync(oFields["total_elapsed_time"])))
							{
								oServerTotals.ElapsedTime = await oReader.GetFieldValueAsync<long>(oFields["total_elapsed_time"]);
							}
							if ((oFields.ContainsKey("total_rows") && !await oReader.IsDBNullAsync(oFields["total_rows"])))
							{
								oServerTotals.Rows = await oReader.GetFieldValueAsync<long>(oFields["total_rows"]);
							}

							// Per-execution last, minimum and maximum values, carried through to
							// the output as read, without any delta calculation.
							SqlQueryServerLimitValues oServerLimitValues = new SqlQueryServerLimitValues();
							if ((oFields.ContainsKey("last_worker_time") && !await oReader.IsDBNullAsync(oFields["last_worker_time"])))
							{
								oServerLimitValues.LastWorkerTime = await oReader.GetFieldValueAsync<long>(oFields["last_worker_time"]);
							}
							if ((oFields.ContainsKey("min_worker_time") && !await oReader.IsDBNullAsync(oFields["min_worker_time"])))
							{
								oServerLimitValues.MinWorkerTime = await oReader.GetFieldValueAsync<long>(oFields["min_worker_time"]);
							}
							if ((oFields.ContainsKey("max_worker_time") && !await oReader.IsDBNullAsync(oFields["max_worker_time"])))
							{
								oServerLimitValues.MaxWorkerTime = await oReader.GetFieldValueAsync<long>(oFields["max_worker_time"]);
							}
							if ((oFields.ContainsKey("last_physical_reads") && !await oReader.IsDBNullAsync(oFields["last_physical_reads"])))
							{
								oServerLimitValues.LastPhysicalReads = await oReader.GetFieldValueAsync<long>(oFields["last_physical_reads"]);
							}
							if ((oFields.ContainsKey("min_physical_reads") && !await oReader.IsDBNullAsync(oFields["min_physical_reads"])))
							{
								oServerLimitValues.MinPhysicalReads = await oReader.GetFieldValueAsync<long>(oFields["min_physical_reads"]);
							}
							if ((oFields.ContainsKey("max_physical_reads") && !await oReader.IsDBNullAsync(oFields["max_physical_reads"])))
							{
								oServerLimitValues.MaxPhysicalReads = await oReader.GetFieldValueAsync<long>(oFields["max_physical_reads"]);
							}
							if ((oFields.ContainsKey("last_logical_writes") && !await oReader.IsDBNullAsync(oFields["last_logical_writes"])))
							{
								oServerLimitValues.LastLogicalWrites = await oReader.GetFieldValueAsync<long>(oFields["last_logical_writes"]);
							}
							if ((oFields.ContainsKey("min_logical_writes") && !await oReader.IsDBNullAsync(oFields["min_logical_writes"])))
							{
								oServerLimitValues.MinLogicalWrites = await oReader.GetFieldValueAsync<long>(oFields["min_logical_writes"]);
							}
							if ((oFields.ContainsKey("max_logical_writes") && !await oReader.IsDBNullAsync(oFields["max_logical_writes"])))
							{
								oServerLimitValues.MaxLogicalWrites = await oReader.GetFieldValueAsync<long>(oFields["max_logical_writes"]);
							}
							if ((oFields.ContainsKey("last_logical_reads") && !await oReader.IsDBNullAsync(oFields["last_logical_reads"])))
							{
								oServerLimitValues.LastLogicalReads = await oReader.GetFieldValueAsync<long>(oFields["last_logical_reads"]);
							}
							if ((oFields.ContainsKey("min_logical_reads") && !await oReader.IsDBNullAsync(oFields["min_logical_reads"])))
							{
								oServerLimitValues.MinLogicalReads = await oReader.GetFieldValueAsync<long>(oFields["min_logical_reads"]);
							}
							if ((oFields.ContainsKey("max_logical_reads") && !await oReader.IsDBNullAsync(oFields["max_logical_reads"])))
							{
								oServerLimitValues.MaxLogicalReads = await oReader.GetFieldValueAsync<long>(oFields["max_logical_reads"]);
							}
							if ((oFields.ContainsKey("last_clr_time") && !await oReader.IsDBNullAsync(oFields["last_clr_time"])))
							{
								oServerLimitValues.LastClrTime = await oReader.GetFieldValueAsync<long>(oFields["last_clr_time"]);
							}
							if ((oFields.ContainsKey("min_clr_time") && !await oReader.IsDBNullAsync(oFields["min_clr_time"])))
							{
								oServerLimitValues.MinClrTime = await oReader.GetFieldValueAsync<long>(oFields["min_clr_time"]);
							}
							if ((oFields.ContainsKey("max_clr_time") && !await oReader.IsDBNullAsync(oFields["max_clr_time"])))
							{
								oServerLimitValues.MaxClrTime = await oReader.GetFieldValueAsync<long>(oFields["max_clr_time"]);
							}
							if ((oFields.ContainsKey("last_elapsed_time") && !await oReader.IsDBNullAsync(oFields["last_elapsed_time"])))
							{
								oServerLimitValues.LastElapsedTime = await oReader.GetFieldValueAsync<long>(oFields["last_elapsed_time"]);
							}
							if ((oFields.ContainsKey("min_elapsed_time") && !await oReader.IsDBNullAsync(oFields["min_elapsed_time"])))
							{
								oServerLimitValues.MinElapsedTime = await oReader.GetFieldValueAsync<long>(oFields["min_elapsed_time"]);
							}
							if ((oFields.ContainsKey("max_elapsed_time") && !await oReader.IsDBNullAsync(oFields["max_elapsed_time"])))
							{
								oServerLimitValues.MaxElapsedTime = await oReader.GetFieldValueAsync<long>(oFields["max_elapsed_time"]);
							}
							if ((oFields.ContainsKey("last_rows") && !await oReader.IsDBNullAsync(oFields["last_rows"])))
							{
								oServerLimitValues.LastRows = await oReader.GetFieldValueAsync<long>(oFields["last_rows"]);
							}
							if ((oFields.ContainsKey("min_rows") && !await oReader.IsDBNullAsync(oFields["min_rows"])))
							{
								oServerLimitValues.MinRows = await oReader.GetFieldValueAsync<long>(oFields["min_rows"]);
							}
							if ((oFields.ContainsKey("max_rows") && !await oReader.IsDBNullAsync(oFields["max_rows"])))
							{
								oServerLimitValues.MaxRows = await oReader.GetFieldValueAsync<long>(oFields["max_rows"]);
							}

							// Note: deliberately don't include Detail fields here.  If the queries don't match in the database, they'll just be marked as new queries.

							short? iDatabaseId = null;
							int? iObjectId = null;
							short? iNumber = null;
							bool? bEncrypted = null;
							// Both texts default to empty rather than null, so the filters below
							// treat absent text as not matching.
							string sBatchOrProcedureText = "";
							string sQueryText = "";

							if ((oFields.ContainsKey("dbid") && !await oReader.IsDBNullAsync(oFields["dbid"])))
							{
								iDatabaseId = await oReader.GetFieldValueAsync<short>(oFields["dbid"]);
							}
							if ((oFields.ContainsKey("objectid") && !await oReader.IsDBNullAsync(oFields["objectid"])))
							{
								iObjectId = await oReader.GetFieldValueAsync<int>(oFields["objectid"]);
							}
							if ((oFields.ContainsKey("number") && !await oReader.IsDBNullAsync(oFields["number"])))
							{
								iNumber = await oReader.GetFieldValueAsync<short>(oFields["number"]);
							}
							if ((oFields.ContainsKey("encrypted") && !await oReader.IsDBNullAsync(oFields["encrypted"])))
							{
								bEncrypted = await oReader.GetFieldValueAsync<bool>(oFields["encrypted"]);
							}
							if ((oFields.ContainsKey("text") && !await oReader.IsDBNullAsync(oFields["text"])))
							{
								sBatchOrProcedureText = await oReader.GetFieldValueAsync<string>(oFields["text"]);
							}
							if ((oFields.ContainsKey("subtext") && !await oReader.IsDBNullAsync(oFields["subtext"])))
							{
								sQueryText = await oReader.GetFieldValueAsync<string>(oFields["subtext"]);
							}

							// Filtering is AND across the two filters and OR within each one. A
							// row passes when its batch text contains any batch entry and its
							// query text contains any query entry, ignoring case. Example: a batch
							// filter of usp_Order and a query filter of UPDATE admit only UPDATE
							// statements inside batches that mention usp_Order.
							bool bIncluded = true;
							if ((msProcedureOrBatchTextFilter != null))
							{
								bIncluded = false;
								foreach (string s in msProcedureOrBatchTextFilter)
								{
									if ((!string.IsNullOrWhiteSpace(sBatchOrProcedureText) && sBatchOrProcedureText.IndexOf(s, StringComparison.CurrentCultureIgnoreCase) >= 0))
									{
										bIncluded = true;
										break;
									}
								}
							}

							if ((bIncluded == true) && (msQueryTextFilter != null))
							{
								bIncluded = false;
								foreach (string s in msQueryTextFilter)
								{
									if ((!string.IsNullOrWhiteSpace(sQueryText) && sQueryText.IndexOf(s, StringComparison.CurrentCultureIgnoreCase) >= 0))
									{
										bIncluded = true;
										break;
									}
								}
							}

							if ((bIncluded == true))
							{
								// Starts null, and TryGetValue also sets it to null on a miss, so
								// an id that is still unknown after one refresh gets the DBID
								// label.
								string sDatabaseName = null;
								if ((iDatabaseId != null))
								{
									// This id is labelled resource without any lookup.
									if ((iDatabaseId.Value == 32767))
									{
										sDatabaseName = "resource";
									}
									else if ((moDatabaseNames.TryGetValue(iDatabaseId.Value, out sDatabaseName) == false))
									{
										if ((bGotNewDbIdsAndNames == false))
										{
											// Refreshes ids, names, mbIsAzure and
											// msDatabaseIdCriteria; it can throw, which fails the
											// whole read.
											GetUpdatedDatabaseIdsAndNames();
											bGotNewDbIdsAndNames = true;
											moDatabaseNames.TryGetValue(iDatabaseId.Value, out sDatabaseName);
										}
									}
								}
								if ((sDatabaseName == null))
								{
									// Fallback label such as DBID:12, or DBID:? when the row had
									// no database id.
									sDatabaseName = "DBID:" + (iDatabaseId == null ? "?" : iDatabaseId.ToString());
								}

								SqlQueryText oQueryText = new SqlQueryText(iDatabaseId, sDatabaseName, iObjectId, iNumber, bEncrypted, sBatchOrProcedureText, sQueryText);

								// A row is dropped only when hiding is enabled and its batch text
								// contains the marker that this class puts in front of its own
								// commands.
								if ((moSettings.HideDataCollectionQueryInResults == false) || (sBatchOrProcedureText == null) || (sBatchOrProcedureText.IndexOf("-- SqlQryStatCollector", 0, StringComparison.CurrentCultureIgnoreCase) < 0))
								{
									// Optional fields

									byte[] bQueryHash = null;
									byte[] bQueryPlanHash = null;

									if ((oFields.ContainsKey("query_hash") && !await oReader.IsDBNullAsync(oFields["query_hash"])))
									{
										bQueryHash = oReader.GetSqlBytes(oFields["query_hash"]).Buffer;
									}
									if ((oFields.ContainsKey("query_plan_hash") && !await oReader.IsDBNullAsync(oFields["query_plan_hash"])))
									{
										bQueryPlanHash = oReader.GetSqlBytes(oFields["query_plan_hash"]).Buffer;
									}

									// Pseudo ids are issued only for rows that are kept, so
									// skipped rows use up no ids.
									long lPseudoId_ProcedureOrBatch = GetPseudoId_ProcedureOrBatch(oQueryId.SqlHandle);
									long lPseudoId_Query = GetPseudoId_Query(oQueryId);
									long lPseudoId_Plan = GetPseudoId_PlanHandles(oPlanId.PlanHandle);
									// The delta is passed as null here; the calling method hands
									// the snapshot to its own delta routine afterwards.
									SqlQueryStatistic oStatistic = new SqlQueryStatistic(oQueryId, oPlanId, lPseudoId_ProcedureOrBatch, lPseudoId_Query, lPseudoId_Plan, dtCreationTime, dtDbNow, null, oServerTotals, oServerLimitValues, oQueryText, bQueryHash, bQueryPlanHash);
									oStatistic.CollectedAt = dtDbNow;
									oStatistic.LastExecutionTime = dtLastExecutionTime; // see note in SqlQueryStatistic.PopulateDeltasBasedOnRecentlyExecutedStatisticsOnly on 20th May 2015

									oStatistics.Add(oStatistic);

									iDatabaseId = null;
									iObjectId = null;
									iNumber = null;
									bEncrypted = null;
									bQueryHash = null;
									bQueryPlanHash = null;
								}
							}
						}
					}
				}

				// Updated only after every row has been read, so after a failed read the previous
				// time stays and the next M1 window still covers the missed period.
				mdtLastCollectionTimeOnSqlServerClock = dtDbNow;

				// A row count equal to the configured maximum is flagged as possibly cut short by
				// the script's limit. Example: with a MaxStatsPerCollection of 5000, exactly 5000
				// rows read, ignored ones included, sets the flag.
				if ((iStatCount == moSettings.MaxStatsPerCollection))
				{
					oStatistics.FlagHitMaximumItemLimit();
				}

				return oStatistics;
			}
		}

		// SQL 2012 ++
		private async Task<bool> CollectStatistics_Complex()
		{
			// M3 round: the server keeps the snapshots and returns the deltas, and this method
			// checks them with CheckDeltas against the previous snapshot and the history. Unlike
			// the simple methods it keeps no error flag; after a failure, the state of the
			// persistent connection and tables decides whether setup is repeated.
			SetStatus(SqlQueryStatCollectionActivity.Collecting);

			try
			{
				// -----------------
				// Get the statistics
				// -----------------
				DateTime dtTimeOfLastCapture = (moLastStatistics == null) ? DateTime.MinValue : moLastStatistics.EndTime;
				// On the first call, or after the connection or tables were lost, this returns an
				// empty snapshot without a delta.
				SqlQueryStatistics oStatistics = await ReadStatistics_Complex(dtTimeOfLastCapture);

				// -----------------
				// Calculate the delta
				// -----------------
				if ((moHistoricalQueryPlanStatistics == null))
				{
					// Created on first use and shared with the recent-only method's history field.
					moHistoricalQueryPlanStatistics = new Dictionary<SqlQueryPlanIdentifier, SqlQueryStatistic>();
				}
				SqlQueryStatDeltaSummary oDeltaSummary = null;
				if ((oStatistics.ContainsDelta == true))
				{
					oDeltaSummary = oStatistics.CheckDeltas(moLastStatistics, moHistoricalQueryPlanStatistics);
				}

				// ------------------
				// Store the history
				// ------------------
				moLastStatistics = oStatistics;

				// -----------------
				// Notify
				// -----------------
				if ((moSettings.NotificationsEnabled == true))
				{
					// Sent after every successful round, the setup round included, when
					// notifications are enabled.
					SqlQueryStatCollectionStatisticsNotification oNotification = new SqlQueryStatCollectionStatisticsNotification(oStatistics.CreateCopy(), oDeltaSummary);
					AddNotification(oNotification);
				}

				return true;
			}
			catch (Exception ex)
			{
				SqlQueryStatCollectionErrorNotification oNotification = new SqlQueryStatCollectionErrorNotification(SqlQueryStatCollectionActivity.Collecting, ex);
				AddNotification(oNotification);
				return false;
			}
		}

		/// <summary>
		/// Keeps two snapshot tables, A and B, reached through the persistent connection. Setup
		/// creates both, and the first batch after setup only stores a snapshot. Each later batch
		/// stores a fresh snapshot in the table not used last time and, in the same batch, compares
		/// it with the other table to return per-plan deltas, totals, limits and a plan status
		/// letter. The table toggle is committed only after a read completes.
		/// </summary>
		private async Task<SqlQueryStatistics> ReadStatistics_Complex(DateTime dtTimeOfLastCapture)
		{
			Dictionary<SqlQueryPlanIdentifier, object> oProcessed = new Dictionary<SqlQueryPlanIdentifier, object>();

			bool bInitialCollectionOnly = false;

			// Setup runs when there is no connection, when it has dropped, or when the last setup
			// never completed its first snapshot.
			if ((moComplexDataCollectionPersistentConnection == null || moComplexDataCollectionPersistentConnection.State != ConnectionState.Open || mbComplexDataCollectionTablesReady == false))
			{
				// -----------------
				// First collection (or error reconnect attempt)
				// -----------------

				if ((moComplexDataCollectionPersistentConnection != null))
				{
					// Errors from closing the old connection are swallowed so that reconnecting
					// can go ahead.
					try
					{
						moComplexDataCollectionPersistentConnection.Close();
					}
					catch
					{
					}
				}

				// ------------------
				// Connect
				// ------------------
				moComplexDataCollectionPersistentConnection = new SqlConnection(moSettings.MonitorConnectionString);
				await moComplexDataCollectionPersistentConnection.OpenAsync(moCT);

				// ------------------
				// Setup SQL Server for complex data collection...
				// ------------------
				// Create two tables
				bInitialCollectionOnly = true;
				// Resetting to false makes table A receive the first snapshot.
				mbComplexDataCollectionCurrentTableIsA = false;
				mbComplexDataCollectionTablesReady = false;
				// A 12-digit UTC timestamp; each setup gets a fresh suffix and so new table names,
				// and tables from an earlier connection are not reused.
				msComplexDataCollectionTableSuffix = DateTime.UtcNow.ToString("yyMMddHHmmss");

				string sSQL = "";

				// Create tables
				if (moSettings.UseCustomSqlDataCollectionScript)
				{
					// The same creation script runs twice in one batch, once for each table
					// letter.
					sSQL += moSettings.CustomDataCollectionSQL_Complex1.Replace("{TableLetter}", "A");
					sSQL += "\r\n\r\n";
					sSQL += moSettings.CustomDataCollectionSQL_Complex1.Replace("{TableLetter}", "B");
					sSQL = sSQL.Replace("{NumericalSuffix}", msComplexDataCollectionTableSuffix);
				}
				else
				{
					sSQL += Resources.DefaultCollectionQueryComplex1.Replace("{TableLetter}", "A");
					sSQL += "\r\n\r\n";
					sSQL += Resources.DefaultCollectionQueryComplex1.Replace("{TableLetter}", "B");
					sSQL = sSQL.Replace("{NumericalSuffix}", msComplexDataCollectionTableSuffix);
				}

				SqlCommand oCommand1 = new SqlCommand();
				oCommand1.CommandText = "-- SqlQryStatCollector \r\n\r\n" + sSQL;
				oCommand1.CommandTimeout = 300;
				oCommand1.CommandType = CommandType.Text;
				oCommand1.Connection = moComplexDataCollectionPersistentConnection;
				await oCommand1.ExecuteNonQueryAsync(moCT);
			}

			// ------------------
			// Subsequent collections (bInitialCollectionOnly = False)
			// Insert data, then retrieve delta data in same SQL batch
			// ------------------
			bool bComplexDataCollectionCurrentTableIsA = !mbComplexDataCollectionCurrentTableIsA;
			string sAlternateTableLetter = (bComplexDataCollectionCurrentTableIsA == true) ? "A" : "B";
			string sLastUsedTableLetter = (bComplexDataCollectionCurrentTableIsA == true) ? "B" : "A";

			string sSQL2 = null;
			string sSpecificSQL = null;

			if ((moSettings.UseCustomSqlDataCollectionScript))
			{
				sSpecificSQL = moSettings.CustomDataCollectionSQL_Complex2;
			}
			else
			{
				sSpecificSQL = Resources.DefaultCollectionQueryComplex2;
			}
			// Complex2 stores the snapshot in the current table and runs in every round, the setup
			// round included.
			sSpecificSQL = sSpecificSQL.Replace("{TableLetter}", sAlternateTableLetter);
			sSpecificSQL = sSpecificSQL.Replace("{NumericalSuffix}", msComplexDataCollectionTableSuffix);
			sSQL2 = sSpecificSQL;

			// Complex3 compares the current table with the previous one and is appended to the
			// same batch, so storing and comparing run in a single command.
			if ((bInitialCollectionOnly == false))
			{
				if ((moSettings.UseCustomSqlDataCollectionScript))
				{
					sSpecificSQL = moSettings.CustomDataCollectionSQL_Complex3;
				}
				else
				{
					sSpecificSQL = Resources.DefaultCollectionQueryComplex3;
				}
				sSpecificSQL = sSpecificSQL.Replace("{CurrentTableLetter}", sAlternateTableLetter);
				sSpecificSQL = sSpecificSQL.Replace("{PreviousTableLetter}", sLastUsedTableLetter);
				sSpecificSQL = sSpecificSQL.Replace("{MaxStatsPerCollection}", moSettings.MaxStatsPerCollection.ToString());
				sSpecificSQL = sSpecificSQL.Replace("{MaxTextLength}", moSettings.MaxSqlTextLengthRead.ToString());
				sSpecificSQL = sSpecificSQL.Replace("{NumericalSuffix}", msComplexDataCollectionTableSuffix);
				// Same database-id rule as the simple read: it is left out when mbIsAzure is set
				// or no filter is configured.
				if ((mbIsAzure == true) || (msDatabaseIdCriteria == null))
				{
					sSpecificSQL = sSpecificSQL.Replace("{DatabaseWhereClause}", "");
					sSpecificSQL = sSpecificSQL.Replace("{DatabaseAndClause}", "");
				}
				else
				{
					sSpecificSQL = sSpecificSQL.Replace("{DatabaseWhereClause}", "WHERE (txt.dbid in " + msDatabaseIdCriteria + ")");
					sSpecificSQL = sSpecificSQL.Replace("{DatabaseAndClause}", "AND (txt.dbid in " + msDatabaseIdCriteria + ")");
				}
				sSQL2 += "\r\n\r\n" + sSpecificSQL;
			}

			SqlCommand oCommand2 = new SqlCommand();
			// As in the simple read, the marker comment and getdate() come first, so the result
			// sets are the server time and then, when Complex3 is included, the deltas.
			oCommand2.CommandText = "-- SqlQryStatCollector \r\n\r\n select getdate(); \r\n\r\n" + sSQL2;
			oCommand2.CommandTimeout = 1800; // 30 mins
			oCommand2.CommandType = CommandType.Text;
			oCommand2.Connection = moComplexDataCollectionPersistentConnection;
			using (SqlDataReader oReader = await oCommand2.ExecuteReaderAsync(moCT))
			{
				// ------------------
				// Get the SQL Server date
				// ------------------
				if ((await oReader.ReadAsync(moCT) == false))
				{
					throw new ApplicationException("Unable to read current SQL Server date time.");
				}
				DateTime dtDbNow = oReader.GetDateTime(0);
				// Setup round: once the snapshot succeeds, the toggle is committed, the tables are
				// marked ready, and an empty snapshot without a delta is returned, so nothing is
				// written this round.
				if ((bInitialCollectionOnly == true))
				{
					await oReader.NextResultAsync(moCT); // raises an error of the first snapshot
					mbComplexDataCollectionCurrentTableIsA = bComplexDataCollectionCurrentTableIsA;
					mbComplexDataCollectionTablesReady = true;
					return new SqlQueryStatistics(false, dtTimeOfLastCapture, dtDbNow, 0, 0, false);
				}

				// ------------------
				// Get the result
				// ------------------
				await oReader.NextResultAsync(moCT);

				// Columns are mapped by name as in the simple read. Here the delta columns have no
				// total_ prefix and the server totals do, total_execution_count included.
				Dictionary<string, int> oFields = new Dictionary<string, int>();
				for (int i = 0; i <= oReader.FieldCount - 1; i++)
				{
					string name = oReader.GetName(i);
					if ((name != null))
					{
						// Note: Don't forget that field names might vary with different versions of SQL Server
						oFields[name] = i;
					}
				}

				// Every snapshot built from here on contains deltas measured over the window from
				// the previous capture to dtDbNow.
				SqlQueryStatistics oStatistics = new SqlQueryStatistics(true, dtTimeOfLastCapture, dtDbNow, 0, 0, false);

				DateTime dtDefault = new DateTime(1900, 1, 1);
				int iStatCount = 0;

				bool bGotNewDbIdsAndNames = false;

				while (await oReader.ReadAsync(moCT))
				{
					iStatCount += 1;

					if ((moCT.IsCancellationRequested == true))
					{
						throw new OperationCanceledException();
					}

					// Mandatory fields for a query stats row:
					if ((oFields.ContainsKey("sql_handle") == false))
					{
						throw new ApplicationException("sql_handle field not found in query data!");
					}
					if ((oFields.ContainsKey("statement_start_offset") == false))
					{
						throw new ApplicationException("statement_start_offset field not found in query data!");
					}
					if ((oFields.ContainsKey("statement_end_offset") == false))
					{
						throw new ApplicationException("statement_end_offset field not found in query data!");
					}
					if ((oFields.ContainsKey("plan_handle") == false))
					{
						throw new ApplicationException("plan_handle field not found in query data!");
					}
					if ((oFields.ContainsKey("plan_generation_num") == false))
					{
						throw new ApplicationException("plan_generation_num field not found in query data!");
					}

					if ((await oReader.IsDBNullAsync(oFields["sql_handle"]) || await oReader.IsDBNullAsync(oFields["statement_start_offset"]) || await oReader.IsDBNullAsync(oFields["statement_end_offset"]) || await oReader.IsDBNullAsync(oFields["plan_handle"]) || await oReader.IsDBNullAsync(oFields["plan_generation_num"]) == true))
					{
						oStatistics.CountIgnoredStatistic();
					}
					else
					{
						byte[] bSqlHandle = oReader.GetSqlBytes(oFields["sql_handle"]).Buffer;
						int iStatementStartOffset = await oReader.GetFieldValueAsync<int>(oFields["statement_start_offset"]);
						int iStatementEndOffset = await oReader.GetFieldValueAsync<int>(oFields["statement_end_offset"]);

						SqlQueryIdentifier oQueryId = new SqlQueryIdentifier(bSqlHandle, iStatementStartOffset, iStatementEndOffset);

						byte[] bPlanHandle = oReader.GetSqlBytes(oFields["plan_handle"]).Buffer;
						long lPlanGenerationNum = await oReader.GetFieldValueAsync<long>(oFields["plan_generation_num"]);

						SqlPlanIdentifier oPlanId = new SqlPlanIdentifier(bPlanHandle, lPlanGenerationNum);

						SqlQueryPlanIdentifier oQueryPlanId = new SqlQueryPlanIdentifier(oQueryId, oPlanId);

						if ((oProcessed.ContainsKey(oQueryPlanId) == true))
						{
							// This shouldn't really happen in the 'complex' or 'automatic' collection methods
							// as SQL does the hard work for us...  and we haveseparated out identical query stats rows in multiple databases...
							oStatistics.CountDuplicateStatistic();
						}
						else
						{
							oProcessed.Add(oQueryPlanId, null);

							DateTime dtCreationTime = dtDefault;
							if ((oFields.ContainsKey("creation_time") && !await oReader.IsDBNullAsync(oFields["creation_time"])))
							{
								dtCreationTime = await oReader.GetFieldValueAsync<DateTime>(oFields["creation_time"]);
							}

							DateTime dtLastExecutionTime = dtDefault;
							if ((oFields.ContainsKey("last_execution_time") && !await oReader.IsDBNullAsync(oFields["last_execution_time"])))
							{
								dtLastExecutionTime = await oReader.GetFieldValueAsync<DateTime>(oFields["last_execution_time"]);
							}

							// The delta's window runs from the previous capture to this server
							// time; counters that the script does not return stay at their
							// default.
							SqlQueryBaseMetric oDelta = new SqlQueryBaseMetric(dtTimeOfLastCapture, dtDbNow); // It will become the delta

							if ((oFields.ContainsKey("execution_count") && !await oReader.IsDBNullAsync(oFields["execution_count"])))
							{
								oDelta.ExecutionCount = await oReader.GetFieldValueAsync<long>(oFields["execution_count"]);
							}
							if ((oFields.ContainsKey("worker_time") && !await oReader.IsDBNullAsync(oFields["worker_time"])))
							{
								oDelta.WorkerTime = await oReader.GetFieldValueAsync<long>(oFields["worker_time"]);
							}
							if ((oFields.ContainsKey("physical_reads") && !await oReader.IsDBNullAsync(oFields["physical_reads"])))
							{
								oDelta.PhysicalReads = await oReader.GetFieldValueAsync<long>(oFields["physical_reads"]);
							}
							if ((oFields.ContainsKey("logical_writes") && !await oReader.IsDBNullAsync(oFields["logical_writes"])))
							{
								oDelta.LogicalWrites = await oReader.GetFieldValueAsync<long>(oFields["logical_writes"]);
							}
							if ((oFields.ContainsKey("logical_reads") && !await oReader.IsDBNullAsync(oFields["logical_reads"])))
							{
								oDelta.LogicalReads = await oReader.GetFieldValueAsync<long>(oFields["logical_reads"]);
							}
							if ((oFields.ContainsKey("clr_time") && !await oReader.IsDBNullAsync(oFields["clr_time"])))
							{
								oDelta.ClrTime = await oReader.GetFieldValueAsync<long>(oFields["clr_time"]);
							}
							if ((oFields.ContainsKey("elapsed_time") && !await oReader.IsDBNullAsync(oFields["elapsed_time"])))
							{
								oDelta.ElapsedTime = await oReader.GetFieldValueAsync<long>(oFields["elapsed_time"]);
							}
							if ((oFields.ContainsKey("rows") && !await oReader.IsDBNullAsync(oFields["rows"])))
							{
								oDelta.Rows = await oReader.GetFieldValueAsync<long>(oFields["rows"]);
							}

							// Cumulative server totals read alongside the delta; the count column
							// is total_execution_count here, whereas the simple read uses
							// execution_count.
							SqlQueryBaseMetric oServerTotals = new SqlQueryBaseMetric(dtCreationTime, dtLastExecutionTime);
							if ((oFields.ContainsKey("total_execution_count") && !await oReader.IsDBNullAsync(oFields["total_execution_count"])))
							{
								oServerTotals.ExecutionCount = await oReader.GetFieldValueAsync<long>(oFields["total_execution_count"]);
							}
							if ((oFields.ContainsKey("total_worker_time") && !await oReader.IsDBNullAsync(oFields["total_worker_time"])))
							{
								oServerTotals.WorkerTime = await oReader.GetFieldValueAsync<long>(oFields["total_worker_time"]);
							}
							if ((oFields.ContainsKey("total_physical_reads") && !await oReader.IsDBNullAsync(oFields["total_physical_reads"])))
							{
								oServerTotals.PhysicalReads = await oReader.GetFieldValueAsync<long>(oFields["total_physical_reads"]);
							}
							if ((oFields.ContainsKey("total_logical_writes") && !await oReader.IsDBNullAsync(oFields["total_logical_writes"])))
							{
								oServerTotals.LogicalWrites = await oReader.GetFieldValueAsync<long>(oFields["total_logical_writes"]);
							}
							if ((oFields.ContainsKey("total_logical_reads") && !await oReader.IsDBNullAsync(oFields["total_logical_reads"])))
							{
								oServerTotals.LogicalReads = await oReader.GetFieldValueAsync<long>(oFields["total_logical_reads"]);
							}
							if ((oFields.ContainsKey("total_clr_time") && !await oReader.IsDBNullAsync(oFields["total_clr_time"])))
							{
								oServerTotals.ClrTime = await oReader.GetFieldValueAsync<long>(oFields["total_clr_time"]);
							}
							if ((oFields.ContainsKey("total_elapsed_time") && !await oReader.IsDBNullAsync(oFields["total_elapsed_time"])))
							{
								oServerTotals.ElapsedTime = await oReader.GetFieldValueAsync<long>(oFields["total_elapsed_time"]);
							}
							if ((oFields.ContainsKey("total_rows") && !await oReader.IsDBNullAsync(oFields["total_rows"])))
							{
								oServerTotals.Rows = await oReader.GetFieldValueAsync<long>(oFields["total_rows"]);
							}

							SqlQueryServerLimitValues oServerLimitValues = new SqlQueryServerLimitValues();
							if ((oFields.ContainsKey("last_worker_time") && !await oReader.IsDBNullAsync(oFields["last_worker_time"])))
							{
								oServerLimitValues.LastWorkerTime = await oReader.GetFieldValueAsync<long>(oFields["last_worker_time"]);
							}
							if ((oFields.ContainsKey("min_worker_time") && !await oReader.IsDBNullAsync(oFields["min_worker_time"])))
							{
								oServerLimitValues.MinWorkerTime = await oReader.GetFieldValueAsync<long>(oFields["min_worker_time"]);
							}
							if ((oFields.ContainsKey("max_worker_time") && !await oReader.IsDBNullAsync(oFields["max_worker_time"])))
							{
								oServerLimitValues.MaxWorkerTime = await oReader.GetFieldValueAsync<long>(oFields["max_worker_time"]);
							}
							if ((oFields.ContainsKey("last_physical_reads") && !await oReader.IsDBNullAsync(oFields["last_physical_reads"])))
							{
								oServerLimitValues.LastPhysicalReads = await oReader.GetFieldValueAsync<long>(oFields["last_physical_reads"]);
							}
							if ((oFields.ContainsKey("min_physical_reads") && !await oReader.IsDBNullAsync(oFields["min_physical_reads"])))
							{
								oServerLimitValues.MinPhysicalReads = await oReader.GetFieldValueAsync<long>(oFields["min_physical_reads"]);
							}
							if ((oFields.ContainsKey("max_physical_reads") && !await oReader.IsDBNullAsync(oFields["max_physical_reads"])))
							{
								oServerLimitValues.MaxPhysicalReads = await oReader.GetFieldValueAsync<long>(oFields["max_physical_reads"]);
							}
							if ((oFields.ContainsKey("last_logical_writes") && !await oReader.IsDBNullAsync(oFields["last_logical_writes"])))
							{
								oServerLimitValues.LastLogicalWrites = await oReader.GetFieldValueAsync<long>(oFields["last_logical_writes"]);
							}
							if ((oFields.ContainsKey("min_logical_writes") && !await oReader.IsDBNullAsync(oFields["min_logical_writes"])))
							{
								oServerLimitValues.MinLogicalWrites = await oReader.GetFieldValueAsync<long>(oFields["min_logical_writes"]);
							}
							if ((oFields.ContainsKey("max_logical_writes") && !await oReader.IsDBNullAsync(oFields["max_logical_writes"])))
							{
								oServerLimitValues.MaxLogicalWrites = await oReader.GetFieldValueAsync<long>(oFields["max_logical_writes"]);
							}
							if ((oFields.ContainsKey("last_logical_reads") && !await oReader.IsDBNullAsync(oFields["last_logical_reads"])))
							{
								oServerLimitValues.LastLogicalReads = await oReader.GetFieldValueAsync<long>(oFields["last_logical_reads"]);
							}
							if ((oFields.ContainsKey("min_logical_reads") && !await oReader.IsDBNullAsync(oFields["min_logical_reads"])))
							{
								oServerLimitValues.MinLogicalReads = await oReader.GetFieldValueAsync<long>(oFields["min_logical_reads"]);
							}
							if ((oFields.ContainsKey("max_logical_reads") && !await oReader.IsDBNullAsync(oFields["max_logical_reads"])))
							{
								oServerLimitValues.MaxLogicalReads = await oReader.GetFieldValueAsync<long>(oFields["max_logical_reads"]);
							}
							if ((oFields.ContainsKey("last_clr_time") && !await oReader.IsDBNullAsync(oFields["last_clr_time"])))
							{
								oServerLimitValues.LastClrTime = await oReader.GetFieldValueAsync<long>(oFields["last_clr_time"]);
							}
							if ((oFields.ContainsKey("min_clr_time") && !await oReader.IsDBNullAsync(oFields["min_clr_time"])))
							{
								oServerLimitValues.MinClrTime = await oReader.GetFieldValueAsync<long>(oFields["min_clr_time"]);
							}
							if ((oFields.ContainsKey("max_clr_time") && !await oReader.IsDBNullAsync(oFields["max_clr_time"])))
							{
								oServerLimitValues.MaxClrTime = await oReader.GetFieldValueAsync<long>(oFields["max_clr_time"]);
							}
							if ((oFields.ContainsKey("last_elapsed_time") && !await oReader.IsDBNullAsync(oFields["last_elapsed_time"])))
							{
								oServerLimitValues.LastElapsedTime = await oReader.GetFieldValueAsync<long>(oFields["last_elapsed_time"]);
							}
							if ((oFields.ContainsKey("min_elapsed_time") && !await oReader.IsDBNullAsync(oFields["min_elapsed_time"])))
							{
								oServerLimitValues.MinElapsedTime = await oReader.GetFieldValueAsync<long>(oFields["min_elapsed_time"]);
							}
							if ((oFields.ContainsKey("max_elapsed_time") && !await oReader.IsDBNullAsync(oFields["max_elapsed_time"])))
							{
								oServerLimitValues.MaxElapsedTime = await oReader.GetFieldValueAsync<long>(oFields["max_elapsed_time"]);
							}
							if ((oFields.ContainsKey("last_rows") && !await oReader.IsDBNullAsync(oFields["last_rows"])))
							{
								oServerLimitValues.LastRows = await oReader.GetFieldValueAsync<long>(oFields["last_rows"]);
							}
							if ((oFields.ContainsKey("min_rows") && !await oReader.IsDBNullAsync(oFields["min_rows"])))
							{
								oServerLimitValues.MinRows = await oReader.GetFieldValueAsync<long>(oFields["min_rows"]);
							}
							if ((oFields.ContainsKey("max_rows") && !await oReader.IsDBNullAsync(oFields["max_rows"])))
							{
								oServerLimitValues.MaxRows = await oReader.GetFieldValueAsync<long>(oFields["max_rows"]);
							}

							// Note: deliberately don't include Detail fields here.  If the queries don't match in the database, they'll just be marked as new queries.

							string sPlanStatus = null;
							// The comparison script reports the plan status as a letter, which is
							// parsed further below.
							if ((oFields.ContainsKey("plan_status") && !await oReader.IsDBNullAsync(oFields["plan_status"])))
							{
								sPlanStatus = await oReader.GetFieldValueAsync<string>(oFields["plan_status"]);
							}

							short? iDatabaseId = null;
							int? iObjectId = null;
							short? iNumber = null;
							bool? bEncrypted = null;
							string sBatchOrProcedureText = "";
							string sQueryText = "";

							if ((oFields.ContainsKey("dbid") && !await oReader.IsDBNullAsync(oFields["dbid"])))
							{
								iDatabaseId = await oReader.GetFieldValueAsync<short>(oFields["dbid"]);
							}
							if ((oFields.ContainsKey("objectid") && !await oReader.IsDBNullAsync(oFields["objectid"])))
							{
								iObjectId = await oReader.GetFieldValueAsync<int>(oFields["objectid"]);
							}
							if ((oFields.ContainsKey("number") && !await oReader.IsDBNullAsync(oFields["number"])))
							{
								iNumber = await oReader.GetFieldValueAsync<short>(oFields["number"]);
							}
							if ((oFields.ContainsKey("encrypted") && !await oReader.IsDBNullAsync(oFields["encrypted"])))
							{
								bEncrypted = await oReader.GetFieldValueAsync<bool>(oFields["encrypted"]);
							}
							if ((oFields.ContainsKey("text") && !await oReader.IsDBNullAsync(oFields["text"])))
							{
								sBatchOrProcedureText = await oReader.GetFieldValueAsync<string>(oFields["text"]);
							}
							if ((oFields.ContainsKey("subtext") && !await oReader.IsDBNullAsync(oFields["subtext"])))
							{
								sQueryText = await oReader.GetFieldValueAsync<string>(oFields["subtext"]);
							}

							bool bIncluded = true;
							if ((msProcedureOrBatchTextFilter != null))
							{
								bIncluded = false;
								foreach (string s in msProcedureOrBatchTextFilter)
								{
									if ((!string.IsNullOrWhiteSpace(sBatchOrProcedureText) && sBatchOrProcedureText.IndexOf(s, StringComparison.CurrentCultureIgnoreCase) >= 0))
									{
										bIncluded = true;
										break;
									}
								}
							}

							if ((bIncluded == true) && (msQueryTextFilter != null))
							{
								bIncluded = false;
								foreach (string s in msQueryTextFilter)
								{
									if ((!string.IsNullOrWhiteSpace(sQueryText) && sQueryText.IndexOf(s, StringComparison.CurrentCultureIgnoreCase) >= 0))
									{
										bIncluded = true;
										break;
									}
								}
							}

							if ((bIncluded == true))
							{
								// Starts as ?, but TryGetValue overwrites it with null on a miss,
								// so unknown ids still end up as DBID:n; only a row with no
								// database id keeps ?, where the simple read would write DBID:?.
								string sDatabaseName = "?";
								if ((iDatabaseId != null))
								{
									if ((iDatabaseId.Value == 32767))
									{
										sDatabaseName = "resource";
									}
									else if ((moDatabaseNames.TryGetValue(iDatabaseId.Value, out sDatabaseName) == false))
									{
										if ((bGotNewDbIdsAndNames == false))
										{
											GetUpdatedDatabaseIdsAndNames();
											bGotNewDbIdsAndNames = true;
											moDatabaseNames.TryGetValue(iDatabaseId.Value, out sDatabaseName);
										}
									}
								}
								if ((sDatabaseName == null))
								{
									sDatabaseName = "DBID:" + (iDatabaseId == null ? "?" : iDatabaseId.ToString());
								}

								SqlQueryText oQueryText = new SqlQueryText(iDatabaseId, sDatabaseName, iObjectId, iNumber, bEncrypted, sBatchOrProcedureText, sQueryText);

								if ((moSettings.HideDataCollectionQueryInResults == false) || (sBatchOrProcedureText == null) || (sBatchOrProcedureText.IndexOf("-- SqlQryStatCollector", 0, StringComparison.CurrentCultureIgnoreCase) < 0))
								{
									// Optional fields

									byte[] bQueryHash = null;
									byte[] bQueryPlanHash = null;

									if ((oFields.ContainsKey("query_hash") && !await oReader.IsDBNullAsync(oFields["query_hash"])))
									{
										bQueryHash = oReader.GetSqlBytes(oFields["query_hash"]).Buffer;
									}
									if ((oFields.ContainsKey("query_plan_hash") && !await oReader.IsDBNullAsync(oFields["query_plan_hash"])))
									{
										bQueryPlanHash = oReader.GetSqlBytes(oFields["query_plan_hash"]).Buffer;
									}

									long lPseudoId_ProcedureOrBatch = GetPseudoId_ProcedureOrBatch(oQueryId.SqlHandle);
									long lPseudoId_Query = GetPseudoId_Query(oQueryId);
									long lPseudoId_Plan = GetPseudoId_PlanHandles(oPlanId.PlanHandle);

									SqlQueryStatistic oStatistic = new SqlQueryStatistic(oQueryId, oPlanId, lPseudoId_ProcedureOrBatch, lPseudoId_Query, lPseudoId_Plan, dtCreationTime, dtDbNow, oDelta, oServerTotals, oServerLimitValues, oQueryText, bQueryHash, bQueryPlanHash);
									oStatistic.CollectedAt = dtDbNow;
									oStatistic.LastExecutionTime = dtLastExecutionTime; // see note in SqlQueryStatistic.PopulateDeltasBasedOnRecentlyExecutedStatisticsOnly on 20th May 2015

									// N and E, in either case, map to New and Existing. Any other
									// text, or no status column at all, gives Unknown, and
									// WriteStatistics never writes Unknown rows.
									if ((sPlanStatus != null))
									{
										switch (sPlanStatus)
										{
											case "n":
											case "N":
												{
													oStatistic.PlanStatus = SqlQueryPlanStatus.New;
													break;
												}

											case "e":
											case "E":
												{
													oStatistic.PlanStatus = SqlQueryPlanStatus.Existing;
													break;
												}

											default:
												{
													oStatistic.PlanStatus = SqlQueryPlanStatus.Unknown;
													break;
												}
										}
									}
									else
									{
										// We shouldn't reach here...
										oStatistic.PlanStatus = SqlQueryPlanStatus.Unknown;
									}

									oStatistics.Add(oStatistic);

									sPlanStatus = null;
									iDatabaseId = null;
									iObjectId = null;
									iNumber = null;
									bEncrypted = null;
									bQueryHash = null;
									bQueryPlanHash = null;
								}
							}
						}
					}
				}

				// Committed only here, after all rows have been read. If anything throws earlier,
				// the toggle stays, and the next round writes to the same table again.
				mbComplexDataCollectionCurrentTableIsA = bComplexDataCollectionCurrentTableIsA;

				// Same row-limit flag as in the simple read.
				if ((iStatCount == moSettings.MaxStatsPerCollection))
				{
					oStatistics.FlagHitMaximumItemLimit();
				}

				return oStatistics;
			}
		}

		/// <summary>
		/// Returns a stable small id for each distinct batch handle: the first time a handle is
		/// seen it gets the next counter value, starting at 1, and later sightings reuse that
		/// value. Ids exist only in this instance's memory, so a new collector starts numbering
		/// from 1 again.
		/// </summary>
		private long GetPseudoId_ProcedureOrBatch(byte[] bSqlHandle)
		{
			SqlHandle oSqlHandle = new SqlHandle(bSqlHandle);
			long lPseudoId = 0L;
			if ((moPseudoIds_SqlHandles.TryGetValue(oSqlHandle, out lPseudoId) == false))
			{
				// Generate a new ID
				miPseudoId_SqlHandles += 1L;
				lPseudoId = miPseudoId_SqlHandles;
				moPseudoIds_SqlHandles.Add(oSqlHandle, lPseudoId);
			}

			return lPseudoId;
		}

		/// <summary>
		/// Same scheme keyed by the whole query identity, so two statement offsets within one batch
		/// handle get two different query ids.
		/// </summary>
		private long GetPseudoId_Query(SqlQueryIdentifier oQueryId)
		{
			long lPseudoId = 0L;
			if ((moPseudoIds_QueryId.TryGetValue(oQueryId, out lPseudoId) == false))
			{
				// Generate a new ID
				miPseudoId_QueryId += 1L;
				lPseudoId = miPseudoId_QueryId;
				moPseudoIds_QueryId.Add(oQueryId, lPseudoId);
			}

			return lPseudoId;
		}

		/// <summary>
		/// Same scheme keyed by the plan handle alone; the generation number is not part of the
		/// key.
		/// </summary>
		private long GetPseudoId_PlanHandles(byte[] bPlanHandle)
		{
			SqlHandle oPlanHandle = new SqlHandle(bPlanHandle);
			long lPseudoId = 0L;
			if ((moPseudoIds_PlanHandles.TryGetValue(oPlanHandle, out lPseudoId) == false))
			{
				// Generate a new ID
				miPseudoId_PlanHandles += 1L;
				lPseudoId = miPseudoId_PlanHandles;
				moPseudoIds_PlanHandles.Add(oPlanHandle, lPseudoId);
			}

			return lPseudoId;
		}

		/// <summary>
		/// Queries the monitored server synchronously with a 30-second timeout: the first result
		/// set gives the engine edition and the second gives id and name pairs. Names are merged
		/// into moDatabaseNames, then the database filter is rebuilt into msDatabaseIdCriteria. Any
		/// failure is rethrown as one ApplicationException whose message carries the original
		/// exception's type name and message.
		/// </summary>
		private void GetUpdatedDatabaseIdsAndNames()
		{
			try
			{
				DataTable oDatabaseNames = new DataTable();

				using (SqlConnection oConnection = new SqlConnection(moSettings.MonitorConnectionString))
				{
					oConnection.Open();

					SqlCommand oCommand = new SqlCommand();
					oCommand.CommandText = Resources.CollectorDatabaseNameSQL;
					oCommand.CommandTimeout = 30;
					oCommand.CommandType = CommandType.Text;
					oCommand.Connection = oConnection;
					SqlDataReader oReader = oCommand.ExecuteReader();
					if ((oReader.Read() == false))
					{
						throw new ApplicationException("Unable to read SQL Server Database Engine Edition.");
					}

					// An engine edition of 5 sets mbIsAzure, which turns off database-id filtering
					// in the collection SQL.
					mbIsAzure = (oReader.GetInt32(0) == 5);

					if ((oReader.NextResult() == false))
					{
						throw new ApplicationException("Unable to read database names.");
					}

					oDatabaseNames.Load(oReader);
				}

				if ((moDatabaseNames == null))
				{
					moDatabaseNames = new Dictionary<int, string>();
				}
				foreach (DataRow oRow in oDatabaseNames.Rows)
				{
					// Column 0 is cast to int and column 1 to string, so the name script must
					// return them in that order and with those types.
					this.moDatabaseNames[(int)oRow[0]] = (string)oRow[1];
				}

				if (string.IsNullOrWhiteSpace(msDatabaseFilter))
				{
					// A blank filter means no database restriction; the criteria string is rebuilt
					// on every refresh.
					msDatabaseIdCriteria = null;
				}
				else
				{
					StringBuilder oBuilder = new StringBuilder();
					// Each filter line is matched to an id by name, ignoring case. Example: lines
					// Sales and hr with ids 7 and 9 give (7, 9). FirstOrDefault yields 0 when no
					// name matches, which counts as not found and aborts the lookup.
					string[] aDatabases = Utilities.GetLines(msDatabaseFilter, true);
					for (int p = 0; p <= aDatabases.Length - 1; p++)
					{
						string sDatabase = aDatabases[p];
						int iDbId = this.moDatabaseNames.Where(oKvp => String.Compare(oKvp.Value, sDatabase, true) == 0).Select(oKvp => oKvp.Key).FirstOrDefault();
						if ((iDbId == 0))
						{
							throw new ApplicationException("Unable to find database id for database '" + sDatabase + "' in SQL Server.");
						}
						if ((oBuilder.Length > 0))
						{
							oBuilder.Append(", ");
						}
						oBuilder.Append(iDbId.ToString());
					}
					msDatabaseIdCriteria = "(" + oBuilder.ToString() + ")";
				}
			}
			catch (Exception ex)
			{
				throw new ApplicationException("Error looking up database ids in SQL Server.  The error was: " + ex.GetType().FullName + ": " + ex.Message);
			}
		}

		/// <summary>
		/// Builds an in-memory table from moLastStatistics, keeping only the rows worth analysing,
		/// and bulk-copies it to WriteToTableName. Any error, cancellation included, is queued as a
		/// Writing notification and not rethrown, so Collect carries on.
		/// </summary>
		private async Task WriteStatistics()
		{
			SetStatus(SqlQueryStatCollectionActivity.Writing);

			try
			{
				int iMaxSqlTextLength = moSettings.MaxSqlTextLengthWrite;

				// ------------------------------
				// Build the output DataTable Schema
				// ------------------------------
				DataTable oTable = GetStatisticDataTable();

				// ---------------------------
				// Populate the DataTable, rows only for those that are useful for further analysis:
				// Row(s) must either be:
				// - New, Skipped And FoundAgain and had at least one execution  (in Complex mode SQL will do the hard work for us and check delta counts to indicate that the row has finished executing)
				// - Deleted, with a total execution count of at least one
				// ---------------------------
				foreach (SqlQueryStatistic oStatistic in moLastStatistics)
				{
					// Rows without a delta are skipped entirely.
					if ((oStatistic.Delta != null))
					{
						// Status rules: Unknown is never written; New, Existing and
						// SkippedAndFoundAgain need a delta execution count other than zero;
						// Deleted needs a server total execution count that is present and not
						// zero; Reset and SkippedAndDiscarded are always written.
						switch (oStatistic.PlanStatus)
						{
							case SqlQueryPlanStatus.Unknown:
								{
									continue;
								}

							case SqlQueryPlanStatus.New:
							case SqlQueryPlanStatus.Existing:
								{
									if (oStatistic.Delta.ExecutionCount == 0L)
										continue;
									break;
								}

							case SqlQueryPlanStatus.Reset:
								{
									break;
								}

							case SqlQueryPlanStatus.SkippedAndFoundAgain:
								{
									if (oStatistic.Delta.ExecutionCount == 0L)
										continue;
									break;
								}

							case SqlQueryPlanStatus.Deleted:
								{
									if (oStatistic.ServerTotals.ExecutionCount == null)
										continue;
									if (oStatistic.ServerTotals.ExecutionCount == 0L)
										continue;
									break;
								}

							case SqlQueryPlanStatus.SkippedAndDiscarded:
								{
									break;
								}
						}
						DataRow oRow = oTable.NewRow();

						// Every SetFieldValue and SetFieldText call leaves the column DBNull when
						// the value is null, because the columns of a new DataRow start as DBNull.
						SetFieldValue<long>(oRow, "pProcedureOrBatchId", oStatistic.pProcedureOrBatchId);
						SetFieldValue<long>(oRow, "pQueryId", oStatistic.pQueryId);
						SetFieldValue<long>(oRow, "pPlanId", oStatistic.pPlanId);

						SetFieldValue<DateTime>(oRow, "CollectedAt", oStatistic.CollectedAt);
						SetFieldValue(oRow, "LastCollectedAt", oStatistic.LastCollectedAt);

						SetFieldValue<SqlBinary>(oRow, "SqlHandle", oStatistic.QueryId.SqlHandle);
						SetFieldValue<int>(oRow, "StatementStartOffset", oStatistic.QueryId.StatementStartOffset);
						SetFieldValue<int>(oRow, "StatementEndOffset", oStatistic.QueryId.StatementEndOffset);

						SetFieldValue<long>(oRow, "PlanGenerationNum", oStatistic.PlanId.PlanGenerationNum);
						SetFieldValue<SqlBinary>(oRow, "PlanHandle", oStatistic.PlanId.PlanHandle);

						SetFieldValue<DateTime>(oRow, "CreationTime", oStatistic.CreationTime);
						SetFieldValue<DateTime>(oRow, "LastExecutionTime", oStatistic.LastExecutionTime);

						SetFieldValue(oRow, "ExecutionCount", oStatistic.Delta.ExecutionCount);
						SetFieldValue(oRow, "TotalExecutionCount", oStatistic.ServerTotals.ExecutionCount);
						SetFieldValue(oRow, "WorkerTime", oStatistic.Delta.WorkerTime);
						SetFieldValue(oRow, "TotalWorkerTime", oStatistic.ServerTotals.WorkerTime);
						SetFieldValue<long>(oRow, "LastWorkerTime", oStatistic.ServerLimitValues.LastWorkerTime);
						SetFieldValue<long>(oRow, "MinWorkerTime", oStatistic.ServerLimitValues.MinWorkerTime);
						SetFieldValue<long>(oRow, "MaxWorkerTime", oStatistic.ServerLimitValues.MaxWorkerTime);
						SetFieldValue(oRow, "PhysicalReads", oStatistic.Delta.PhysicalReads);
						SetFieldValue(oRow, "TotalPhysicalReads", oStatistic.ServerTotals.PhysicalReads);
						SetFieldValue<long>(oRow, "LastPhysicalReads", oStatistic.ServerLimitValues.LastPhysicalReads);
						SetFieldValue<long>(oRow, "MinPhysicalReads", oStatistic.ServerLimitValues.MinPhysicalReads);
						SetFieldValue<long>(oRow, "MaxPhysicalReads", oStatistic.ServerLimitValues.MaxPhysicalReads);
						SetFieldValue(oRow, "LogicalWrites", oStatistic.Delta.LogicalWrites);
						SetFieldValue(oRow, "TotalLogicalWrites", oStatistic.ServerTotals.LogicalWrites);
						SetFieldValue<long>(oRow, "LastLogicalWrites", oStatistic.ServerLimitValues.LastLogicalWrites);
						SetFieldValue<long>(oRow, "MinLogicalWrites", oStatistic.ServerLimitValues.MinLogicalWrites);
						SetFieldValue<long>(oRow, "MaxLogicalWrites", oStatistic.ServerLimitValues.MaxLogicalWrites);
						SetFieldValue(oRow, "LogicalReads", oStatistic.Delta.LogicalReads);
						SetFieldValue(oRow, "TotalLogicalReads", oStatistic.ServerTotals.LogicalReads);
						SetFieldValue<long>(oRow, "LastLogicalReads", oStatistic.ServerLimitValues.LastLogicalReads);
						SetFieldValue<long>(oRow, "MinLogicalReads", oStatistic.ServerLimitValues.MinLogicalReads);
						SetFieldValue<long>(oRow, "MaxLogicalReads", oStatistic.ServerLimitValues.MaxLogicalReads);
						SetFieldValue(oRow, "ClrTime", oStatistic.Delta.ClrTime);
						SetFieldValue(oRow, "TotalClrTime", oStatistic.ServerTotals.ClrTime);
						SetFieldValue<long>(oRow, "LastClrTime", oStatistic.ServerLimitValues.LastClrTime);
						SetFieldValue<long>(oRow, "MinClrTime", oStatistic.ServerLimitValues.MinClrTime);
						SetFieldValue<long>(oRow, "MaxClrTime", oStatistic.ServerLimitValues.MaxClrTime);
						SetFieldValue(oRow, "ElapsedTime", oStatistic.Delta.ElapsedTime);
						SetFieldValue(oRow, "TotalElapsedTime", oStatistic.ServerTotals.ElapsedTime);
						SetFieldValue<long>(oRow, "LastElapsedTime", oStatistic.ServerLimitValues.LastElapsedTime);
						SetFieldValue<long>(oRow, "MinElapsedTime", oStatistic.ServerLimitValues.MinElapsedTime);
						SetFieldValue<long>(oRow, "MaxElapsedTime", oStatistic.ServerLimitValues.MaxElapsedTime);
						SetFieldValue(oRow, "Rows", oStatistic.Delta.Rows);
						SetFieldValue(oRow, "TotalRows", oStatistic.ServerTotals.Rows);
						SetFieldValue<long>(oRow, "LastRows", oStatistic.ServerLimitValues.LastRows);
						SetFieldValue<long>(oRow, "MinRows", oStatistic.ServerLimitValues.MinRows);
						SetFieldValue<long>(oRow, "MaxRows", oStatistic.ServerLimitValues.MaxRows);

						SetFieldValue<SqlBinary>(oRow, "QueryHash", oStatistic.QueryHash); // SQL 2008+
						SetFieldValue<SqlBinary>(oRow, "QueryPlanHash", oStatistic.QueryPlanHash); // SQL 2008+

						if ((oStatistic.QueryText != null))
						{
							SetFieldValue(oRow, "DatabaseId", oStatistic.QueryText.DatabaseId);
							SetFieldText(oRow, "DatabaseName", oStatistic.QueryText.DatabaseName);
							SetFieldValue(oRow, "ObjectId", oStatistic.QueryText.ObjectId);
							SetFieldValue(oRow, "Number", oStatistic.QueryText.Number);
							SetFieldValue(oRow, "Encrypted", oStatistic.QueryText.Encrypted);
							if ((string.IsNullOrWhiteSpace(oStatistic.QueryText.BatchOrProcedureText) == false))
							{
								// Blank text is not written at all, and longer text is cut to
								// MaxSqlTextLengthWrite by TruncStr.
								SetFieldText(oRow, "ProcedureOrBatchText", Utilities.TruncStr(oStatistic.QueryText.BatchOrProcedureText, iMaxSqlTextLength, false));
							}
							if ((string.IsNullOrWhiteSpace(oStatistic.QueryText.QueryText) == false))
							{
								SetFieldText(oRow, "QueryText", Utilities.TruncStr(oStatistic.QueryText.QueryText, iMaxSqlTextLength, false));
							}
						}
						// Stored as the one-letter code from GetPlanStatusLetter.
						SetFieldText(oRow, "PlanStatus", GetPlanStatusLetter(oStatistic.PlanStatus));

						oTable.Rows.Add(oRow);

						// Checked after each row so that a long build stops soon after
						// cancellation; the exception is then caught below like any other error.
						if ((moCT.IsCancellationRequested == true))
						{
							throw new OperationCanceledException();
						}
					}
				}

				oTable.AcceptChanges();

				// ------------------------------
				// Write the actual data
				// ------------------------------

				using (SqlConnection oConnection = new SqlConnection(moSettings.WriteToConnectionString))
				{
					await oConnection.OpenAsync(moCT);

					// Each column is mapped to a destination column of the same name, so the
					// destination table needs these names but may order them differently. Rows are
					// sent in batches of 500, with a 30-minute timeout.
					using (SqlBulkCopy oCopy = new SqlBulkCopy(oConnection))
					{
						oCopy.DestinationTableName = moSettings.WriteToTableName;
						oCopy.BatchSize = 500;
						oCopy.BulkCopyTimeout = 1800;

						foreach (DataColumn oColumn in oTable.Columns)
						{
							oCopy.ColumnMappings.Add(oColumn.ColumnName, oColumn.ColumnName);
						}

						await oCopy.WriteToServerAsync(oTable, moCT);
					}
				}
			}
			catch (Exception ex)
			{
				SqlQueryStatCollectionErrorNotification oNotification = new SqlQueryStatCollectionErrorNotification(SqlQueryStatCollectionActivity.Writing, ex);
				AddNotification(oNotification);
			}
		}

		/// <summary>
		/// Null leaves the column DBNull instead of storing a default such as 0.
		/// </summary>
		private void SetFieldValue<T>(DataRow oRow, string sFieldName, T? value) where T : struct
		{
			if ((value != null))
			{
				oRow.SetField(sFieldName, value.Value);
			}
		}

		/// <summary>
		/// Same null rule for text values.
		/// </summary>
		private void SetFieldText(DataRow oRow, string sFieldName, string sValue)
		{
			if ((sValue != null))
			{
				oRow.SetField(sFieldName, sValue);
			}
		}

		private void SetFieldValue(DataRow oRow, string sFieldName, string value)
		{
			if ((value != null))
			{
				oRow.SetField(sFieldName, value);
			}
		}

		/// <summary>
		/// Byte arrays are stored as SqlBinary to match the handle and hash column types in
		/// GetStatisticDataTable.
		/// </summary>
		private void SetFieldValue(DataRow oRow, string sFieldName, byte[] value)
		{
			if ((value != null))
			{
				oRow.SetField(sFieldName, (SqlBinary)value);
			}
		}

		/// <summary>
		/// Letter codes written to the PlanStatus column; N and E match the letters parsed from the
		/// complex script, and unmapped values give ?.
		/// </summary>
		private string GetPlanStatusLetter(SqlQueryPlanStatus eStatus)
		{
			switch (eStatus)
			{
				case SqlQueryPlanStatus.Unknown:
					{
						return "?";
					}

				case SqlQueryPlanStatus.New:
					{
						return "N";
					}

				case SqlQueryPlanStatus.Existing:
					{
						return "E";
					}

				case SqlQueryPlanStatus.Reset:
					{
						return "R";
					}

				case SqlQueryPlanStatus.Deleted:
					{
						return "D";
					}

				case SqlQueryPlanStatus.SkippedAndFoundAgain:
					{
						return "F";
					}

				case SqlQueryPlanStatus.SkippedAndDiscarded:
					{
						return "O";
					}

				default:
					{
						return "?";
					}
			}
		}

		// This generates the schema in memory, without actually requiring us to have a pre-existing SqlCommand and SqlDataReader, etc...
		private DataTable GetStatisticDataTable()
		{
			// Column names here must match the ones WriteStatistics sets, because DataRow.SetField
			// throws for an unknown column, and the bulk copy maps them to destination columns of
			// the same names. Types follow the values stored: long for counters, SqlBinary for
			// handles and hashes, short for the database id and number.
			return new DataTable("Statistics")
			{
				Columns =
				{
					{
						"pProcedureOrBatchId",
						typeof(long)
					},
					{
						"pQueryId",
						typeof(long)
					},
					{
						"pPlanId",
						typeof(long)
					},
					{
						"CollectedAt",
						typeof(DateTime)
					},
					{
						"LastCollectedAt",
						typeof(DateTime)
					},
					{
						"SqlHandle",
						typeof(SqlBinary)
					},
					{
						"StatementStartOffset",
						typeof(int)
					},
					{
						"StatementEndOffset",
						typeof(int)
					},
					{
						"PlanGenerationNum",
						typeof(long)
					},
					{
						"PlanHandle",
						typeof(SqlBinary)
					},
					{
						"CreationTime",
						typeof(DateTime)
					},
					{
						"LastExecutionTime",
						typeof(DateTime)
					},
					{
						"ExecutionCount",
						typeof(long)
					},
					{
						"TotalExecutionCount",
						typeof(long)
					},
					{
						"WorkerTime",
						typeof(long)
					},
					{
						"TotalWorkerTime",
						typeof(long)
					},
					{
						"LastWorkerTime",
						typeof(long)
					},
					{
						"MinWorkerTime",
						typeof(long)
					},
					{
						"MaxWorkerTime",
						typeof(long)
					},
					{
						"PhysicalReads",
						typeof(long)
					},
					{
						"TotalPhysicalReads",
						typeof(long)
					},
					{
						"LastPhysicalReads",
						typeof(long)
					},
					{
						"MinPhysicalReads",
						typeof(long)
					},
					{
						"MaxPhysicalReads",
						typeof(long)
					},
					{
						"LogicalWrites",
						typeof(long)
					},
					{
						"TotalLogicalWrites",
						typeof(long)
					},
					{
						"LastLogicalWrites",
						typeof(long)
					},
					{
						"MinLogicalWrites",
						typeof(long)
					},
					{
						"MaxLogicalWrites",
						typeof(long)
					},
					{
						"LogicalReads",
						typeof(long)
					},
					{
						"TotalLogicalReads",
						typeof(long)
					},
					{
						"LastLogicalReads",
						typeof(long)
					},
					{
						"MinLogicalReads",
						typeof(long)
					},
					{
						"MaxLogicalReads",
						typeof(long)
					},
					{
						"ClrTime",
						typeof(long)
					},
					{
						"TotalClrTime",
						typeof(long)
					},
					{
						"LastClrTime",
						typeof(long)
					},
					{
						"MinClrTime",
						typeof(long)
					},
					{
						"MaxClrTime",
						typeof(long)
					},
					{
						"ElapsedTime",
						typeof(long)
					},
					{
						"TotalElapsedTime",
						typeof(long)
					},
					{
						"LastElapsedTime",
						typeof(long)
					},
					{
						"MinElapsedTime",
						typeof(long)
					},
					{
						"MaxElapsedTime",
						typeof(long)
					},
					{
						"QueryHash",
						typeof(SqlBinary)
					},
					{
						"QueryPlanHash",
						typeof(SqlBinary)
					},
					{
						"Rows",
						typeof(long)
					},
					{
						"TotalRows",
						typeof(long)
					},
					{
						"LastRows",
						typeof(long)
					},
					{
						"MinRows",
						typeof(long)
					},
					{
						"MaxRows",
						typeof(long)
					},
					{
						"DatabaseId",
						typeof(short)
					},
					{
						"DatabaseName",
						typeof(string)
					},
					{
						"ObjectId",
						typeof(int)
					},
					{
						"Number",
						typeof(short)
					},
					{
						"Encrypted",
						typeof(bool)
					},
					{
						"ProcedureOrBatchText",
						typeof(string)
					},
					{
						"QueryText",
						typeof(string)
					},
					{
						"PlanStatus",
						typeof(string)
					}
				}
			};
		}

		/// <summary>
		/// Runs the configured ProcessingSQL against the write-target database after each delta
		/// round. Failures become Processing notifications and are not rethrown.
		/// </summary>
		private async Task ProcessStatistics()
		{
			SetStatus(SqlQueryStatCollectionActivity.Processing);

			try
			{
				using (SqlConnection oConnection = new SqlConnection(moSettings.WriteToConnectionString))
				{
					await oConnection.OpenAsync(moCT);
					SqlCommand oCommand = new SqlCommand();
					oCommand.CommandText = moSettings.ProcessingSQL;
					oCommand.CommandTimeout = 300; // 5 mins
					oCommand.CommandType = CommandType.Text;
					oCommand.Connection = oConnection;
					await oCommand.ExecuteNonQueryAsync(moCT);
				}
			}
			catch (Exception ex)
			{
				SqlQueryStatCollectionErrorNotification oNotification = new SqlQueryStatCollectionErrorNotification(SqlQueryStatCollectionActivity.Processing, ex);
				AddNotification(oNotification);
			}
		}

		/// <summary>
		/// Records a new activity and its start time, and queues a status notification that carries
		/// the new status, the previous one and a start time. The notification is built between the
		/// two locked sections, so a reader can briefly see the old status; the status and start
		/// time change together in the second section.
		/// </summary>
		private void SetStatus(SqlQueryStatCollectionActivity eStatus)
		{
			SqlQueryStatCollectionActivity eOld = SqlQueryStatCollectionActivity.Unknown;
			DateTime dtUtcStartTime = DateTime.MinValue;
			lock (moSync)
			{
				eOld = meStatus;
				dtUtcStartTime = DateTime.UtcNow;
			}

			SqlQueryStatCollectionStatusNotification oNotification = null;
			if ((moSettings.NotificationsEnabled == true))
			{
				oNotification = new SqlQueryStatCollectionStatusNotification(eStatus, eOld, dtUtcStartTime);
			}

			lock (moSync)
			{
				meStatus = eStatus;
				mdtCurrentActivityStartedAtUtc = DateTime.UtcNow;
				if ((oNotification != null))
				{
					moNotifications.Enqueue(oNotification);
				}
			}
		}

		/// <summary>
		/// Discards the notification when notifications are disabled; otherwise it is enqueued
		/// under moSync for the consuming thread.
		/// </summary>
		private void AddNotification(SqlQueryStatCollectionBaseNotification oNotification)
		{
			if ((moSettings.NotificationsEnabled == false))
				return;

			lock (moSync)
			{
				moNotifications.Enqueue(oNotification);
			}
		}

		public SqlQueryStatCollectionActivity CurrentStatus
		{
			get
			{
				lock (moSync)
				{
					return meStatus;
				}
			}
		}

		public DateTime StatusSinceUtc
		{
			get
			{
				lock (moSync)
				{
					return mdtCurrentActivityStartedAtUtc;
				}
			}
		}

		/// <summary>
		/// Due time of the next automatic collection; only automatic mode updates it, so in manual
		/// mode it keeps its initial value.
		/// </summary>
		public DateTime NextCollectionDueAtUtc
		{
			get
			{
				lock (moSync)
				{
					return mdtNextCollectionAtUtc;
				}
			}
		}

		/// <summary>
		/// Never blocks: it returns null when the queue is empty, so consumers poll, and items come
		/// out in arrival order.
		/// </summary>
		public SqlQueryStatCollectionBaseNotification GetNextNotification()
		{
			lock (moSync)
			{
				if ((moNotifications.Count == 0))
					return null;
				return moNotifications.Dequeue();
			}
		}

		public int NotificationCount
		{
			get
			{
				lock (moSync)
				{
					return moNotifications.Count;
				}
			}
		}

		/// <summary>
		/// Walks the whole queue under the lock and counts only statistics notifications, so its
		/// cost grows with the length of the queue.
		/// </summary>
		public int StatisticsNotificationCount
		{
			get
			{
				lock (moSync)
				{
					int iStats = 0;
					foreach (SqlQueryStatCollectionBaseNotification oItem in moNotifications)
					{
						if ((oItem is SqlQueryStatCollectionStatisticsNotification))
						{
							iStats += 1;
						}
					}
					return iStats;
				}
			}
		}

		/// <summary>
		/// Closes the persistent complex-collection connection. It neither cancels the token nor
		/// waits for Task, so the loop stops only through the cancellation token.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// The finalizer path passes false, so it only marks the instance as disposed.
		/// </summary>
		~SqlQueryStatCollector()
		{
			Dispose(false);
		}

		/// <summary>
		/// Runs its cleanup once; later calls skip the close, and errors from Close are swallowed.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!mbDisposed)
			{
				if (disposing)
				{
					try
					{
						if ((moComplexDataCollectionPersistentConnection != null))
						{
							moComplexDataCollectionPersistentConnection.Close();
						}
					}
					catch
					{
					}
				}
			}
			mbDisposed = true;
		}
	}
}
