#!/usr/bin/env bash
# Builds the updater, the kernel32 and SQL Server stand-ins and the stand-in installations (build/host/<name>)
# that the tests copy.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p build
gcc -shared -fPIC -O2 -Wall -o build/libkernel32.so stubs/kernel32/kernel32.c
dotnet build src -c Release -o build/updater -nologo -v q
dotnet build stubs/SqlServer -c Release -o build/sqlserver -nologo -v q
host() { dotnet build stubs/HostApp -c Release -o "build/host/$1" -nologo -v q "${@:2}"; }
host 3.2-12.25-91 -p:Version=3.2.0.0 -p:SageInterop=12.25 -p:PrestaShopVersion=91
host 3.3-12.25-91 -p:Version=3.3.0.0 -p:SageInterop=12.25 -p:PrestaShopVersion=91
host 3.3-12.25-90 -p:Version=3.3.0.0 -p:SageInterop=12.25 -p:PrestaShopVersion=90
host 3.3-12.20-91 -p:Version=3.3.0.0 -p:SageInterop=12.20 -p:PrestaShopVersion=91
host 3.4-12.25-91 -p:Version=3.4.0.0 -p:SageInterop=12.25 -p:PrestaShopVersion=91
host 3.3-12.25-91-mysql -p:Version=3.3.0.0 -p:SageInterop=12.25 -p:PrestaShopVersion=91 -p:WithMySql=true
