#!/bin/bash
# Starts the stand-ins on 127.0.0.1: azurite (blob storage emulator, installed with npm into .run/)
# on port 10000 and the hub stand-in on HUB_URL (default http://127.0.0.1:5080/), data in .run/.
# Source it: it exports HUB_URL and HUB_DATA; stop_standins ends both.
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
RUN="$ROOT/.run"
export HUB_URL="${HUB_URL:-http://127.0.0.1:5080/}" HUB_DATA="$RUN/hub"
mkdir -p "$RUN/azurite" "$HUB_DATA"
[ -x "$RUN/node_modules/.bin/azurite-blob" ] || npm install --prefix "$RUN" --no-save --no-audit --no-fund azurite@3.37.0 >/dev/null
dotnet build "$ROOT/stubs/HubStandIn" -v q -nologo >/dev/null || { echo "hub stand-in build failed"; return 1 2>/dev/null || exit 1; }
"$RUN/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort 10000 --location "$RUN/azurite" --skipApiVersionCheck >"$RUN/azurite.log" 2>&1 &
echo $! >"$RUN/azurite.pid"
MONO_IOMAP=all mono "$ROOT/stubs/HubStandIn/bin/Debug/net48/HubStandIn.exe" "$HUB_URL" "$HUB_DATA" >"$RUN/hub.log" 2>&1 &
echo $! >"$RUN/hub.pid"
for i in $(seq 60); do
    curl -s -o /dev/null http://127.0.0.1:10000/ && curl -s -o /dev/null -X POST "${HUB_URL}GetLastBackup" -d '{}' && break
    sleep 0.5
done
stop_standins() { kill -9 $(cat "$RUN/azurite.pid" "$RUN/hub.pid") 2>/dev/null || true; }
