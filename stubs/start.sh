#!/usr/bin/env bash
# Builds the program into out/app, lays the config from stubs/ beside it, runs the licence server
# stand-in on 127.0.0.1 (LICENSE_PORT, default 8765), points LicenseServer at it and starts the window.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src -c Release -o out/app
bash stubs/make-config.sh out/app
PORT=${LICENSE_PORT:-8765}
python3 stubs/license-server.py "$PORT" &
SERVER=$!
trap 'kill $SERVER' EXIT
python3 - "$PORT" <<'PY'
import json, os, sys
f = "out/app/config/settings.json"
s = json.load(open(f)) if os.path.exists(f) else {}
s["LicenseServer"] = "http://127.0.0.1:" + sys.argv[1]
json.dump(s, open(f, "w"), indent=2)
PY
out/app/TelviRix
