#!/usr/bin/env bash
# Builds everything and runs every test (the README's test command).
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/WooCommerce/make-cert.sh >/dev/null
export SSL_CERT_DIR="/etc/ssl/certs:$PWD/stubs/WooCommerce/.cert"
dotnet test WooCommerceMigrationToolkit.sln
