#!/usr/bin/env bash
# Starts the project's MariaDB (stand-in for SQL Server) on 127.0.0.1:3307 with its data in .db/.
# A new data folder (or DB_FRESH=1, which wipes it) is initialised and loaded with schema.sql and seed.sql.
set -euo pipefail
DB_DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
ROOT="$(dirname "$DB_DIR")"
RUN="$ROOT/.db"
DATA="$RUN/data"
SOCK="$RUN/mysqld.sock"
PORT=3307

if mariadb-admin --no-defaults -S "$SOCK" -u root ping >/dev/null 2>&1; then
    echo "MariaDB already running on $SOCK"; exit 0
fi

[ "${DB_FRESH:-}" = 1 ] && rm -rf "$DATA"
mkdir -p "$RUN"
NEW=0
if [ ! -d "$DATA/mysql" ]; then
    NEW=1
    rm -rf "$DATA"
    mariadb-install-db --no-defaults --datadir="$DATA" --user=root --skip-test-db \
        --auth-root-authentication-method=socket >"$RUN/install.log" 2>&1 \
        || { echo "mariadb-install-db failed, see $RUN/install.log" >&2; exit 1; }
fi

setsid mariadbd --no-defaults --datadir="$DATA" --user=root \
    --bind-address=127.0.0.1 --port=$PORT --socket="$SOCK" \
    --pid-file="$RUN/mysqld.pid" --log-error="$RUN/mysqld.log" \
    --sql-mode=MSSQL,NO_BACKSLASH_ESCAPES \
    --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci \
    </dev/null >/dev/null 2>&1 &

for _ in $(seq 1 60); do
    mariadb-admin --no-defaults -S "$SOCK" -u root ping >/dev/null 2>&1 && break
    sleep 0.5
done
mariadb-admin --no-defaults -S "$SOCK" -u root ping >/dev/null 2>&1 \
    || { echo "MariaDB did not answer within 30 s, see $RUN/mysqld.log" >&2; exit 1; }

if [ "$NEW" = 1 ]; then
    mariadb --no-defaults -S "$SOCK" -u root <<'SQL'
CREATE DATABASE dbo CHARACTER SET utf8mb4;
CREATE USER 'cip'@'127.0.0.1' IDENTIFIED BY 'cip';
CREATE USER 'cip'@'localhost' IDENTIFIED BY 'cip';
GRANT ALL PRIVILEGES ON dbo.* TO 'cip'@'127.0.0.1';
GRANT ALL PRIVILEGES ON dbo.* TO 'cip'@'localhost';
SQL
    # Loaded as cip, so cip's rights are known to suffice (triggers, routines, views).
    mariadb --no-defaults -S "$SOCK" -u cip -pcip dbo <"$DB_DIR/schema.sql"
    mariadb --no-defaults -S "$SOCK" -u cip -pcip dbo <"$DB_DIR/seed.sql"
    echo "MariaDB initialised in $DATA"
fi
echo "MariaDB running: 127.0.0.1:$PORT, socket $SOCK, database dbo, user cip/cip"
