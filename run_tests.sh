#!/usr/bin/env bash
# Builds the program and its tests, then runs the tests under Xvfb with the stand-ins of stubs/;
# installs Mono, Xvfb, gcc and Python 3 first where they are missing.
set -e
cd "$(dirname "$0")"
missing=""
command -v mono >/dev/null || missing="$missing mono-complete"
command -v xvfb-run >/dev/null || missing="$missing xvfb xauth"
command -v gcc >/dev/null || missing="$missing gcc libc6-dev"
command -v python3 >/dev/null || missing="$missing python3"
if [ -n "$missing" ]; then
    apt-get update && apt-get install -y $missing
fi
dotnet build tests
out=$PWD/bin/Debug/net48
cd tests/bin/Debug/net48
MONO_IOMAP=all LD_LIBRARY_PATH=$out LD_PRELOAD=$out/libptyfix.so xvfb-run -a \
    mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" multiple_downloard.Tests.dll
