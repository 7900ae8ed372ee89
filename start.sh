#!/usr/bin/env bash
# Start: buduje (gdy trzeba) i otwiera program CAD w zastepstwie (stubs/GscadHost) z wczytanymi
# GsaiStart i MelmeLin. Bez ekranu: xvfb-run -a ./start.sh
set -euo pipefail
cd "$(dirname "$0")"
BIN=Release
dotnet build Pluginy.sln -c $BIN -nologo -v q >/dev/null
stubs/natywne/buduj.sh
# logi wtyczek: na Linuksie katalog o doslownej nazwie w katalogu roboczym
mkdir -p 'C:\Users\Public\gs-ai'
# --przyklad: dane przykladowe (narzedzia, banery, changelog, profil .gws) zamiast danych uzytkownika
if [ "${1:-}" = "--przyklad" ]; then
    P="$PWD/stubs/GscadHost/przyklad"
    export XDG_DATA_HOME="$P/dane" GSCAD_ROAMABLEROOTPREFIX="$P/roaming" GSCAD_CPROFILE=Przyklad
    # skrypty startowe profilu Przyklad (rejestr Mono: jeden values.xml na klucz)
    K="$HOME/.mono/registry/CurrentUser/software/gstarsoft/gstarcad/r27/zastepstwo/profiles/przyklad/dialogs/appload/startup"
    mkdir -p "$K"
    printf '<values>\n<value name="1Startup"\ntype="string">%s</value>\n<value name="2Startup"\ntype="string">%s</value>\n</values>\n' \
        "$P/skrypty/GSAI_LOADER.py" "$P/skrypty/narzedzia.py" > "$K/values.xml"
fi
# serwer aktualizacji i uwag w zastepstwie (aktualizacje.example -> 127.0.0.1); dane: stubs/Aktualizacje/dane/www
if [ "${1:-}" = "--przyklad" ] && [ ! -f stubs/Aktualizacje/dane/www/version.json ]; then
    mkdir -p stubs/Aktualizacje/dane/www && echo '{ "epoka": 101 }' > stubs/Aktualizacje/dane/www/version.json
fi
stubs/Aktualizacje/serwer.sh start || echo "serwer aktualizacji nie wystartowal (root: /etc/hosts, port 443) - lampka bedzie Offline"
trap 'stubs/Aktualizacje/serwer.sh stop' EXIT
mono stubs/GscadHost/bin/$BIN/net48/GscadHost.exe \
    GsaiStart/bin/$BIN/net48/GsaiStart.dll MelmeLin/bin/$BIN/net48/MelmeLin.dll
