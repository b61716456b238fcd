#!/usr/bin/env bash
# Starts the UPS simulator (stand-in for the device) and the program with --mock, with the
# stand-ins of stubs/bin first on PATH; under Xvfb when no display is set. Extra arguments (such
# as --tray) go to the program. Simulator lines: echo "utility off" >> "$UPSMONITOR_STUB_DIR/simulator.in"
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
export PATH="$root/stubs/bin:$PATH"
export FONTCONFIG_FILE="$root/stubs/fonts.conf"
export UPSMONITOR_STUB_DIR=${UPSMONITOR_STUB_DIR:-/tmp/upsmonitor-stubs}
mkdir -p "$UPSMONITOR_STUB_DIR"
: > "$UPSMONITOR_STUB_DIR/simulator.in"
tail -f "$UPSMONITOR_STUB_DIR/simulator.in" |
    mono "$root/stubs/UpsSimulator/bin/Debug/net48/UpsSimulator.exe" > "$UPSMONITOR_STUB_DIR/simulator.log" 2>&1 &
trap 'kill $! 2>/dev/null; pkill -f "tail -f $UPSMONITOR_STUB_DIR/simulator.in" || true' EXIT
app=(mono "$root/src/bin/Debug/net48/IDEAL PowerLink.Gui.exe" --mock "$@")
if [ -n "${DISPLAY:-}" ]; then "${app[@]}"; else xvfb-run -a -s "-screen 0 2560x1600x24" "${app[@]}"; fi
