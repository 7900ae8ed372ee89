#!/usr/bin/env bash
# Host example for ZenroRex (stubs/ZenroRexHost): builds, then runs the given command file,
# the example stubs/ZenroRexHost/przyklad.txt by default, or "-" for commands typed on stdin.
set -euo pipefail
# plik podany wzgledem katalogu wywolujacego
PLIK=${1:-}
case "$PLIK" in ""|-|/*) ;; *) PLIK="$PWD/$PLIK" ;; esac
cd "$(dirname "$0")"
dotnet build stubs/ZenroRexHost -c Release -nologo -v q >/dev/null
dotnet build ZenroRex -c Release -nologo -v q >/dev/null
dotnet stubs/ZenroRexHost/bin/Release/net10.0/ZenroRexHost.dll ZenroRex/bin/Release/net10.0/ZenroRex.dll "${PLIK:-stubs/ZenroRexHost/przyklad.txt}"
