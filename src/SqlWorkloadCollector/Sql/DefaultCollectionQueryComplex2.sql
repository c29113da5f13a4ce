-- Takes a new snapshot of sys.dm_exec_query_stats into table {TableLetter}.
TRUNCATE TABLE #SqlQryStatCollector_{TableLetter}_{NumericalSuffix};
INSERT INTO #SqlQryStatCollector_{TableLetter}_{NumericalSuffix} (
    sql_handle, statement_start_offset, statement_end_offset, plan_generation_num, plan_handle,
    creation_time, last_execution_time, execution_count,
    total_worker_time, last_worker_time, min_worker_time, max_worker_time,
    total_physical_reads, last_physical_reads, min_physical_reads, max_physical_reads,
    total_logical_writes, last_logical_writes, min_logical_writes, max_logical_writes,
    total_logical_reads, last_logical_reads, min_logical_reads, max_logical_reads,
    total_clr_time, last_clr_time, min_clr_time, max_clr_time,
    total_elapsed_time, last_elapsed_time, min_elapsed_time, max_elapsed_time,
    total_rows, last_rows, min_rows, max_rows,
    query_hash, query_plan_hash)
SELECT
    sql_handle, statement_start_offset, statement_end_offset, plan_generation_num, plan_handle,
    creation_time, last_execution_time, execution_count,
    total_worker_time, last_worker_time, min_worker_time, max_worker_time,
    total_physical_reads, last_physical_reads, min_physical_reads, max_physical_reads,
    total_logical_writes, last_logical_writes, min_logical_writes, max_logical_writes,
    total_logical_reads, last_logical_reads, min_logical_reads, max_logical_reads,
    total_clr_time, last_clr_time, min_clr_time, max_clr_time,
    total_elapsed_time, last_elapsed_time, min_elapsed_time, max_elapsed_time,
    total_rows, last_rows, min_rows, max_rows,
    query_hash, query_plan_hash
FROM sys.dm_exec_query_stats;
