#!/bin/bash
# Builds everything, sets up Firebird, starts the stand-ins, and runs the tests under Mono.
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all
command -v mono >/dev/null || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete; }
source setup-firebird.sh
source stubs/start-standins.sh
trap stop_standins EXIT
dotnet test tests/CloudDataRecoveryService.Tests
