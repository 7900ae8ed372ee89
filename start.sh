#!/usr/bin/env bash
# Start: buduje (gdy trzeba) i otwiera program CAD w zastepstwie (stubs/GscadHost) z wczytanymi
# GsaiStart i MelmeLin. Bez ekranu: xvfb-run -a ./start.sh
set -euo pipefail
cd "$(dirname "$0")"
BIN=Release
dotnet build Pluginy.sln -c $BIN -nologo -v q >/dev/null
# logi wtyczek: na Linuksie katalog o doslownej nazwie w katalogu roboczym
mkdir -p 'C:\Users\Public\gs-ai'
# --przyklad: dane przykladowe (narzedzia, banery, changelog, profil .gws) zamiast danych uzytkownika
if [ "${1:-}" = "--przyklad" ]; then
    P="$PWD/stubs/GscadHost/przyklad"
    export XDG_DATA_HOME="$P/dane" GSCAD_ROAMABLEROOTPREFIX="$P/roaming" GSCAD_CPROFILE=Przyklad
fi
exec mono stubs/GscadHost/bin/$BIN/net48/GscadHost.exe \
    001_GsaiStart/bin/$BIN/net48/GsaiStart.dll 002_MelmeLin/bin/$BIN/net48/MelmeLin.dll
