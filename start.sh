#!/usr/bin/env bash
# Starts the device stand-ins of stubs/ in a fresh folder, runs the example against their two ports, then stops them.
# Usage: ./start.sh [hWnd PrintText1 PrintText2 PrintText3 wb_Text true|false]
set -e
[ $# -gt 0 ] || set -- 1234 Seoul-Busan 2026-12-13 Seat-12A 140326123015053016301101 false
cd "$(dirname "$0")"
[ -f stubs/ttyshim.so ] || gcc -shared -fPIC -o stubs/ttyshim.so stubs/ttyshim.c -ldl
dotnet build example -v q -nologo > /dev/null
export LD_PRELOAD=$PWD/stubs/ttyshim.so MONO_IOMAP=all
dir=$(mktemp -d)
setsid mono stubs/bin/Debug/net48/Stubs.exe "$dir" & stubs=$!
trap 'kill -- -$stubs; rm -rf "$dir"' EXIT
while [ ! -e "$dir/rf.dev" ]; do sleep 0.1; done
sleep 0.5
mono example/bin/Debug/net48/Example.exe "$dir/plc" "$dir/rf" "$@"
