#!/usr/bin/env bash
# Installs (when missing) and starts PostgreSQL, which stands in for SQL Server, and creates the
# selrito role and database the settings name. Idempotent; run as root.
set -euo pipefail
if ! command -v pg_ctlcluster >/dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
ver=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_lsclusters -h | grep -q "^$ver main" || pg_createcluster "$ver" main >/dev/null
pg_ctlcluster "$ver" main start 2>/dev/null || true
for _ in $(seq 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
psql_as() { su postgres -c "psql -qAt -c \"$1\""; }
[ "$(psql_as "SELECT 1 FROM pg_roles WHERE rolname='selrito'")" = 1 ] || psql_as "CREATE ROLE selrito LOGIN CREATEDB PASSWORD 'selrito'"
[ "$(psql_as "SELECT 1 FROM pg_database WHERE datname='selrito'")" = 1 ] || psql_as "CREATE DATABASE selrito OWNER selrito"
