#!/usr/bin/env bash
# Builds the program and its tests, then runs every test under Mono on a virtual X display.
set -eu
cd "$(dirname "$0")"
dotnet build Muxer.Tests.csproj -c Release -nologo -v q
packages=$(dotnet nuget locals global-packages --list | sed 's/^[^:]*: *//')
export MONO_IOMAP=all
set +e
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" bin/Release/net48/Muxer.Tests.dll -noshadow -parallel none "$@" | tee bin/tests.log
rc=${PIPESTATUS[0]}
set -e
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' bin/tests.log | tail -n 1)
if [ -n "$summary" ]; then
  set -- $(echo "$summary" | tr -dc '0-9 ')
  echo "$(( $1 - $2 - $3 - $4 )) passed, $(( $2 + $3 )) failed, $4 skipped"
fi
exit "$rc"
