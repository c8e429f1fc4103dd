#!/usr/bin/env bash
# Starts the stand-in servers of stubs/Server in the background (see README) and waits until they
# answer; stubs/stop.sh ends them. First makes a self-signed certificate for 127.0.0.1 and has this
# machine and Mono trust it, as the EZCloud stand-in speaks HTTPS like the real service.
set -e
SUDO=$([ "$(id -u)" = 0 ] || echo sudo)
cd "$(dirname "$0")/.."
CERT=.stand-in-cert
if [ ! -f $CERT/cert.pem ]; then
  mkdir -p $CERT
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=127.0.0.1" \
    -addext "subjectAltName=IP:127.0.0.1" -keyout $CERT/key.pem -out $CERT/cert.pem 2>/dev/null
fi
TRUSTED=/usr/local/share/ca-certificates/valvotix-stand-in.crt
if ! cmp -s $CERT/cert.pem $TRUSTED; then
  $SUDO cp $CERT/cert.pem $TRUSTED
  $SUDO update-ca-certificates >/dev/null 2>&1
  $SUDO cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1
fi
dotnet build stubs/Server -v q -nologo >/dev/null
cd stubs/Server
nohup dotnet bin/Debug/net10.0/StandIns.dll > ../../.stand-in.log 2>&1 &
echo $! > ../../.stand-in.pid
for i in $(seq 1 60); do
  curl -s -o /dev/null http://127.0.0.1:27900/player.html && exit 0
  sleep 0.5
done
cat ../../.stand-in.log; exit 1
