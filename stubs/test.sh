#!/usr/bin/env bash
# Builds everything and runs every test: under Mono, on an X display (Xvfb when DISPLAY is unset),
# with HOME in a temporary folder and the stand-ins on.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
source "$top/stubs/env.sh"
dotnet build "$top/SolneNix.slnx"
export NUGET_PACKAGES=${NUGET_PACKAGES:-$HOME/.nuget/packages} DOTNET_CLI_HOME=$HOME
tmp=$(mktemp -d)
pids=()
trap 'kill "${pids[@]}" 2>/dev/null; rm -rf "$tmp"' EXIT
if [ -z "${DISPLAY:-}" ]; then
  n=57; while [ -e /tmp/.X$n-lock ]; do n=$((n + 1)); done
  Xvfb :$n -screen 0 1280x1024x24 -nolisten tcp >/dev/null 2>&1 & pids+=($!)
  export DISPLAY=:$n
  sleep 1
fi
export HOME=$tmp WINSTUB_SUBST=$tmp/subst LD_PRELOAD=$WINSTUB_PRELOAD
dotnet test "$top/SolneNix.slnx" --no-build "$@"
