#!/bin/sh
# Builds the virtual camera driver stand-in (from any folder).
# Output: src/native/MelveVo_Camera.dll (the build copies src/native/ beside the exe as native/).
set -e
cd "$(dirname "$0")/../.."
mkdir -p src/native
x86_64-w64-mingw32-gcc -O2 -Wall -shared -static-libgcc \
    -o src/native/MelveVo_Camera.dll stubs/virtual-camera/vcam.c
