#!/usr/bin/env bash
# Starts the local PostgreSQL cluster (Debian's pg_ctlcluster) and (re)creates the stand-in host
# database "millewin" with its schema and demo data. Run as root.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
db="${1:-millewin}"   # another name gives a database of its own (same schema and demo data)
ver="$(ls /usr/lib/postgresql | sort -n | tail -1)"
if ! pg_lsclusters -h | grep -q "^$ver main"; then
    pg_createcluster "$ver" main
fi
pg_ctlcluster "$ver" main start 2>/dev/null || true
for i in $(seq 1 30); do
    su postgres -c "pg_isready -q -h 127.0.0.1" && break
    sleep 1
done
psql_pg() { su postgres -c "psql -v ON_ERROR_STOP=1 -q $*"; }
psql_pg "-c \"DROP DATABASE IF EXISTS $db\""
psql_pg "-c \"DO \\\$\\\$ BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname='mille') THEN CREATE ROLE mille LOGIN PASSWORD 'mille'; END IF; END \\\$\\\$\""
psql_pg "-c \"CREATE DATABASE $db OWNER mille\""
for f in "$here"/schema*.sql "$here"/demo*.sql; do
    PGPASSWORD=mille psql -v ON_ERROR_STOP=1 -q -h 127.0.0.1 -U mille -d "$db" -f "$f"
done
echo "stand-in database $db ready"
