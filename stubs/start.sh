#!/usr/bin/env bash
# Starts Dalsavan with its stand-ins: builds and starts stubs/Dalsavan.Stubs on 127.0.0.1, puts
# stubs/bin first on PATH, points every DALSAVAN_* setting at the stand-in and runs the Desktop
# (under xvfb-run when there is no display). Arguments go to the program. The stand-in stops on exit.
set -euo pipefail
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
port="${DALSAVAN_STUB_PORT:-5080}"
url="http://127.0.0.1:$port"

export DALSAVAN_DATA_DIR="$(realpath -m "${DALSAVAN_DATA_DIR:-$root/.dalsavan-data}")"
mkdir -p "$DALSAVAN_DATA_DIR"

dotnet build "$root/stubs/Dalsavan.Stubs" --nologo -v q
dotnet "$root/stubs/Dalsavan.Stubs/bin/Debug/net10.0/Dalsavan.Stubs.dll" \
    --urls "$url" --data-dir "$DALSAVAN_DATA_DIR/stubs" >"$DALSAVAN_DATA_DIR/stubs.log" 2>&1 &
stub_pid=$!
trap 'kill "$stub_pid" 2>/dev/null || true; wait "$stub_pid" 2>/dev/null || true' EXIT

for _ in $(seq 1 60); do
    kill -0 "$stub_pid" 2>/dev/null || { echo "stand-in server stopped, see $DALSAVAN_DATA_DIR/stubs.log" >&2; exit 1; }
    (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
    sleep 0.5
done
(exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null || { echo "stand-in server did not answer on $url" >&2; exit 1; }

export PATH="$root/stubs/bin:$PATH"
export DALSAVAN_API_URL="$url"
export DALSAVAN_GOG_URL="$url/gog"
export DALSAVAN_STEAM_STORE_URL="$url/steam-store"
export DALSAVAN_HLTB_URL="$url/hltb"

runner=()
[ -n "${DISPLAY:-}" ] || runner=(xvfb-run -a)
"${runner[@]}" dotnet run --project "$root/src/Dalsavan.Desktop" -- "$@"
