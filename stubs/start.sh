#!/usr/bin/env bash
# Starts LandaNex here (Linux, Mono) with its stand-ins: builds it, starts the backend
# stand-in on 127.0.0.1:54321 (App.config's SupabaseUrl), points the WMI stand-in at its
# inventory, preloads the serial shim, and gives it a display with a notification area when
# there is none. Its working folder is the run folder (/tmp/landanex, or LANDANEX_RUN_DIR),
# where stubs/recorder.py links the recorder's COM port. Ctrl+C stops it.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=${LANDANEX_RUN_DIR:-/tmp/landanex}

if [ -z "${DISPLAY:-}" ]; then
    exec xvfb-run -a -s "-screen 0 1024x768x24" "$0" "$@"
fi

mkdir -p "$run"
dotnet build "$root/src/LandaNex.csproj" -v q -nologo >/dev/null
dotnet build "$root/stubs/BackendStandIn/BackendStandIn.csproj" -v q -nologo >/dev/null
gcc -shared -fPIC -O2 -o "$run/ioctl_shim.so" "$root/stubs/ioctl_shim.c" -ldl

mono "$root/stubs/BackendStandIn/bin/Debug/net48/BackendStandIn.exe" 54321 "$run/backend" &
backend=$!
trap 'kill $backend 2>/dev/null' EXIT

if ! pgrep -x trayer >/dev/null; then
    trayer --edge bottom --align right --widthtype pixel --width 120 --heighttype pixel --height 40 \
        --transparent false --tint 0x888888 &
    sleep 1
fi

cd "$run"
export LANDANEX_WMI_INVENTORY="$run/wmi-inventory.json"
LD_PRELOAD="$run/ioctl_shim.so" mono "$root/src/bin/Debug/net48/LandaNex.exe"
