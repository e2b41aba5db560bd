#!/usr/bin/env bash
# Builds the device stand-in, src, stubs and tests, and runs every test under Mono with the stand-in preloaded.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o stubs/kernel32/libkernel32.so stubs/kernel32/kernel32.c
dotnet build MostraLog.sln
dotnet test tests/MostraLog.Tests --no-build -e LD_PRELOAD="$PWD/stubs/kernel32/libkernel32.so"
