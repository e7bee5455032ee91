#!/bin/bash
# Starts the service as a user would, under mono-service (the stand-in for Windows' service
# manager), with Firebird, azurite and the hub stand-in running on 127.0.0.1 and a LocalDb.json
# copied from stubs/LocalDb.sample.json. Ctrl-C stops it (SIGTERM reaches OnStop).
set -e
cd "$(dirname "$0")"
ROOT="$(pwd)"
export MONO_IOMAP=all
command -v mono >/dev/null || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete; }
dotnet build src/CloudDataRecoveryService -v q -nologo -clp:ErrorsOnly
source setup-firebird.sh
source stubs/start-standins.sh
trap stop_standins EXIT
OUT="$ROOT/src/CloudDataRecoveryService/bin/Debug/net48"
mkdir -p "$RUN/workspace"
sed -e "s|@WORKSPACE@|$RUN/workspace|" -e "s|@FB_BIN@|$FB_BIN|" -e "s|@FB_PASSWORD@|$FB_PASSWORD|" stubs/LocalDb.sample.json >"$OUT/LocalDb.json"
# mono-service gives the service its own exe path in Environment.CommandLine only when a copy of
# it sits beside the exe and is started from there with no options.
cp /usr/lib/mono/4.5/mono-service.exe "$OUT/"
rm -f /tmp/CloudDataRecoveryService.exe.lock
cd "$OUT"
echo "Service starting; logs in $RUN/workspace/logs. Ctrl-C (SIGTERM) stops it."
mono mono-service.exe CloudDataRecoveryService.exe &
SERVICE=$!
trap 'kill -TERM $SERVICE 2>/dev/null; wait $SERVICE; stop_standins' EXIT INT TERM
wait $SERVICE
