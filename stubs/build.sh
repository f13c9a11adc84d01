#!/bin/bash
# Builds the stand-in for the Windows desktop (user32.c) into stubs/bin: libuser32.so, and the
# same library as libdwmapi.so, libole32.so and liboleaut32.so. Does nothing when up to date.
set -e
cd "$(dirname "${BASH_SOURCE[0]}")"
mkdir -p bin
if [ ! -e bin/libuser32.so ] || [ user32.c -nt bin/libuser32.so ]; then
    gcc -shared -fPIC -O2 -Wall -o bin/libuser32.so user32.c -lX11 -lXtst -lXRes -lpthread
fi
for name in dwmapi ole32 oleaut32; do
    [ -L bin/lib$name.so ] || ln -sf libuser32.so bin/lib$name.so
done
