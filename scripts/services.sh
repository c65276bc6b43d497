# Sourced by run-tests and crmhost: starts what runs and tests need when it is not already running.
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
STARTED_PIDS=()

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

wait_for_port() {
  for _ in $(seq 1 100); do listening "$1" && return 0; sleep 0.2; done
  echo "nothing answers on port $1" >&2; return 1
}

# Azurite, the Azure Blob Storage emulator, on 127.0.0.1:10000 (account devstoreaccount1).
start_azurite() {
  listening 10000 && return 0
  [ -x "$ROOT/node_modules/.bin/azurite-blob" ] || (cd "$ROOT" && npm install --no-audit --no-fund >/dev/null)
  mkdir -p "$ROOT/.azurite"
  "$ROOT/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort 10000 --location "$ROOT/.azurite" --silent \
    > "$ROOT/.azurite/azurite.log" 2>&1 &
  STARTED_PIDS+=($!)
  wait_for_port 10000
}

# The SharePoint stand-in on 127.0.0.1:18080 (user spuser / sppassword, app client spclient / spsecret), files in .sharepoint/.
start_sharepoint() {
  listening 18080 && return 0
  mkdir -p "$ROOT/.sharepoint"
  mono "$ROOT/stubs/SharePoint/bin/Debug/net48/SharePoint.exe" --port 18080 --folder "$ROOT/.sharepoint/files" \
    > "$ROOT/.sharepoint/sharepoint.log" 2>&1 &
  STARTED_PIDS+=($!)
  wait_for_port 18080
}

# Azurite closes its port on SIGTERM but does not always exit: it gets SIGKILL after a short wait.
stop_started() {
  for pid in "${STARTED_PIDS[@]}"; do
    kill "$pid" 2>/dev/null || continue
    for _ in 1 2 3 4 5 6 7 8 9 10; do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
    kill -9 "$pid" 2>/dev/null || true
  done
}
