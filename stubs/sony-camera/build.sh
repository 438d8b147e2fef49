#!/bin/bash
# Builds the stand-in for Windows Portable Devices with one Sony camera (sony-camera.c) into
# stubs/sony-camera/out/sony-camera.dll. With "register" (WINEPREFIX set) it also registers
# the four WPD classes machine-wide in that Wine prefix; Wine does not read HKCU class keys.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/out"
x86_64-w64-mingw32-gcc -shared -O2 -Wall -o "$here/out/sony-camera.dll" \
    "$here/sony-camera.c" "$here/sony-camera.def" -lole32 -luuid
if [[ ${1:-} == register ]]; then
    : "${WINEPREFIX:?set WINEPREFIX to the Wine prefix to register in}"
    dll=$(winepath -w "$here/out/sony-camera.dll")
    # Device manager, device, values, PROPVARIANT collection (the CLSIDs of src/Camera/Wpd.cs).
    for clsid in 0af10cec-2ecd-4b92-9581-34f6ae0637f3 f7c0039a-4762-488a-b4b3-760ef9a1ba9b \
                 0c15d503-d017-47ce-9016-7b3f978721cc 08a99e2f-6d6d-4b80-af5a-baf2bcbe4cb9; do
        key="HKLM\\Software\\Classes\\CLSID\\{$clsid}\\InprocServer32"
        wine reg add "$key" /ve /d "$dll" /f >/dev/null
        wine reg add "$key" /v ThreadingModel /d Both /f >/dev/null
    done
fi
