#!/bin/bash
# MelveVo on Linux: builds the Windows program and runs it under Wine on an Xvfb display, with the
# stand-ins from stubs/ in place of the devices, the driver and the AI models.
#   bash run.sh test                       install what is needed, build, run every test
#   bash run.sh start [--tray] [--headless] [--no-usb] [--uninstall]
set -uo pipefail
cd "$(dirname "$0")"
what=${1:-}; shift || true

# Debian packages: Wine and a virtual display, mingw-w64 for the C stand-ins, onnx for the models.
packages=(wine64 xvfb xauth gcc-mingw-w64-x86-64 python3-onnx)
missing=()
for p in "${packages[@]}"; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
if ((${#missing[@]})); then
  sudo=$([ "$(id -u)" = 0 ] || echo sudo)
  $sudo apt-get update -q && DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -q "${missing[@]}" || exit 1
fi

# The stand-ins: the driver DLL into src/native, the models into src/models (copied beside the exe),
# the Sony camera's COM DLL into stubs/sony-camera/out.
for s in stubs/*/build.sh; do bash "$s" || { echo "failed: $s"; exit 1; }; done

# A Wine prefix with fonts that have the Arabic letters the screens and tray use, and the Sony
# camera stand-in registered where COM looks for it.
prefix() {
  # .NET's W^X double mapping of code memory crashes under Wine 8 after a minute or two
  # ("Internal CLR error" while freeing dynamic methods); Windows needs no such setting.
  export WINEPREFIX=$1 WINEDEBUG=-all DOTNET_EnableWriteXorExecute=0
  if [ ! -f "$WINEPREFIX/system.reg" ]; then
    mkdir -p "$WINEPREFIX" && wineboot -i >/dev/null 2>&1
    for f in "Segoe UI" "Microsoft Sans Serif" "Arial" "Tahoma"; do
      wine reg add 'HKCU\Software\Wine\Fonts\Replacements' /v "$f" /t REG_SZ /d "DejaVu Sans" /f >/dev/null 2>&1
    done
  fi
  bash stubs/sony-camera/build.sh register
}

case $what in
test)
  out=tests/MelveVo.Tests/bin/Release/net10.0-windows/win-x64/publish
  dotnet publish tests/MelveVo.Tests/MelveVo.Tests.csproj -c Release -v q -nologo || exit 1
  prefix "$(mktemp -d)/wine"
  log=$(mktemp)
  # The wineserver the setup started has no display; the program's must start with Xvfb's.
  wineserver -w
  # A test run that hangs is ended rather than left to block CI.
  timeout 1800 xvfb-run -a wine "$out/MelveVo.Tests.exe" > "$log" 2>&1
  rc=$?
  cat "$log"
  wineserver -k 2>/dev/null
  sum=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*, Not Run: [0-9]*' "$log" | tail -1)
  read -r total errors failed skipped notrun <<< "$(echo "$sum" | grep -o '[0-9]\+' | xargs)"
  echo "$(( ${total:-0} - ${errors:-0} - ${failed:-0} - ${skipped:-0} - ${notrun:-0} )) passed, $(( ${failed:-0} + ${errors:-0} )) failed"
  [ -n "$sum" ] && exit $rc || exit 1
  ;;
start)
  out=src/bin/Release/net10.0-windows/win-x64/publish
  dotnet publish src/MelveVo.csproj -c Release -v q -nologo || exit 1
  home=${MELVEVO_HOME:-$HOME/melvevo}
  mkdir -p "$home/capture" "$home/sony"
  prefix "$home/wine"
  # The stand-ins' inputs and the virtual camera's viewer file, as Windows paths.
  export MELVEVO_CAPTURE_DIR=$(winepath -w "${MELVEVO_CAPTURE_DIR:-$home/capture}")
  export MELVEVO_SONY_DIR=$(winepath -w "${MELVEVO_SONY_DIR:-$home/sony}")
  export MELVEVO_VCAM_BMP=$(winepath -w "${MELVEVO_VCAM_BMP:-$home/camera.bmp}")
  echo "MelveVo: http://localhost:5270 (log: $home/melvevo.log)"
  wineserver -w
  if [ -n "${DISPLAY:-}" ]; then wine "$out/MelveVo.exe" "$@" > "$home/melvevo.log" 2>&1
  else xvfb-run -a wine "$out/MelveVo.exe" "$@" > "$home/melvevo.log" 2>&1; fi
  ;;
*) sed -n 2,5p "$0"; exit 2 ;;
esac
