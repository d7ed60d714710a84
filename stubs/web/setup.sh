#!/usr/bin/env bash
# Sets up the web-service stand-in (needs root): a throwaway local CA and a server certificate for its hosts, trusted by
# the system and by Mono (cert-sync); the hosts mapped to 127.0.0.1 in /etc/hosts; server.py started on 127.0.0.1:443.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
state=${BELTEREL_STUBS_STATE:-$HOME/.local/share/belterel-stubs}
hosts="pool.kryptex.com blockbook.pearlresearch.ai blockbook.testnet.pearlresearch.ai explorer.pearlresearch.ai pro-api.coinmarketcap.com belterel.com reports.example"
mkdir -p "$state"; cd "$state"
if [ ! -f server.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Belterel stand-in CA" -keyout ca-key.pem -out ca.pem 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=belterel-stand-in" -keyout server-key.pem -out server.csr 2>/dev/null
  echo "subjectAltName=$(for h in $hosts; do printf 'DNS:%s,' "$h"; done | sed 's/,$//')" > san.ext
  openssl x509 -req -in server.csr -CA ca.pem -CAkey ca-key.pem -CAcreateserial -days 30 -extfile san.ext -out server.pem 2>/dev/null
  openssl genrsa -out update-key.pem 3072 2>/dev/null
fi
cp ca.pem /usr/local/share/ca-certificates/belterel-stand-in.crt
update-ca-certificates >/dev/null 2>&1
cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
for h in $hosts; do grep -q " $h\$" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts; done
pkill -f "$here/server.py" || true
nohup python3 "$here/server.py" > "$state/server.log" 2>&1 &
sleep 1
