// SQL Server stand-in. This is NOT SQL Server: SQL Server can't run on the machines this project is built on,
// so this small TDS 7.4 endpoint (no TLS; any login is accepted) lets the collector's unchanged code and SQL
// run, by handing each T-SQL statement to PostgreSQL. It keeps a plan cache of the statements it runs for its
// clients, which sys.dm_exec_query_stats and sys.dm_exec_sql_text answer from.
//
// Usage: SqlServerStandIn [--port 1433] [--postgres "<Npgsql connection string>"] [script.sql ...]
// Each script runs first through the T-SQL path, batches split at GO lines, as "sqlcmd -i" would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Npgsql;

namespace SqlServerStandIn
{
    internal static class Program
    {
        private static readonly string[] msMetrics = { "worker_time", "physical_reads", "logical_writes", "logical_reads", "clr_time", "elapsed_time", "rows" };
        /// <summary>
        /// Only these metrics are recorded, and the same measured microseconds are given as both
        /// worker time and elapsed time; the other columns of sys.dm_exec_query_stats stay 0. SQL
        /// Server measures CPU time, reads and writes separately.
        /// </summary>
        private static readonly string[] msMeasured = { "worker_time", "elapsed_time", "rows" };

        private static int Main(string[] args)
        {
            int iPort = 1433;
            string sPostgres = "Host=127.0.0.1;Port=5432;Username=postgres;Database=postgres";
            List<string> oScripts = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port") iPort = int.Parse(args[++i]);
                else if (args[i] == "--postgres") sPostgres = args[++i];
                else oScripts.Add(args[i]);
            }
            string sConnection = new NpgsqlConnectionStringBuilder(sPostgres) { Pooling = false, SearchPath = "dbo,sys,public" }.ToString();

            using (NpgsqlConnection oPg = new NpgsqlConnection(sConnection))
            {
                oPg.Open();
                using (NpgsqlCommand oCommand = new NpgsqlCommand(GetSetupSql(), oPg)) oCommand.ExecuteNonQuery();
                TdsSession oSession = new TdsSession(Stream.Null, oPg);
                foreach (string sScript in oScripts)
                {
                    foreach (string sBatch in Regex.Split(File.ReadAllText(sScript), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    {
                        string sError = oSession.RunBatch(sBatch, sBatch, null);
                        if (sError != null)
                        {
                            Console.Error.WriteLine(sScript + ": " + sError);
                            return 1;
                        }
                    }
                }
            }

            TcpListener oListener = new TcpListener(IPAddress.Loopback, iPort);
            oListener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + iPort);
            while (true)
            {
                TcpClient oClient = oListener.AcceptTcpClient();
                Task.Run(() => Serve(oClient, sConnection));
            }
        }

