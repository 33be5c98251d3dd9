#!/usr/bin/env bash
# Starts the built launcher with the given arguments, the way these Linux machines run it: under
# Mono, with MONO_IOMAP=all for its backslash paths, the kernel32 stand-in preloaded, the cmd.exe
# stand-in first on PATH, and under xvfb-run when there is no display. Build first: bash build.sh
here=$(cd "$(dirname "$0")" && pwd)
export MONO_IOMAP=all LD_PRELOAD="$here/bin/libkernel32.so" PATH="$here:$PATH"
exe="$here/../src/bin/Debug/net48/TortaBex.exe"
if [ -z "${DISPLAY:-}" ]; then exec xvfb-run -a mono "$exe" "$@"; fi
exec mono "$exe" "$@"
