#!/bin/sh
# Stand-in for the update server (env cortex-local: https://localhost/download/VERSION/json).
# Makes a self-signed certificate for localhost once and has Mono trust it: as root, it joins the system's
# certificates, which update-ca-certificates hands to cert-sync for Mono's machine store. Then it serves
# FOLDER over HTTPS on port 443 with openssl s_server -WWW: FOLDER/download/VERSION/json answers that URL.
# Usage: update-server.sh FOLDER
set -e
cd "$1"
keys=/var/lib/cortex-update-server
if [ ! -f "$keys/cert.pem" ]; then
	mkdir -p "$keys"
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
		-keyout "$keys/key.pem" -out "$keys/cert.pem" 2>/dev/null
	cp "$keys/cert.pem" /usr/local/share/ca-certificates/cortex-update-server.crt
	update-ca-certificates >/dev/null
fi
exec openssl s_server -quiet -accept 443 -WWW -cert "$keys/cert.pem" -key "$keys/key.pem"
