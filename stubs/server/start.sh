#!/bin/sh
# Starts the stand-in update and licence server (server.py) on 127.0.0.1:443 in the background.
# Usage: stubs/server/start.sh FOLDER   (FOLDER holds paversion.json and the setup file)
# The first start makes a local CA and a certificate for the three names, adds the CA with
# update-ca-certificates (Mono trusts it then) and points the names at 127.0.0.1 in /etc/hosts.
set -e
here=$(cd "$(dirname "$0")" && pwd)
folder=${1:?usage: start.sh FOLDER}
state=/var/lib/evrilio-stub-server
mkdir -p "$state" "$folder"
names="updates.example licensing.example license.example"
if [ ! -f "$state/server.key" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=EvriLio stand-in CA" \
        -keyout "$state/ca.key" -out "$state/ca.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=updates.example" \
        -keyout "$state/server.key" -out "$state/server.csr" 2>/dev/null
    printf 'subjectAltName=DNS:updates.example,DNS:licensing.example,DNS:license.example\n' > "$state/san.ext"
    openssl x509 -req -in "$state/server.csr" -CA "$state/ca.crt" -CAkey "$state/ca.key" \
        -CAcreateserial -days 365 -extfile "$state/san.ext" -out "$state/server.crt" 2>/dev/null
    cp "$state/ca.crt" /usr/local/share/ca-certificates/evrilio-stub-ca.crt
    update-ca-certificates >/dev/null 2>&1
fi
for name in $names; do
    grep -q " $name\$" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
done
"$here/stop.sh"
nohup python3 -u "$here/server.py" "$folder" "$state/server.crt" "$state/server.key" > "$state/server.log" 2>&1 &
echo $! > "$state/server.pid"
for i in 1 2 3 4 5 6 7 8 9 10; do
    curl -s -o /dev/null https://updates.example/ && exit 0
    sleep 0.5
done
echo "stand-in server did not start: see $state/server.log" >&2
exit 1
