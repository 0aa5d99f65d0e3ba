#!/usr/bin/env bash
# Stand-in for a WooCommerce/WordPress shop: makes its self-signed localhost certificate in .cert/ (git-ignored).
# Callers trust it without touching the system store: SSL_CERT_DIR=/etc/ssl/certs:<this folder>/.cert
set -euo pipefail
dir="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)/.cert"
mkdir -p "$dir"
if [ ! -s "$dir/localhost.key" ] || ! openssl x509 -checkend 86400 -noout -in "$dir/localhost.crt" >/dev/null 2>&1; then
  openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 825 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1,IP:::1" -addext "extendedKeyUsage=serverAuth" \
    -keyout "$dir/localhost.key" -out "$dir/localhost.crt" 2>/dev/null
fi
openssl rehash "$dir" >/dev/null
echo "$dir"
