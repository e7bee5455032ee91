#!/bin/bash
# Builds everything, starts the stand-ins, and runs the tests under Mono.
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all
source stubs/start-standins.sh
trap stop_standins EXIT
dotnet test tests/CloudDataRecoveryService.Tests
