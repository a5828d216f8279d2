#!/usr/bin/env bash
# Starts Debian's PostgreSQL on 127.0.0.1 at the port that src/Program.cs defaults to, with the
# login role and database of its defaults, and applies src/geoipv4.sql. Runs as root; safe to rerun.
set -euo pipefail
cd "$(dirname "$0")"
port=5433 user=vpop3 pass=vpop3pass db=vpop3

if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)

pg_lsclusters -h | awk '{print $2}' | grep -qx geoip || pg_createcluster -p "$port" "$version" geoip
pg_ctlcluster "$version" geoip status >/dev/null || pg_ctlcluster "$version" geoip start

runuser -u postgres -- psql -p "$port" -q -v ON_ERROR_STOP=1 -v user="$user" -v pass="$pass" -v db="$db" <<'SQL'
SELECT format('CREATE ROLE %I LOGIN', :'user') WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = :'user')\gexec
ALTER ROLE :"user" PASSWORD :'pass';
SELECT format('CREATE DATABASE %I OWNER %I', :'db', :'user') WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = :'db')\gexec
SQL
PGPASSWORD="$pass" psql -h 127.0.0.1 -p "$port" -U "$user" -d "$db" -q -v ON_ERROR_STOP=1 -f src/geoipv4.sql
