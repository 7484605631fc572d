#!/usr/bin/env bash
# Builds the service and the native drive stand-in, seeds the registry, starts the stand-ins on
# 127.0.0.1 and runs the service under mono-service until SIGTERM or Ctrl-C.
# Usage: stubs/run.sh [RUN_DIR]   (default /tmp/evnonor-run; the alert recipient is EMAIL,
# default alerts@example.com, a lead that the marketing stand-in has subscribed)
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
run=$(mkdir -p "${1:-/tmp/evnonor-run}" && cd "${1:-/tmp/evnonor-run}" && pwd)
email=${EMAIL:-alerts@example.com}

dotnet build "$stubs/../src/EvnoNor/EvnoNor.csproj" -nologo -v q -clp:ErrorsOnly -o "$run/bin"
gcc -shared -fPIC -O2 -o "$run/bin/libSanMiddle.so" "$stubs/sanmiddle.c"
cp "$stubs/EvnoNor.exe.config" "$run/bin/EvnoNor.exe.config"
"$stubs/seed_registry.sh" "$run/registry" "$run/install/" "$email" 1
printf '{"leads": [{"id": 1, "email": "%s", "unsubscribed": false, "subscribedSSDDashboard": true}]}\n' \
  "$email" > "$run/leads.json"
mkdir -p "$run/eventlog"

python3 -m http.server 8080 --bind 127.0.0.1 --directory "$stubs/download_server" >"$run/download_server.log" 2>&1 &
python3 "$stubs/mail_api.py" 8025 "$run/outbox.jsonl" >"$run/mail_api.log" 2>&1 &
python3 "$stubs/marketing.py" 8090 "$run/leads.json" >"$run/marketing.log" 2>&1 &
trap 'kill $(jobs -p) 2>/dev/null; wait' EXIT
trap 'exit 143' INT TERM
sleep 1

echo "outbox: $run/outbox.jsonl  event log: $run/eventlog"
cd "$run"
LANG=en_US.UTF-8 MONO_IOMAP=all MONO_REGISTRY_PATH="$run/registry" MONO_EVENTLOG_TYPE="local:$run/eventlog" \
  SANMIDDLE_DRIVES=${SANMIDDLE_DRIVES:-$stubs/drives.txt} \
  mono-service --no-daemon -l:"$run/evnonor.lock" "$run/bin/EvnoNor.exe" &
wait $!
