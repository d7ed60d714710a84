#!/usr/bin/env bash
# Builds Belterel and starts it with the stand-ins of stubs/ (see README). Under Xvfb when there is no display.
set -eu
cd "$(dirname "$0")"
dotnet build PearlMiningControl/PearlMiningControl.csproj -nologo -v q
app=PearlMiningControl/bin/Debug/net48
export PATH="$PWD/stubs/bin:$PATH"
ln -sf "$PWD/stubs/pearl-wallet.py" "$app/pearl-wallet.exe"
if [ "$(id -u)" = 0 ]; then bash stubs/web/setup.sh; else echo "Run as root once for the web-service stand-in (stubs/web/setup.sh)."; fi
if [ -z "${DISPLAY:-}" ]; then exec xvfb-run -a -s "-screen 0 1400x1000x24" mono "$app/Pearl Mining Control.exe"; fi
exec mono "$app/Pearl Mining Control.exe"
