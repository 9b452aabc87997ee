#!/usr/bin/env bash
# Builds everything, lays the stand-in test certificates next to the program, the tests and the
# services stand-in, reloads the stand-in database's demo data (stubs/db/setup.sh, as root), then
# runs the tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build MilleExtractor.sln
dirs="src/bin/Debug/net48 tests/MilleExtractor.Tests/bin/Debug/net48 stubs/RegionalServices/bin/Debug/net48"
for script in stubs/certs/*.sh; do bash "$script" $dirs; done
bash stubs/db/setup.sh
xvfb-run -a dotnet test MilleExtractor.sln --no-build
