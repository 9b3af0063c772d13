#!/usr/bin/env bash
# Runs the tray under Wine, the stand-in for Windows on this machine: installs Wine and a Windows
# Node.js when missing, publishes the tray for Windows into out/, and starts it with
# stubs/connector-server.js as its server. The console stands in for the tray icon and its menu.
# Usage: bash stubs/run-tray.sh [port]   (default 47800)
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
top=$(dirname "$stubs")
port=${1:-47800}
case $(uname -m) in
  aarch64 | arm64) arch=arm64 ;;
  *) arch=x64 ;;
esac
rid=win-$arch

if ! command -v wine >/dev/null; then
  apt-get update
  apt-get install -y --no-install-recommends wine64 wine
fi

# Node 20 for Windows: the tray starts Windows programs only.
node_exe=$stubs/node_modules/node-win-$arch/bin/node.exe
if [[ ! -f $node_exe ]]; then
  # --force: npm refuses a package for another platform otherwise.
  npm install --prefix "$stubs" --no-save --force "node-win-$arch@20"
fi

# Published again only when a source file is newer, so a second start exits at once.
exe=$top/out/$rid/ObteZa.Tray.exe
if [[ ! -f $exe || -n $(find "$top/src" -newer "$exe" -type f \( -name '*.cs' -o -name '*.csproj' \)) ]]; then
  dotnet publish "$top/src" -c Release -r "$rid" --self-contained -o "$top/out/$rid"
fi

export WINEPREFIX=$top/out/wineprefix WINEDEBUG=-all
# Node 20 refuses Wine's default Windows 7.
if [[ ! -d $WINEPREFIX ]]; then
  wine winecfg -v win10
fi

state=$top/out/state
mkdir -p "$state"
if [[ ! -f $state/connector-status.json ]]; then
  echo '{ "state": "RUNNING" }' > "$state/connector-status.json"
fi
OBTEZA_STATE_ROOT=$(winepath -w "$state")
export OBTEZA_STATE_ROOT

exec wine "$exe" "$(winepath -w "$node_exe")" "$(winepath -w "$stubs/connector-server.js")" "$port"
