#!/usr/bin/env bash
# Starts LandaNex here (Linux, Mono): builds it, and gives it a display with a
# notification area when there is none. Ctrl+C stops it.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/src/LandaNex.csproj" -v q -nologo >/dev/null
app="$root/src/bin/Debug/net48"

if [ -z "${DISPLAY:-}" ]; then
    exec xvfb-run -a -s "-screen 0 1024x768x24" "$0" "$@"
fi
if ! pgrep -x trayer >/dev/null; then
    trayer --edge bottom --align right --widthtype pixel --width 120 --heighttype pixel --height 40 \
        --transparent false --tint 0x888888 &
    sleep 1
fi
cd "$app"
exec mono LandaNex.exe
