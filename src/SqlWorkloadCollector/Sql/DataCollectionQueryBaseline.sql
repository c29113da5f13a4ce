-- Baseline of the plans in the cache: totals and texts, with no order.
SELECT TOP ({MaxStatsPerCollection})
    qs.sql_handle, qs.statement_start_offset, qs.statement_end_offset, qs.plan_generation_num, qs.plan_handle,
    qs.creation_time, qs.last_execution_time, qs.execution_count,
    qs.total_worker_time, qs.last_worker_time, qs.min_worker_time, qs.max_worker_time,
    qs.total_physical_reads, qs.last_physical_reads, qs.min_physical_reads, qs.max_physical_reads,
    qs.total_logical_writes, qs.last_logical_writes, qs.min_logical_writes, qs.max_logical_writes,
    qs.total_logical_reads, qs.last_logical_reads, qs.min_logical_reads, qs.max_logical_reads,
    qs.total_clr_time, qs.last_clr_time, qs.min_clr_time, qs.max_clr_time,
    qs.total_elapsed_time, qs.last_elapsed_time, qs.min_elapsed_time, qs.max_elapsed_time,
    qs.total_rows, qs.last_rows, qs.min_rows, qs.max_rows,
    qs.query_hash, qs.query_plan_hash,
    txt.dbid, txt.objectid, txt.number, txt.encrypted,
    LEFT(txt.text, {MaxTextLength}) AS text,
    LEFT(SUBSTRING(txt.text, (qs.statement_start_offset / 2) + 1,
        ((CASE qs.statement_end_offset WHEN -1 THEN DATALENGTH(txt.text) ELSE qs.statement_end_offset END - qs.statement_start_offset) / 2) + 1), {MaxTextLength}) AS subtext
FROM sys.dm_exec_query_stats AS qs
CROSS APPLY sys.dm_exec_sql_text(qs.plan_handle) AS txt
{DatabaseWhereClause};
