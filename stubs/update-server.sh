#!/bin/sh
# Stand-in for the update server (env cortex-local: https://localhost/download/VERSION/json).
# Makes a self-signed certificate for localhost once, has Mono trust it (cert-sync into the machine
# store, as root; one only, as Mono may pick any certificate of that name) and serves FOLDER
# over HTTPS on port 443 with openssl s_server -WWW: FOLDER/download/VERSION/json answers that URL. Usage: update-server.sh FOLDER
set -e
cd "$1"
keys=/var/lib/cortex-update-server
if [ ! -f "$keys/cert.pem" ]; then
	mkdir -p "$keys"
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
		-keyout "$keys/key.pem" -out "$keys/cert.pem" 2>/dev/null
	cert-sync --quiet "$keys/cert.pem"
fi
exec openssl s_server -quiet -accept 443 -WWW -cert "$keys/cert.pem" -key "$keys/key.pem"
