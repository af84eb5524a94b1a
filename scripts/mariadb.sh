#!/usr/bin/env bash
# Starts MariaDB as a plain background process on 127.0.0.1:3306, in MSSQL sql-mode so that the
# project's T-SQL runs unchanged, and creates the database and user `umbraco` (password `umbraco`),
# who may also create databases named umbraco… (the tests give some a database of their own).
# Works on a fresh machine and when the server is already running. Stop: kill "$(cat .run/mariadb/mysqld.pid)".
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
data=${TORRINEX_DB_DIR:-$here/.run/mariadb}
mkdir -p "$data"
ping() { mariadb-admin --socket="$data/mysqld.sock" -uroot ping >/dev/null 2>&1; }

if ! ping; then
    if [ ! -d "$data/mysql" ]; then
        mariadb-install-db --user=root --datadir="$data" --auth-root-authentication-method=normal >"$data/install.log" 2>&1
    fi
    nohup mariadbd --no-defaults --user=root --datadir="$data" --socket="$data/mysqld.sock" \
        --pid-file="$data/mysqld.pid" --bind-address=127.0.0.1 --port=3306 --sql-mode=MSSQL \
        >"$data/mariadbd.log" 2>&1 &
    for _ in $(seq 60); do ping && break; sleep 1; done
    ping || { cat "$data/mariadbd.log" >&2; exit 1; }
fi

mariadb --socket="$data/mysqld.sock" -uroot <<'SQL'
CREATE DATABASE IF NOT EXISTS umbraco;
CREATE USER IF NOT EXISTS 'umbraco'@'127.0.0.1' IDENTIFIED BY 'umbraco';
CREATE USER IF NOT EXISTS 'umbraco'@'localhost' IDENTIFIED BY 'umbraco';
GRANT ALL PRIVILEGES ON `umbraco%`.* TO 'umbraco'@'127.0.0.1';
GRANT ALL PRIVILEGES ON `umbraco%`.* TO 'umbraco'@'localhost';
SQL
echo "MariaDB is running on 127.0.0.1:3306 (data in $data)"
