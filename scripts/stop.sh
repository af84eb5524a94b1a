#!/usr/bin/env bash
# Stops what scripts/start.sh started, by the pids it recorded in .run; with --site-only MariaDB
# keeps running.
cd "$(dirname "$0")/.."
for name in nginx.pid.start fastcgi.pid; do
    pid_file=.run/$name
    if [ -f "$pid_file" ]; then
        kill "$(cat "$pid_file")" 2>/dev/null || true
        rm -f "$pid_file"
    fi
done
if [ "${1:-}" != "--site-only" ] && [ -f .run/mariadb/mysqld.pid ]; then
    kill "$(cat .run/mariadb/mysqld.pid)" 2>/dev/null || true
fi
exit 0
