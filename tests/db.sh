#!/bin/bash
# PostgreSQL for the database connection tests: installs it when missing, starts it, creates role and database ccaapi (password ccaapi).
set -euo pipefail
if ! command -v pg_ctlcluster >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
read -r ver name _ < <(pg_lsclusters -h | head -1)
pg_ctlcluster "$ver" "$name" status >/dev/null || pg_ctlcluster "$ver" "$name" start
sql() { runuser -u postgres -- psql -qtAc "$1"; }
for i in $(seq 30); do sql "select 1" >/dev/null 2>&1 && break; sleep 1; done
[ "$(sql "select 1 from pg_roles where rolname='ccaapi'")" = 1 ] || sql "create role ccaapi login password 'ccaapi'"
[ "$(sql "select 1 from pg_database where datname='ccaapi'")" = 1 ] || sql "create database ccaapi owner ccaapi"
