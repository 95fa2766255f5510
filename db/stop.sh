#!/usr/bin/env bash
# Stops the project's MariaDB started by db/start.sh.
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
SOCK="$ROOT/.db/mysqld.sock"
if mariadb-admin --no-defaults -S "$SOCK" -u root ping >/dev/null 2>&1; then
    mariadb-admin --no-defaults -S "$SOCK" -u root shutdown && echo "MariaDB stopped"
else
    echo "MariaDB not running on $SOCK"
fi
