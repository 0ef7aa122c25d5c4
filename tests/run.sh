#!/usr/bin/env bash
# Builds the program and its tests and runs them under Mono with the stand-ins of stubs/.
# The junk-cleaning tests clean the process temp folder, so the run gets a temp folder of its own.
set -e
cd "$(dirname "$0")/.."
. stubs/env.sh
export TMPDIR="$(mktemp -d)"
trap 'rm -rf "$TMPDIR"' EXIT
dotnet test tests/PelviMex.Tests "$@"
