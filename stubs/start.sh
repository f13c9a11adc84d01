#!/bin/bash
# Starts QuellenHelfer under Mono on the current DISPLAY, with the stand-in for the Windows
# desktop; builds the stand-in and the program first when missing.
set -e
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
bash "$root/stubs/build.sh"
exe="$root/src/bin/Debug/net48/QuellenHelfer.exe"
[ -f "$exe" ] || dotnet build "$root/src/QuellenHelfer.csproj"
export LD_LIBRARY_PATH="$root/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export LD_PRELOAD="$root/stubs/bin/libuser32.so"
exec mono "$exe" "$@"
