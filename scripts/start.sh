#!/usr/bin/env bash
# Starts the example site: installs what is missing, builds, lays the site out in
# .run/site/wwwroot (its own git working tree, with the build in bin), starts MariaDB,
# fastcgi-mono-server4 and nginx as background processes on 127.0.0.1 (pids in .run/*.pid).
#   bash scripts/start.sh            local mode
#   bash scripts/start.sh --remote   remote mode (APPSETTING_WEBSITE_NODE_DEFAULT_VERSION and
#                                    APP_POOL_ID set: the messaging service sends to the queue folder)
# Stop: bash scripts/stop.sh
set -euo pipefail
cd "$(dirname "$0")/.."
root=$(pwd)
run=$root/.run
site=$run/site/wwwroot
port=${PORT:-8080}
fastcgi_port=${FASTCGI_PORT:-9000}

missing=""
for package in mono-complete mariadb-server nginx mono-fastcgi-server4; do
    dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing
fi

bash scripts/stop.sh --site-only
dotnet build Torrinex.sln -v q -nologo
mkdir -p "$site/bin"
cp -r site/. "$site/"
rm -f "$site/nginx.conf.template"
cp Torrinex.CacheHandler.UI/bin/Debug/net48/*.dll "$site/bin/"
if [ ! -d "$site/.git" ]; then
    git init -q "$site"
fi

bash scripts/mariadb.sh

export MONO_IOMAP=all
if [ "${1:-}" = "--remote" ]; then
    export APPSETTING_WEBSITE_NODE_DEFAULT_VERSION=8.11.1
    export APP_POOL_ID=torrinex-site
fi
nohup fastcgi-mono-server4 /applications=/:"$site"/ /socket=tcp:127.0.0.1:$fastcgi_port \
    /logfile="$run/fastcgi.log" /loglevels=Standard >"$run/fastcgi.out" 2>&1 &
echo $! > "$run/fastcgi.pid"

sed -e "s|@RUN@|$run|g" -e "s|@SITE@|$site|g" -e "s|@PORT@|$port|g" -e "s|@FASTCGI_PORT@|$fastcgi_port|g" \
    site/nginx.conf.template > "$run/nginx.conf"
nohup nginx -c "$run/nginx.conf" -p "$run" >"$run/nginx.out" 2>&1 &
echo $! > "$run/nginx.pid.start"

for _ in $(seq 60); do
    [ "$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$port/")" = 404 ] && break
    sleep 1
done
echo "The site is at http://127.0.0.1:$port/ (folder $site, log $site/App_Data/Logs/CourierTraceLog.txt)"
