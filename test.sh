#!/usr/bin/env bash
# Buduje rozwiazanie i uruchamia wszystkie testy: net10.0 przez dotnet test, net48 przez
# xunit.console pod Mono i Xvfb. Doinstalowuje brakujace pakiety Debiana.
set -euo pipefail
cd "$(dirname "$0")"

brak=""
for p in mono-complete libgdiplus xvfb xauth gcc python3.11-dev openssl curl; do
    dpkg -s "$p" >/dev/null 2>&1 || brak="$brak $p"
done
if [ -n "$brak" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $brak >/dev/null
fi

dotnet build Pluginy.sln -c Release -nologo -v q
stubs/natywne/buduj.sh

wynik=0
# net10.0
for p in tests/ZenroRex.Tests; do
    dotnet test "$p" -c Release --no-build -nologo || wynik=1
done

# net48 pod Mono: tymczasowy HOME (rejestr Mono, LocalApplicationData) i katalog roboczy na logi
PAKIETY=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
RUNNER="$PAKIETY/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
for dll in "$PWD/tests/Wtyczki.Tests/bin/Release/net48/Wtyczki.Tests.dll"; do
    [ -f "$dll" ] || { echo "brak zestawu testow: $dll"; wynik=1; continue; }
    TMP=$(mktemp -d)
    SERWER="$PWD/stubs/Aktualizacje/serwer.sh"
    # serwer aktualizacji w zastepstwie; CA zaufane dla Mono w tymczasowym HOME
    HOME="$TMP" stubs/Aktualizacje/serwer.sh start
    (cd "$TMP" && HOME="$TMP" XDG_DATA_HOME="$TMP/dane" GSAI_SERWER="$SERWER" \
        xvfb-run -a -s "-screen 0 1600x1000x24" mono "$RUNNER" "$dll" -noshadow -noappdomain) || wynik=1
    HOME="$TMP" stubs/Aktualizacje/serwer.sh stop
done
exit $wynik
