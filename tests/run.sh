#!/usr/bin/env bash
# Builds the program and its tests and runs them under Mono with the stand-ins of stubs/.
# The junk-cleaning tests clean the process temp folder, so the run gets a temp folder of its own.
set -e
cd "$(dirname "$0")/.."
. stubs/env.sh
export TMPDIR="$(mktemp -d)"
trap 'rm -rf "$TMPDIR"' EXIT
# One CPU: Mono's registry loses values that threads read at once (the scan's parallel tasks).
taskset -c 0 dotnet test tests/PelviMex.Tests "$@"
