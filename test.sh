#!/usr/bin/env bash
# Builds everything (./build.sh), then runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
./build.sh
MONO_IOMAP=all dotnet test tests/PrestaConnectUpdater.Tests -c Release -nologo
