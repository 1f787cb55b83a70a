#!/usr/bin/env bash
# Builds and starts the program in bin/Debug/net48 (its config.ini and sbl.bin are there), with two
# chip stand-ins of three chips each; type their port paths into the rows. Uses Xvfb when there is
# no display.
set -e
cd "$(dirname "$0")"
dotnet build
out=$PWD/bin/Debug/net48
trap 'kill $(jobs -p) 2>/dev/null' EXIT
for n in 1 2; do
    mkdir -p "$out/chips$n"
    python3 stubs/chip.py "$out/chip$n.tty" 3 "$out/chips$n" &
done
if [ -z "$DISPLAY" ]; then
    Xvfb :99 -screen 0 1024x768x24 &
    export DISPLAY=:99
fi
sleep 1
echo "chip stand-in ports: $out/chip1.tty $out/chip2.tty (finished chips go to $out/chips1 and $out/chips2)"
cd "$out"
MONO_IOMAP=all LD_LIBRARY_PATH=$out LD_PRELOAD=$out/libptyfix.so mono multiple_downloard.exe
