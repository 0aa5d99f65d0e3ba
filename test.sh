#!/usr/bin/env bash
# Builds everything and runs every test (the README's test command).
set -euo pipefail
cd "$(dirname "$0")"
dotnet test WooCommerceMigrationToolkit.sln
