#!/usr/bin/env bash
# Installs and starts MariaDB, then creates the databases mailutility (for callers and the example)
# and mailutility_test (for the tests) from src/schema.sql, with the user mail (password mail).
set -euo pipefail
cd "$(dirname "$0")"
if ! dpkg -s mariadb-server >/dev/null 2>&1; then
    apt-get update
    apt-get install -y mariadb-server
fi
mariadb-admin ping >/dev/null 2>&1 || service mariadb start
mariadb -e "CREATE USER IF NOT EXISTS 'mail'@'localhost' IDENTIFIED BY 'mail';"
for db in mailutility mailutility_test; do
    mariadb -e "CREATE DATABASE IF NOT EXISTS $db; GRANT ALL ON $db.* TO 'mail'@'localhost';"
    mariadb "$db" < src/schema.sql
done
