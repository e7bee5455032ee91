#!/bin/bash
# Builds everything and runs the tests under Mono.
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet test tests/CloudDataRecoveryService.Tests
