#!/usr/bin/env bash
# Starts the SQL Server stand-in (stubs/SqlServerStandIn: NOT a SQL Server, a TDS endpoint over PostgreSQL) on
# 127.0.0.1,1433, over a throwaway PostgreSQL cluster on 127.0.0.1:5433, installing Debian's postgresql where it
# is missing. The destination table's script (src/SqlWorkloadCollector/QueryStatisticsTable.sql) runs at its start.
# Usage: stubs/standin.sh [start|stop]     Ports: STANDIN_PORT (1433), STANDIN_PG_PORT (5433)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run=${STANDIN_DIR:-/tmp/sqlserver-standin}
port=${STANDIN_PORT:-1433}
pgport=${STANDIN_PG_PORT:-5433}
as_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

if [ -f "$run/standin.pid" ]; then kill "$(cat "$run/standin.pid")" 2>/dev/null || true; fi
if [ -f "$run/pg/postmaster.pid" ]; then as_postgres "$(cat "$run/pgbin")/pg_ctl" -D "$run/pg" -m fast stop >/dev/null || true; fi
rm -rf "$run"
[ "${1:-start}" = stop ] && exit 0

pgbin=$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -n 1)
if [ -z "$pgbin" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
  pgbin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
fi
mkdir -p "$run/pg" && echo "$pgbin" > "$run/pgbin"
[ "$(id -u)" = 0 ] && chown -R postgres "$run"
as_postgres "$pgbin/initdb" -D "$run/pg" -U postgres -A trust >/dev/null
as_postgres "$pgbin/pg_ctl" -D "$run/pg" -l "$run/pg/log" -w -o "-p $pgport -k $run -c listen_addresses=127.0.0.1" start >/dev/null

dotnet build "$here/SqlServerStandIn" -c Release -v q -nologo >/dev/null
nohup dotnet "$here/SqlServerStandIn/bin/Release/net10.0/SqlServerStandIn.dll" --port "$port" \
  --postgres "Host=127.0.0.1;Port=$pgport;Username=postgres;Database=postgres" \
  "$here/../src/SqlWorkloadCollector/QueryStatisticsTable.sql" > "$run/standin.log" 2>&1 &
echo $! > "$run/standin.pid"
for i in $(seq 1 120); do
  if (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
    echo "SQL Server stand-in: Data Source=127.0.0.1,$port;User ID=sa;Password=x (log: $run/standin.log)"
    exit 0
  fi
  kill -0 "$(cat "$run/standin.pid")" 2>/dev/null || break
  sleep 0.5
done
cat "$run/standin.log" >&2
exit 1
