#!/usr/bin/env bash
# Stand-in for the product's update and feedback server: points aktualizacje.example at this
# machine and starts (start) or stops (stop) the server. Makes a test CA and a server certificate
# with openssl (in stubs/Aktualizacje/dane, untracked), trusts the CA for Mono (cert-sync --user,
# for the current HOME), adds "127.0.0.1 aktualizacje.example" to /etc/hosts when missing.
# The server's data folder (version.json, test/version.json, uwagi/) is stubs/Aktualizacje/dane/www.
set -euo pipefail
cd "$(dirname "$0")"
D=$PWD/dane
case "${1:-start}" in
stop)
    [ -f "$D/serwer.pid" ] && kill "$(cat "$D/serwer.pid")" 2>/dev/null || true
    rm -f "$D/serwer.pid"
    exit 0 ;;
esac
mkdir -p "$D/certs" "$D/www/test"
C=$D/certs
if [ ! -f "$C/serwer.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=GSAI test CA" \
        -keyout "$C/ca.key" -out "$C/ca.pem" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=aktualizacje.example" \
        -keyout "$C/serwer.key" -out "$C/serwer.csr" 2>/dev/null
    printf 'subjectAltName=DNS:aktualizacje.example\nextendedKeyUsage=serverAuth\n' > "$C/ext.cnf"
    openssl x509 -req -in "$C/serwer.csr" -CA "$C/ca.pem" -CAkey "$C/ca.key" -CAcreateserial \
        -days 3650 -extfile "$C/ext.cnf" -out "$C/serwer.pem" 2>/dev/null
fi
cert-sync --user "$C/ca.pem" >/dev/null
grep -q "aktualizacje.example" /etc/hosts || echo "127.0.0.1 aktualizacje.example" >> /etc/hosts \
    || { echo "serwer.sh: /etc/hosts wymaga roota" >&2; exit 1; }
[ -f bin/Release/net10.0/Aktualizacje.dll ] || dotnet build -c Release -nologo -v q >/dev/null
[ -f "$D/serwer.pid" ] && kill "$(cat "$D/serwer.pid")" 2>/dev/null || true
nohup dotnet bin/Release/net10.0/Aktualizacje.dll "$D/www" "$C/serwer.pem" "$C/serwer.key" > "$D/serwer.log" 2>&1 &
echo $! > "$D/serwer.pid"
for i in $(seq 50); do
    curl -s --cacert "$C/ca.pem" -o /dev/null https://aktualizacje.example/version.json && break
    sleep 0.2
done
