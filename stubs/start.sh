#!/usr/bin/env bash
# Starts SolneNix here: builds, runs the drive service stand-in on 127.0.0.1:${SOLNENIX_PORT:-5080},
# points the app at it and runs `mono SolneNix.exe` on this display, passing the arguments on
# (--portable, --uninstall, --quiet). Without arguments the first start installs into
# ~/.local/share/Programs/SolneNix and starts the installed copy, as on Windows.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
source "$top/stubs/env.sh"
dotnet build "$top/SolneNix.slnx" >/dev/null
port=${SOLNENIX_PORT:-5080}
mono "$top/stubs/DriveServer/bin/Debug/net48/DriveServer.exe" "$port" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
export SOLNENIX_SERVER=http://127.0.0.1:$port
echo "Allow the sign-in code at http://127.0.0.1:$port/app/desktop"
LD_PRELOAD=$WINSTUB_PRELOAD mono "$top/SolneNix.App/bin/Debug/net48/SolneNix.exe" "$@"
# The first start hands over to the installed copy and returns: the stand-in stays while it runs.
while pgrep -f "Programs/SolneNix/SolneNix.exe" >/dev/null; do sleep 2; done