        private static void Serve(TcpClient oClient, string sConnection)
        {
            try
            {
                using (oClient)
                using (NpgsqlConnection oPg = new NpgsqlConnection(sConnection))
                {
                    oClient.NoDelay = true;
                    oPg.Open();
                    new TdsSession(oClient.GetStream(), oPg).Serve();
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Session ended: " + ex.Message);
            }
        }

        // Schemas, catalog views, the plan cache and the functions the T-SQL calls, made anew at each start.
        private static string GetSetupSql()
        {
            string sTotals = string.Join(", ", msMetrics.SelectMany(m => new[] { "total_", "last_", "min_", "max_" }.Select(p => p + m + " bigint NOT NULL DEFAULT 0")));
            string sMeasuredColumns = string.Join(", ", msMeasured.SelectMany(m => new[] { "total_", "last_", "min_", "max_" }.Select(p => p + m)));
            string sMeasuredValues = string.Join(", ", msMeasured.SelectMany(m => Enumerable.Repeat("p_" + m, 4)));
            string sMeasuredUpdates = string.Join(", ", msMeasured.Select(m =>
                "total_" + m + " = s.total_" + m + " + p_" + m + ", last_" + m + " = p_" + m + ", min_" + m + " = least(s.min_" + m + ", p_" + m + "), max_" + m + " = greatest(s.max_" + m + ", p_" + m + ")"));
            // Among the functions below, dateadd knows only the listed date parts and gives null
            // for any other, where SQL Server also takes parts such as year, month or minute.
            // datalength counts two bytes per character for any text, where SQL Server counts one
            // per character for varchar in single-byte collations. serverproperty answers fixed
            // text for two property names and null for every other.
            return @"
CREATE SCHEMA IF NOT EXISTS sys;
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE TABLE IF NOT EXISTS sys.databases (database_id int PRIMARY KEY, name text NOT NULL UNIQUE);
INSERT INTO sys.databases VALUES (1, 'master'), (2, 'tempdb'), (3, 'model'), (4, 'msdb') ON CONFLICT DO NOTHING;
DROP TABLE IF EXISTS sys.dm_exec_query_stats, sys.dm_exec_sql_texts CASCADE;
CREATE TABLE sys.dm_exec_sql_texts (handle bytea PRIMARY KEY, dbid smallint NOT NULL, text text NOT NULL);
CREATE TABLE sys.dm_exec_query_stats (
    sql_handle bytea NOT NULL, statement_start_offset int NOT NULL, statement_end_offset int NOT NULL,
    plan_generation_num bigint NOT NULL DEFAULT 1, plan_handle bytea NOT NULL,
    creation_time timestamp NOT NULL DEFAULT localtimestamp, last_execution_time timestamp NOT NULL DEFAULT localtimestamp,
    execution_count bigint NOT NULL DEFAULT 1, " + sTotals + @",
    query_hash bytea, query_plan_hash bytea,
    PRIMARY KEY (sql_handle, statement_start_offset, statement_end_offset, plan_handle));
CREATE OR REPLACE FUNCTION sys.record_execution(p_sql_handle bytea, p_plan_handle bytea, p_dbid smallint, p_text text, p_start int, p_end int,
    p_worker_time bigint, p_elapsed_time bigint, p_rows bigint, p_query_hash bytea, p_query_plan_hash bytea) RETURNS void AS $$
    INSERT INTO sys.dm_exec_sql_texts VALUES (p_sql_handle, p_dbid, p_text), (p_plan_handle, p_dbid, p_text) ON CONFLICT DO NOTHING;
    INSERT INTO sys.dm_exec_query_stats AS s (sql_handle, statement_start_offset, statement_end_offset, plan_handle, " + sMeasuredColumns + @", query_hash, query_plan_hash)
    VALUES (p_sql_handle, p_start, p_end, p_plan_handle, " + sMeasuredValues + @", p_query_hash, p_query_plan_hash)
    ON CONFLICT (sql_handle, statement_start_offset, statement_end_offset, plan_handle) DO UPDATE SET
        execution_count = s.execution_count + 1, last_execution_time = localtimestamp, " + sMeasuredUpdates + @";
$$ LANGUAGE sql;
CREATE OR REPLACE FUNCTION sys.dm_exec_sql_text(p_handle bytea) RETURNS TABLE (dbid smallint, objectid int, number smallint, encrypted boolean, text text) AS $$
    SELECT t.dbid, NULL::int, NULL::smallint, false, t.text FROM sys.dm_exec_sql_texts AS t WHERE t.handle = p_handle;
$$ LANGUAGE sql STABLE;
CREATE OR REPLACE FUNCTION sys.getdate() RETURNS timestamp AS $$ SELECT localtimestamp $$ LANGUAGE sql STABLE;
CREATE OR REPLACE FUNCTION sys.dateadd(p_part text, p_number bigint, p_date timestamp) RETURNS timestamp AS $$
    SELECT p_date + p_number * CASE lower(p_part) WHEN 'ms' THEN interval '1 millisecond' WHEN 's' THEN interval '1 second' WHEN 'ss' THEN interval '1 second'
        WHEN 'mi' THEN interval '1 minute' WHEN 'hh' THEN interval '1 hour' WHEN 'd' THEN interval '1 day' WHEN 'dd' THEN interval '1 day' END;
$$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION sys.datalength(p_value text) RETURNS int AS $$ SELECT 2 * length(p_value) $$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION sys.serverproperty(p_name text) RETURNS text AS $$
    SELECT CASE lower(p_name) WHEN 'engineedition' THEN '3' WHEN 'productversion' THEN '11.0.2100.0' END;
$$ LANGUAGE sql IMMUTABLE;
";
        }
    }
}
