#!/usr/bin/env bash
# Starts the CDN stand-in on the sample (or on the folder CDN) and the loader example in a fresh
# persistent data folder (or in DATA, to start again on the same one). Arguments go to the example.
set -euo pipefail
cd "$(dirname "$0")/.."
port=${PORT:-8380}
dotnet build example/Example.csproj -nologo -v q >/dev/null
cdn=${CDN:-example/sample/cdn}
bash stubs/cdn.sh start "$cdn" "$port"
trap 'bash stubs/cdn.sh stop "$cdn" "$port"' EXIT
data=${DATA:-$(mktemp -d)}
echo "persistent data: $data"
mono example/bin/Debug/net48/Example.exe --data "$data" --cdn "http://127.0.0.1:$port" "$@"
