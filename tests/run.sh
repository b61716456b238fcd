#!/usr/bin/env bash
# Builds the solution and runs every test under Mono and Xvfb, with the stand-ins of stubs/bin first
# on PATH and a throwaway HOME and TMPDIR, so settings, database, registry, the simulator's pipe and the
# stand-ins' logs stay out of the user's.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
dotnet build UpsMonitor.sln -nologo -v q -clp:ErrorsOnly
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
export PATH="$root/stubs/bin:$PATH"
export UPSMONITOR_STUB_DIR=$(mktemp -d)
export HOME="$UPSMONITOR_STUB_DIR/home" TMPDIR="$UPSMONITOR_STUB_DIR/tmp"
unset XDG_CONFIG_HOME XDG_DATA_HOME
mkdir -p "$HOME" "$TMPDIR"
status=0
xvfb-run -a mono "$runner" tests/bin/Debug/net48/UpsMonitor.Tests.dll -parallel none -noshadow | tee "$UPSMONITOR_STUB_DIR/xunit.log" || status=$?
# The plain closing line: "N passed, N failed".
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$UPSMONITOR_STUB_DIR/xunit.log" |
    while read -r total errors failed skipped; do
        echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
    done
exit $status
