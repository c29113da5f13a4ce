/*
 * Defines the three kinds of message a collector reports: a status change, an error during an
 * activity, and a set of collected statistics with a delta summary. They share an empty base type
 * so that one sequence can hold them all, and a reader such as Program.Print tells them apart by
 * runtime type. Each is fixed once its constructor has run.
 */
using System;

namespace SqlWorkloadCollector
{
    internal abstract class SqlQueryStatCollectionBaseNotification
    {
    }

    internal class SqlQueryStatCollectionStatusNotification : SqlQueryStatCollectionBaseNotification
    {
        /// <summary>
        /// Takes the new status before the old one, the reverse of the order in which Print shows
        /// them.
        /// </summary>
        public SqlQueryStatCollectionStatusNotification(SqlQueryStatCollectionActivity eNewStatus, SqlQueryStatCollectionActivity eOldStatus, DateTime dtStartedAtUtc)
        {
            NewStatus = eNewStatus;
            OldStatus = eOldStatus;
            StartedAtUtc = dtStartedAtUtc;
        }

        public SqlQueryStatCollectionActivity NewStatus { get; private set; }
        public SqlQueryStatCollectionActivity OldStatus { get; private set; }
        public DateTime StartedAtUtc { get; private set; }
    }

    internal class SqlQueryStatCollectionStatisticsNotification : SqlQueryStatCollectionBaseNotification
    {
        public SqlQueryStatCollectionStatisticsNotification(SqlQueryStatistics oStatistics, SqlQueryStatDeltaSummary oDeltaSummary)
        {
            Statistics = oStatistics;
            DeltaSummary = oDeltaSummary;
        }

        public SqlQueryStatistics Statistics { get; private set; }
        public SqlQueryStatDeltaSummary DeltaSummary { get; private set; }
    }

    internal class SqlQueryStatCollectionErrorNotification : SqlQueryStatCollectionBaseNotification
    {
        public SqlQueryStatCollectionErrorNotification(SqlQueryStatCollectionActivity eActivity, Exception oException)
        {
            Activity = eActivity;
            Exception = oException;
        }

        public SqlQueryStatCollectionActivity Activity { get; private set; }
        public Exception Exception { get; private set; }
    }
}
