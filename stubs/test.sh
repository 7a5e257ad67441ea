#!/usr/bin/env bash
# Builds everything (the native stand-ins with gcc, the solution with dotnet) and runs the tests
# under Mono, inside the network namespaces of netns-run.sh and with an Xvfb display; the tests
# move into a new temp directory (tests/Support/WorkDirectory.cs), as the code writes and deletes
# *.log in the current one.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
for mk in stubs/*/Makefile; do [ -f "$mk" ] && make -s -C "$(dirname "$mk")"; done
dotnet build CncSuite.slnx -nologo -v q
export MONO_IOMAP=all
xvfb-run -a "$root/stubs/netns-run.sh" dotnet test "$root/tests/Tests.csproj" --no-build -nologo "$@"
