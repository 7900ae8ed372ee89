#!/usr/bin/env bash
# Start: buduje (gdy trzeba) i otwiera program CAD w zastepstwie (stubs/GscadHost) z wczytanymi
# GsaiStart i MelmeLin. Bez ekranu: xvfb-run -a ./start.sh
set -euo pipefail
cd "$(dirname "$0")"
BIN=Release
[ -f stubs/GscadHost/bin/$BIN/net48/GscadHost.exe ] && [ -f 002_MelmeLin/bin/$BIN/net48/MelmeLin.dll ] \
    && [ -f 001_GsaiStart/bin/$BIN/net48/GsaiStart.dll ] \
    || dotnet build Pluginy.sln -c $BIN -nologo -v q
# logi wtyczek: na Linuksie katalog o doslownej nazwie w katalogu roboczym
mkdir -p 'C:\Users\Public\gs-ai'
exec mono stubs/GscadHost/bin/$BIN/net48/GscadHost.exe \
    001_GsaiStart/bin/$BIN/net48/GsaiStart.dll 002_MelmeLin/bin/$BIN/net48/MelmeLin.dll
