#!/usr/bin/env bash
# Builds everything, lays the stand-in test certificates next to the program, the tests and the
# services stand-in, then runs the tests under Xvfb. Needs the stand-in database (stubs/db/setup.sh).
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build MilleExtractor.sln
dirs="src/bin/Debug/net48 tests/MilleExtractor.Tests/bin/Debug/net48 stubs/RegionalServices/bin/Debug/net48"
for script in stubs/certs/*.sh; do bash "$script" $dirs; done
xvfb-run -a dotnet test MilleExtractor.sln --no-build
