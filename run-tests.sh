#!/usr/bin/env bash
# Builds the program and runs all tests under Mono; ends with the line 'N passed, N failed'.
set -uo pipefail
cd "$(dirname "$0")"
# The MINI-T400ME stand-in runs on a pty; Mono opens it as a serial port only with this helper preloaded.
gcc -shared -fPIC -O2 -o stubs/minit400/ptyshim.so stubs/minit400/ptyshim.c -ldl || { echo "ptyshim build failed"; echo "0 passed, 1 failed"; exit 1; }
export LD_PRELOAD="$PWD/stubs/minit400/ptyshim.so${LD_PRELOAD:+:$LD_PRELOAD}"
log=$(mktemp)
dotnet test NorvaFen.sln -c Release --disable-build-servers --logger "console;verbosity=normal" 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
passed=$(grep -Eo 'Passed: +[0-9]+' "$log" | grep -Eo '[0-9]+' | awk '{s+=$1} END{print s+0}')
failed=$(grep -Eo 'Failed: +[0-9]+' "$log" | grep -Eo '[0-9]+' | awk '{s+=$1} END{print s+0}')
rm -f "$log"
if [ "$rc" -ne 0 ] && [ "$failed" -eq 0 ]; then failed=1; fi
echo "$passed passed, $failed failed"
exit "$rc"
