#!/usr/bin/env bash
# Builds both programs and the tests, then runs the tests under Mono and Xvfb.
set -eu
cd "$(dirname "$0")"
dotnet build Belterel.sln -nologo -v q
export XDG_DATA_HOME="$(mktemp -d)" XDG_CONFIG_HOME="$(mktemp -d)"
runner="$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3" -name xunit.console.exe -path '*net472*' | head -n 1)"
log="$(mktemp)"
set +e
xvfb-run -a mono "$runner" tests/Belterel.Tests/bin/Debug/net48/Belterel.Tests.dll -parallel none > "$log" 2>&1
status=$?
set -e
cat "$log"
awk '/Total:/{gsub(",","");for(i=1;i<=NF;i++){if($i=="Total:")t=$(i+1);if($i=="Failed:")f=$(i+1);if($i=="Errors:")e=$(i+1)}} END{print "tests: " t-f-e " passed, " f+e " failed"}' "$log"
exit $status
