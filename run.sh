#!/usr/bin/env bash
# ./run.sh test   builds the service and runs its tests
# ./run.sh start  builds and starts the service; Enter stops it
# Each installs what is missing on a fresh Debian machine (as root) and starts PostgreSQL first.
set -euo pipefail
cd "$(dirname "$0")"
case "${1:-}" in
    test|start) ;;
    *) echo "usage: $0 test|start" >&2; exit 2 ;;
esac
export MONO_IOMAP=all
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

if ! command -v mono >/dev/null || ! ls /etc/postgresql/*/main >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete postgresql
fi

# PostgreSQL stands in for SQL Server: role, database, schema and ISNULL.
version=$(ls /etc/postgresql | sort -n | tail -1)
# A copied disk or a killed, unreaped server can leave its pid and socket lock files, which that PID makes look in use.
if ! pg_isready -q; then
    pgrep -x -r D,R,S,T,I postgres >/dev/null || rm -f /var/run/postgresql/.s.PGSQL.* "/var/lib/postgresql/$version/main/postmaster.pid"
    pg_ctlcluster "$version" main start || true
fi
for _ in $(seq 30); do pg_isready -q && break; sleep 1; done
psql_admin() { su postgres -c "psql -tAc \"$1\""; }
[ "$(psql_admin "select 1 from pg_roles where rolname = 'barcode'")" = 1 ] || psql_admin "create role barcode login password 'barcode'"
[ "$(psql_admin "select 1 from pg_database where datname = 'barcodescanning'")" = 1 ] || psql_admin "create database barcodescanning owner barcode"
PGPASSWORD=barcode psql -h 127.0.0.1 -U barcode -d barcodescanning -q -v ON_ERROR_STOP=1 -f src/DAL/Schema.sql -f stubs/isnull.sql

case "${1:-}" in
    test)
        dotnet test tests/BarcodeScanning.Tests.csproj
        ;;
    start)
        dotnet build src/BarcodeScanning.csproj -c Release
        cd src/bin/Release/net48
        mono BarcodeScanning.exe
        ;;
esac
