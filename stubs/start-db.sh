#!/bin/bash
# Stand-in for the HealthCare Microsoft SQL Server host, used only here: starts Debian's PostgreSQL 15 on
# 127.0.0.1:54329 (data dir /tmp/brarario-pg, trust auth), recreates database HealthCare and loads db/HealthCare.sql
# (and any further T-SQL files given as arguments) through the SQL Server stand-in (stubs/SqlServerStandIn) under Mono.
# Usage: stubs/start-db.sh [more.sql ...]   (idempotent; STANDIN_PGPORT / STANDIN_PGDATA change port and data dir)
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
PGBIN=/usr/lib/postgresql/15/bin
PGDATA="${STANDIN_PGDATA:-/tmp/brarario-pg}"
PORT="${STANDIN_PGPORT:-54329}"
CONN="Host=127.0.0.1;Port=$PORT;Database=HealthCare;Username=postgres"

if [ ! -x "$PGBIN/pg_ctl" ]; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql-15
fi
as_pg() { runuser -u postgres -- "$@"; }

if [ ! -f "$PGDATA/PG_VERSION" ]; then
  rm -rf "$PGDATA" && mkdir -p "$PGDATA" && chown postgres:postgres "$PGDATA"
  as_pg "$PGBIN/initdb" -D "$PGDATA" -U postgres -A trust -E UTF8 --locale=C.UTF-8 >/dev/null
fi
if ! as_pg "$PGBIN/pg_ctl" -D "$PGDATA" status >/dev/null 2>&1; then
  as_pg "$PGBIN/pg_ctl" -D "$PGDATA" -l "$PGDATA/server.log" -w -t 60 \
    -o "-p $PORT -c listen_addresses=127.0.0.1 -k $PGDATA" start >/dev/null
fi
for _ in $(seq 1 60); do "$PGBIN/pg_isready" -q -h 127.0.0.1 -p $PORT && break; sleep 1; done
"$PGBIN/pg_isready" -q -h 127.0.0.1 -p $PORT || { echo "PostgreSQL did not start" >&2; exit 1; }

export PGOPTIONS="-c client_min_messages=warning"
PSQL=("$PGBIN/psql" -q -X -v ON_ERROR_STOP=1 -h 127.0.0.1 -p $PORT -U postgres -d postgres)
"${PSQL[@]}" -c 'DROP DATABASE IF EXISTS "HealthCare" WITH (FORCE)'
"${PSQL[@]}" -c 'CREATE DATABASE "HealthCare"'

EXE=""
for c in Release Debug; do
  f="$ROOT/stubs/SqlServerStandIn/bin/$c/net48/SqlServerStandIn.exe"
  if [ -f "$f" ]; then EXE="$f"; break; fi
done
if [ -z "$EXE" ]; then
  dotnet build "$ROOT/stubs/SqlServerStandIn" -c Release -nologo -v q >/dev/null
  EXE="$ROOT/stubs/SqlServerStandIn/bin/Release/net48/SqlServerStandIn.exe"
fi
mono "$EXE" "$CONN" "$ROOT/db/HealthCare.sql" "$@"
echo "HealthCare database ready on 127.0.0.1:$PORT"
