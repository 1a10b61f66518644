#!/usr/bin/env bash
# Starts or stops a private MariaDB server for the MySQL tests (own data folder, 127.0.0.1,
# socket in that folder), and creates the test database and a user with a password.
#   bash .ci/mariadb.sh start | stop
# The settings are the ones the tests read, with the same defaults:
#   XCOMMLIB_MYSQL_HOST, XCOMMLIB_MYSQL_PORT, XCOMMLIB_MYSQL_USER, XCOMMLIB_MYSQL_PASSWORD,
#   XCOMMLIB_MYSQL_DATABASE; XCOMMLIB_MYSQL_DIR is the data folder.
set -euo pipefail
HOST=${XCOMMLIB_MYSQL_HOST:-127.0.0.1}
PORT=${XCOMMLIB_MYSQL_PORT:-13306}
USER_NAME=${XCOMMLIB_MYSQL_USER:-xcommlib}
PASS=${XCOMMLIB_MYSQL_PASSWORD:-xcommlib-pw}
DB=${XCOMMLIB_MYSQL_DATABASE:-xcommlib_test}
DIR=${XCOMMLIB_MYSQL_DIR:-/tmp/xcommlib-mariadb}
SOCK=$DIR/mysqld.sock
ME=$(id -un)

case "${1:-}" in
start)
    if [ -S "$SOCK" ] && mariadb-admin -S "$SOCK" -u "$ME" ping >/dev/null 2>&1; then
        echo "MariaDB already running on $SOCK"
    else
        rm -rf "$DIR"; mkdir -p "$DIR"
        mariadb-install-db --no-defaults --user="$ME" --datadir="$DIR/data" \
            --auth-root-authentication-method=socket >"$DIR/install.log" 2>&1
        mariadbd --no-defaults --user="$ME" --datadir="$DIR/data" --socket="$SOCK" \
            --pid-file="$DIR/mysqld.pid" --bind-address="$HOST" --port="$PORT" \
            --log-error="$DIR/error.log" >/dev/null 2>&1 &
        pid=$!
        for _ in $(seq 60); do
            mariadb-admin -S "$SOCK" -u "$ME" ping >/dev/null 2>&1 && break
            kill -0 "$pid" 2>/dev/null || break
            sleep 1
        done
        mariadb-admin -S "$SOCK" -u "$ME" ping >/dev/null || { cat "$DIR/error.log"; exit 1; }
    fi
    mariadb -S "$SOCK" -u "$ME" <<SQL
CREATE DATABASE IF NOT EXISTS \`$DB\`;
CREATE USER IF NOT EXISTS '$USER_NAME'@'%' IDENTIFIED BY '$PASS';
CREATE USER IF NOT EXISTS '$USER_NAME'@'localhost' IDENTIFIED BY '$PASS';
GRANT ALL ON \`$DB\`.* TO '$USER_NAME'@'%';
GRANT ALL ON \`$DB\`.* TO '$USER_NAME'@'localhost';
SQL
    echo "MariaDB on $HOST:$PORT, database $DB, user $USER_NAME"
    ;;
stop)
    pid=$(cat "$DIR/mysqld.pid" 2>/dev/null) || exit 0
    kill "$pid" 2>/dev/null || true
    for _ in $(seq 30); do kill -0 "$pid" 2>/dev/null || break; sleep 1; done
    ;;
*)
    echo "usage: $0 start|stop" >&2; exit 2
    ;;
esac
