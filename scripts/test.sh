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
# Each test site's application domain lives for the whole run, and Mono's ASP.NET watches its bin,
# App_Code, Global.asax and web.config with inotify instances of their own: a run needs more than
# Linux's default of 128 a user. A site that starts when none is left never answers its request.
limit=/proc/sys/fs/inotify/max_user_instances
[ "$(cat "$limit")" -ge 1024 ] || echo 1024 > "$limit" || echo "could not raise $limit: site tests may time out" >&2
bash scripts/mariadb.sh
dotnet restore Torrinex.sln
rm -rf TestResults
MONO_IOMAP=all dotnet test Torrinex.sln --no-restore --logger "trx;LogFileName=results.trx" --results-directory TestResults
