#!/usr/bin/env bash
# Stand-in for the OpenEdge SQL broker and its ODBC driver, which cannot be had off a licensed
# Windows server: a private PostgreSQL cluster on 127.0.0.1, reached through unixODBC and the
# psqlODBC driver. Each Dalrofen database gets one PostgreSQL database and one DSN `<db>SQL`
# in an odbc.ini that unixODBC finds through ODBCSYSINI/ODBCINI.
#
# The OpenEdge rules it keeps: SQL logins are the database's _User accounts (the OpenEdge
# stand-in's user programs mirror their add/remove/password changes here, see
# stubs/openedge/lib/progs_users.py), `GRANT DBA TO "x"` / `REVOKE DBA FROM "x"` give and take
# membership of the `dba` role, and only a SQL DBA (sysprogress by name, or a member of `dba`)
# completes an ODBC login; any other account is refused at login.
#
# Usage (idempotent; installs postgresql, unixodbc and odbc-postgresql when missing):
#   eval "$(bash stubs/sqlbroker/sqlbroker.sh start [db ...])"   # default: the six Dalrofen databases
#   bash stubs/sqlbroker/sqlbroker.sh stop
# `start` prints the export lines for ODBCSYSINI and ODBCINI on stdout; everything else goes to stderr.
# Settings: SQLBROKER_DIR (default /tmp/dalrofen-sqlbroker), SQLBROKER_PORT (default 54329),
#           SQLBROKER_DBA_PASSWORD (sysprogress's password, default "sysprogress").
set -euo pipefail

DIR="${SQLBROKER_DIR:-/tmp/dalrofen-sqlbroker}"
PORT="${SQLBROKER_PORT:-54329}"
DBA_PW="${SQLBROKER_DBA_PASSWORD:-sysprogress}"
cmd="${1:-start}"; [ $# -gt 0 ] && shift
DBS=("$@"); [ ${#DBS[@]} -gt 0 ] || DBS=(dalrofen inc exd rec hrs arc)

log() { echo "sqlbroker: $*" >&2; }

driver_path() { ls /usr/lib/*/odbc/psqlodbcw.so 2>/dev/null | head -1; }
pg_bin() { ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -1; }

ensure_packages() {
    if [ -n "$(pg_bin)" ] && [ -n "$(driver_path)" ] && ls /usr/lib/*/libodbc.so.2 >/dev/null 2>&1; then return; fi
    log "installing postgresql, unixodbc, odbc-postgresql"
    apt-get update -qq >&2
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql unixodbc odbc-postgresql >&2
}

# PostgreSQL refuses to run as root: as root, its tools run as the postgres account.
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
psql_admin() { "$(pg_bin)/psql" -X -q -v ON_ERROR_STOP=1 -h "$DIR/run" -p "$PORT" -U postgres "$@"; }

start() {
    ensure_packages
    local bin; bin="$(pg_bin)"
    mkdir -p "$DIR/run" "$DIR/odbc"
    [ "$(id -u)" = 0 ] && chown postgres "$DIR" "$DIR/run"
    if [ ! -f "$DIR/data/PG_VERSION" ]; then
        log "initdb $DIR/data"
        as_pg "$bin/initdb" -D "$DIR/data" -U postgres --auth-local=trust --auth-host=scram-sha-256 >/dev/null
        # Only the socket admin account, sysprogress and members of dba may log in.
        cat > "$DIR/data/pg_hba.conf" <<EOF
local all postgres trust
host  all sysprogress 127.0.0.1/32 scram-sha-256
host  all +dba        127.0.0.1/32 scram-sha-256
host  all all         127.0.0.1/32 reject
EOF
        [ "$(id -u)" = 0 ] && chown postgres "$DIR/data/pg_hba.conf"
    fi
    if ! as_pg "$bin/pg_ctl" -D "$DIR/data" status >/dev/null 2>&1; then
        log "starting PostgreSQL on 127.0.0.1:$PORT"
        as_pg "$bin/pg_ctl" -D "$DIR/data" -l "$DIR/postgres.log" -w start \
            -o "-c listen_addresses=127.0.0.1 -c port=$PORT -c unix_socket_directories=$DIR/run" >/dev/null
    fi
    psql_admin -d postgres -v pw="$DBA_PW" <<'EOF'
SELECT 'CREATE ROLE dba NOLOGIN' WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'dba') \gexec
SELECT 'CREATE ROLE sysprogress LOGIN SUPERUSER' WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'sysprogress') \gexec
ALTER ROLE sysprogress PASSWORD :'pw';
EOF
    local db
    for db in "${DBS[@]}"; do
        psql_admin -d postgres -v db="$db" <<'EOF'
SELECT format('CREATE DATABASE %I', :'db') WHERE NOT EXISTS (SELECT 1 FROM pg_database WHERE datname = :'db') \gexec
SELECT format('REVOKE CONNECT ON DATABASE %I FROM PUBLIC', :'db') \gexec
EOF
    done
    write_odbc_ini
    echo "export ODBCSYSINI='$DIR/odbc'"
    echo "export ODBCINI='$DIR/odbc/odbc.ini'"
    echo "export SQLBROKER_DIR='$DIR' SQLBROKER_PORT='$PORT'"
}

# One DSN per database the cluster holds, so a later `start other-db` adds to the earlier ones.
write_odbc_ini() {
    local drv db; drv="$(driver_path)"
    : > "$DIR/odbc/odbcinst.ini"
    {
        echo "[ODBC Data Sources]"
        for db in $(psql_admin -d postgres -tA -c "SELECT datname FROM pg_database WHERE datname NOT IN ('postgres','template0','template1') ORDER BY 1"); do
            echo "${db}SQL = OpenEdge SQL stand-in (PostgreSQL)"
        done
        for db in $(psql_admin -d postgres -tA -c "SELECT datname FROM pg_database WHERE datname NOT IN ('postgres','template0','template1') ORDER BY 1"); do
            printf '\n[%sSQL]\nDriver = %s\nServername = 127.0.0.1\nPort = %s\nDatabase = %s\n' "$db" "$drv" "$PORT" "$db"
        done
    } > "$DIR/odbc/odbc.ini"
}

stop() {
    local bin; bin="$(pg_bin)"
    if [ -n "$bin" ] && [ -f "$DIR/data/PG_VERSION" ]; then
        as_pg "$bin/pg_ctl" -D "$DIR/data" -m fast -w stop >/dev/null 2>&1 || true
    fi
}

case "$cmd" in
    start) start ;;
    stop) stop ;;
    *) log "usage: sqlbroker.sh start [db ...] | stop"; exit 2 ;;
esac
