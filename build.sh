#!/usr/bin/env bash
# Builds the launcher and the stand-ins in stubs/, then runs the tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p stubs/bin
gcc -shared -fPIC -O2 -Wall -o stubs/bin/libkernel32.so stubs/kernel32.c
for name in TORTABEX_RETAIL TORTABEX_MANAGE; do mcs -nologo -out:"stubs/bin/$name.exe" stubs/App.cs; done
dotnet build src/TortaBex.csproj
MONO_IOMAP=all LD_PRELOAD="$PWD/stubs/bin/libkernel32.so" PATH="$PWD/stubs:$PATH" \
    xvfb-run -a dotnet test tests/TortaBex.Tests.csproj
