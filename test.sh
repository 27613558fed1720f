#!/usr/bin/env bash
# Builds the library, the stand-ins and the tests, and runs the tests under Mono on socat pty pairs.
set -e
cd "$(dirname "$0")"
[ -f stubs/ttyshim.so ] || gcc -shared -fPIC -o stubs/ttyshim.so stubs/ttyshim.c -ldl
LD_PRELOAD=$PWD/stubs/ttyshim.so MONO_IOMAP=all dotnet test tests "$@"
