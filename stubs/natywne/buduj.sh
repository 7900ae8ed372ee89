#!/usr/bin/env bash
# Builds the native stand-ins (stubs/natywne) with gcc into stubs/natywne/bin:
# libkernel32.so, pyloader.grx and pyloader3_11.dll (the same source, each with its file name as soname).
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -O1 -o bin/libkernel32.so kernel32.c -ldl
for n in pyloader.grx pyloader3_11.dll; do
    gcc -shared -fPIC -O1 -I/usr/include/python3.11 -Wl,-soname,$n -o bin/$n pyloader.c -lpython3.11
done
# beside the host program (libkernel32.so also beside GsaiStart.dll); for the tests beside their
# host too, with pyloader.grx apart in natywne/ (a test loads it when it wants it in the process)
R=../..
for d in $R/stubs/GscadHost/bin/Release/net48 $R/GsaiStart/bin/Release/net48 $R/tests/Wtyczki.Tests/bin/Release/net48; do
    [ -d $d ] && cp bin/libkernel32.so $d/
done
[ -d $R/stubs/GscadHost/bin/Release/net48 ] && cp bin/pyloader.grx bin/pyloader3_11.dll $R/stubs/GscadHost/bin/Release/net48/
if [ -d $R/tests/Wtyczki.Tests/bin/Release/net48 ]; then
    mkdir -p $R/tests/Wtyczki.Tests/bin/Release/net48/natywne
    cp bin/pyloader.grx bin/pyloader3_11.dll $R/tests/Wtyczki.Tests/bin/Release/net48/natywne/
fi
