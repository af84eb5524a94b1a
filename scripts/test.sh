#!/usr/bin/env bash
# Installs what is missing, starts MariaDB, builds and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
missing=""
for package in mono-complete mariadb-server; do
    dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing
fi
bash scripts/mariadb.sh
dotnet restore Torrinex.sln
rm -rf TestResults
MONO_IOMAP=all dotnet test Torrinex.sln --no-restore --logger "trx;LogFileName=results.trx" --results-directory TestResults
