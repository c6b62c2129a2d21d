#!/usr/bin/env bash
# Starts stubs/OutsideServices, then the FComm server with its outside traffic sent through it
# (HTTPS_PROXY, NO_PROXY, SSL_CERT_FILE) and the settings-based addresses pointed at it.
# Usage: stubs/start-server.sh [STAND-IN FOLDER]   (build first: dotnet build FComm.sln)
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
dir=${1:-$(mktemp -d)}
rm -f "$dir/ports.json"
dotnet "$root/stubs/OutsideServices/bin/Debug/net10.0/OutsideServices.dll" --dir "$dir" &
stub=$!
trap 'kill $stub 2>/dev/null' EXIT
while [ ! -f "$dir/ports.json" ]; do sleep 0.2; done
port() { python3 -c "import json,sys; print(json.load(open('$dir/ports.json'))['$1'])"; }
http=$(port httpPort)
data="${XDG_DATA_HOME:-$HOME/.local/share}/VELRONIX software/fcomm"
mkdir -p "$data"
[ -f "$data/server-config.json" ] || cat > "$data/server-config.json" <<JSON
{"Update":{"ManifestUrl":"http://127.0.0.1:$http/fcomm"},
 "VzpAis":{"GatewayUrl":"http://127.0.0.1:$http/vzp/kom_brana.phtml","PortalSignPemUrl":"http://127.0.0.1:$http/vzp/portal_sign.pem"}}
JSON
PATH="$root/stubs:$root/.tools:$PATH" HTTPS_PROXY="http://127.0.0.1:$(port proxyPort)" NO_PROXY=localhost,127.0.0.1 SSL_CERT_FILE="$dir/ca.pem" \
  dotnet "$root/FComm/bin/Debug/net10.0/FComm.dll"
