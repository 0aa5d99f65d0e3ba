#!/usr/bin/env bash
# Builds everything and runs every test (the README's test command).
set -euo pipefail
cd "$(dirname "$0")"
# the tests call the shop stand-in over HTTPS: its self-signed certificate is trusted for this run only
SSL_CERT_DIR="/etc/ssl/certs:$(bash stubs/WooCommerce/make-cert.sh)"
export SSL_CERT_DIR
dotnet test WooCommerceMigrationToolkit.sln
