/*
 * Carries the collector's configuration as plain settable properties, which Program.LoadSettings
 * fills from JSON. Any setting absent from the file keeps its type's default of null, zero or
 * false.
 */
namespace SqlWorkloadCollector
{
    internal class SqlQueryStatCollectionSettings
    {
        // Monitored server
        public string MonitorConnectionString { get; set; }
        /// <summary>
        /// Read from JSON either by name or by number, through the JsonStringEnumConverter that
        /// LoadSettings registers.
        /// </summary>
        public SqlQueryStatCollectionMethods CollectionMethod { get; set; }
        public bool AutomaticDataCollection { get; set; }
        public int CollectionInterval { get; set; }
        public int MaxStatsPerCollection { get; set; }
        public int MaxStatsTotal { get; set; }
        public int MaxSqlTextLengthRead { get; set; }
        public bool NotificationsEnabled { get; set; }
        public bool HideDataCollectionQueryInResults { get; set; }

        // Filters, one entry per line
        public string DataCollectionFilter_DatabaseName { get; set; }
        public string DataCollectionFilter_ProcedureOrBatchText { get; set; }
        public string DataCollectionFilter_QueryText { get; set; }

        // Custom collection SQL, with the same placeholders as the default scripts
        public bool UseCustomSqlDataCollectionScript { get; set; }
        public string CustomDataCollectionSQL_Simple { get; set; }
        public string CustomDataCollectionSQL_Complex1 { get; set; }
        public string CustomDataCollectionSQL_Complex2 { get; set; }
        public string CustomDataCollectionSQL_Complex3 { get; set; }

        // Writing and processing
        public bool WritingEnabled { get; set; }
        public string WriteToConnectionString { get; set; }
        public string WriteToTableName { get; set; }
        public int MaxSqlTextLengthWrite { get; set; }
        public bool ProcessingEnabled { get; set; }
        public string ProcessingSQL { get; set; }
    }
}
