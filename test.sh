#!/bin/bash
# Builds everything (program, stand-ins, tests) and runs all tests under Mono.
# The last line is "N passed, N failed".
set -o pipefail
cd "$(dirname "$0")"
bash build.sh || exit 1
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
# Mono opens the GnetPlus stand-in's pseudo-terminal only with this preload library.
preload=$PWD/stubs/gnetplus/libptymodem.so
cd tests/bin
timeout 1800 xvfb-run -a env LD_PRELOAD="$preload" mono "$runner" FensaRix.Selvovan.Reader.Tests.dll -parallel none -noshadow 2>&1 | tee /tmp/sir-test-output.txt
status=$?
summary=$(grep "Total:" /tmp/sir-test-output.txt | tail -1)
total=$(echo "$summary" | sed -E 's/.*Total: ([0-9]+).*/\1/')
failed=$(echo "$summary" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
errors=$(echo "$summary" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
if [ -z "$total" ]; then total=0; failed=0; errors=1; fi
echo "$((total - failed)) passed, $((failed + errors)) failed"
[ "$status" -eq 0 ] && [ "$failed" -eq 0 ] && [ "$errors" -eq 0 ]
