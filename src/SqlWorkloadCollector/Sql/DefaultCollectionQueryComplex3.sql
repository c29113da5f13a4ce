-- The delta of the current snapshot against the previous one: plan status N for a plan new since then, E for an existing one.
SELECT TOP ({MaxStatsPerCollection})
    cur.sql_handle, cur.statement_start_offset, cur.statement_end_offset, cur.plan_generation_num, cur.plan_handle,
    cur.creation_time, cur.last_execution_time,
    cur.execution_count - ISNULL(prev.execution_count, 0) AS execution_count,
    cur.total_worker_time - ISNULL(prev.total_worker_time, 0) AS worker_time,
    cur.total_physical_reads - ISNULL(prev.total_physical_reads, 0) AS physical_reads,
    cur.total_logical_writes - ISNULL(prev.total_logical_writes, 0) AS logical_writes,
    cur.total_logical_reads - ISNULL(prev.total_logical_reads, 0) AS logical_reads,
    cur.total_clr_time - ISNULL(prev.total_clr_time, 0) AS clr_time,
    cur.total_elapsed_time - ISNULL(prev.total_elapsed_time, 0) AS elapsed_time,
    cur.total_rows - ISNULL(prev.total_rows, 0) AS [rows],
    cur.execution_count AS total_execution_count,
    cur.total_worker_time, cur.last_worker_time, cur.min_worker_time, cur.max_worker_time,
    cur.total_physical_reads, cur.last_physical_reads, cur.min_physical_reads, cur.max_physical_reads,
    cur.total_logical_writes, cur.last_logical_writes, cur.min_logical_writes, cur.max_logical_writes,
    cur.total_logical_reads, cur.last_logical_reads, cur.min_logical_reads, cur.max_logical_reads,
    cur.total_clr_time, cur.last_clr_time, cur.min_clr_time, cur.max_clr_time,
    cur.total_elapsed_time, cur.last_elapsed_time, cur.min_elapsed_time, cur.max_elapsed_time,
    cur.total_rows, cur.last_rows, cur.min_rows, cur.max_rows,
    CASE WHEN prev.sql_handle IS NULL THEN 'N' ELSE 'E' END AS plan_status,
    cur.query_hash, cur.query_plan_hash,
    txt.dbid, txt.objectid, txt.number, txt.encrypted,
    LEFT(txt.text, {MaxTextLength}) AS text,
    LEFT(SUBSTRING(txt.text, (cur.statement_start_offset / 2) + 1,
        ((CASE cur.statement_end_offset WHEN -1 THEN DATALENGTH(txt.text) ELSE cur.statement_end_offset END - cur.statement_start_offset) / 2) + 1), {MaxTextLength}) AS subtext
FROM #SqlQryStatCollector_{CurrentTableLetter}_{NumericalSuffix} AS cur
LEFT JOIN #SqlQryStatCollector_{PreviousTableLetter}_{NumericalSuffix} AS prev
    ON prev.sql_handle = cur.sql_handle AND prev.statement_start_offset = cur.statement_start_offset
    AND prev.statement_end_offset = cur.statement_end_offset AND prev.plan_handle = cur.plan_handle
    AND prev.plan_generation_num = cur.plan_generation_num
CROSS APPLY sys.dm_exec_sql_text(cur.plan_handle) AS txt
WHERE cur.execution_count <> ISNULL(prev.execution_count, 0) {DatabaseAndClause}
ORDER BY cur.last_execution_time DESC;
