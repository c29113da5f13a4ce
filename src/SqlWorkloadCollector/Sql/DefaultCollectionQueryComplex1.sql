-- Snapshot table {TableLetter} of sys.dm_exec_query_stats, kept for the life of the collector's connection.
CREATE TABLE #SqlQryStatCollector_{TableLetter}_{NumericalSuffix} (
    sql_handle varbinary(64) NOT NULL, statement_start_offset int NOT NULL, statement_end_offset int NOT NULL,
    plan_generation_num bigint NOT NULL, plan_handle varbinary(64) NOT NULL,
    creation_time datetime NULL, last_execution_time datetime NULL, execution_count bigint NULL,
    total_worker_time bigint NULL, last_worker_time bigint NULL, min_worker_time bigint NULL, max_worker_time bigint NULL,
    total_physical_reads bigint NULL, last_physical_reads bigint NULL, min_physical_reads bigint NULL, max_physical_reads bigint NULL,
    total_logical_writes bigint NULL, last_logical_writes bigint NULL, min_logical_writes bigint NULL, max_logical_writes bigint NULL,
    total_logical_reads bigint NULL, last_logical_reads bigint NULL, min_logical_reads bigint NULL, max_logical_reads bigint NULL,
    total_clr_time bigint NULL, last_clr_time bigint NULL, min_clr_time bigint NULL, max_clr_time bigint NULL,
    total_elapsed_time bigint NULL, last_elapsed_time bigint NULL, min_elapsed_time bigint NULL, max_elapsed_time bigint NULL,
    total_rows bigint NULL, last_rows bigint NULL, min_rows bigint NULL, max_rows bigint NULL,
    query_hash binary(8) NULL, query_plan_hash binary(8) NULL);
