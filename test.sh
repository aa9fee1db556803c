#!/usr/bin/env bash
# Builds everything (./build.sh), starts the SQL Server stand-in on a loopback port, then runs the
# tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
./build.sh
export PC_SQLSERVER_PORT=$((20000 + RANDOM % 20000)) PC_SQLSERVER_DATA
PC_SQLSERVER_DATA=$(mktemp -d)
mono build/sqlserver/SqlServerStandIn.exe "$PC_SQLSERVER_PORT" "$PC_SQLSERVER_DATA" &
server=$!
trap 'kill $server' EXIT
until (: < /dev/tcp/127.0.0.1/"$PC_SQLSERVER_PORT") 2>/dev/null; do sleep 0.2; done
MONO_IOMAP=all dotnet test tests/PrestaConnectUpdater.Tests -c Release -nologo
