#!/usr/bin/env bash
# Builds everything (./build.sh), starts the SQL Server stand-in and a MariaDB on loopback ports,
# then runs the tests under Mono with a registry of their own (MONO_REGISTRY_PATH).
set -euo pipefail
cd "$(dirname "$0")"
./build.sh
run=$(mktemp -d)
export PC_SQLSERVER_PORT=$((20000 + RANDOM % 10000)) PC_SQLSERVER_DATA=$run/sqlserver
export PC_MARIADB_PORT=$((30000 + RANDOM % 10000)) MONO_REGISTRY_PATH=$run/registry
mono build/sqlserver/SqlServerStandIn.exe "$PC_SQLSERVER_PORT" "$PC_SQLSERVER_DATA" &
sqlserver=$!
mariadb-install-db --user=root --datadir="$run/mariadb" --auth-root-authentication-method=normal >/dev/null
/usr/sbin/mariadbd --user=root --datadir="$run/mariadb" --socket="$run/mariadb.sock" --port="$PC_MARIADB_PORT" --bind-address=127.0.0.1 >"$run/mariadb.log" 2>&1 &
mariadb=$!
trap 'kill $sqlserver $mariadb' EXIT
for port in "$PC_SQLSERVER_PORT" "$PC_MARIADB_PORT"; do
  until (: < /dev/tcp/127.0.0.1/"$port") 2>/dev/null; do sleep 0.2; done
done
MONO_IOMAP=all dotnet test tests/PrestaConnectUpdater.Tests -c Release -nologo
