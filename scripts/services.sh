#!/usr/bin/env bash
# Starts or stops the services the programs and tests need, as the current user on 127.0.0.1,
# with their data under .run/ in the checkout:
#   MariaDB on 13306 (the ERP database, db/erp.sql) and PostgreSQL on 15432 (MIDDATA, db/middata.sql).
# usage: scripts/services.sh start|stop
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
run=$top/.run
PGBIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
# PostgreSQL refuses to run as root: then it runs as the postgres user.
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

start() {
  mkdir -p "$run"
  if [ ! -d "$run/mariadb" ]; then
    mariadb-install-db --no-defaults --user="$(id -un)" --datadir="$run/mariadb" \
      --lower-case-table-names=1 --auth-root-authentication-method=socket >/dev/null
    fresh_db=1
  fi
  [ -S "$run/mariadb.sock" ] || mariadbd --no-defaults --user="$(id -un)" --datadir="$run/mariadb" --lower-case-table-names=1 \
    --bind-address=127.0.0.1 --port=13306 --socket="$run/mariadb.sock" --pid-file="$run/mariadb.pid" \
    --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci >"$run/mariadb.log" 2>&1 &
  for _ in $(seq 60); do [ -S "$run/mariadb.sock" ] && break; sleep 0.5; done
  if [ -n "${fresh_db:-}" ]; then
    mariadb --no-defaults -S "$run/mariadb.sock" -u "$(id -un)" -e "
      DELETE FROM mysql.global_priv WHERE User=''; FLUSH PRIVILEGES;
      CREATE DATABASE erp CHARACTER SET utf8mb4;
      CREATE USER 'erp'@'%' IDENTIFIED BY 'erp';
      GRANT ALL ON erp.* TO 'erp'@'%';"
    for f in "$top"/db/erp.sql "$top"/db/erp_*.sql; do
      mariadb --no-defaults -S "$run/mariadb.sock" -u "$(id -un)" --default-character-set=utf8mb4 erp <"$f"
    done
  fi

  if [ ! -d "$run/pg" ]; then
    mkdir -p "$run/pg"
    if [ "$(id -u)" = 0 ]; then
      chown postgres "$run/pg"
      # the postgres user must be able to reach the checkout
      d=$run; until runuser -u postgres -- test -x "$run"; do chmod o+x "$d"; d=$(dirname "$d"); done
    fi
    as_pg "$PGBIN/initdb" -D "$run/pg" -U middata --auth=trust -E UTF8 --locale=C.UTF-8 >/dev/null
    fresh_pg=1
  fi
  as_pg "$PGBIN/pg_ctl" -D "$run/pg" status >/dev/null || as_pg "$PGBIN/pg_ctl" -D "$run/pg" -l "$run/pg/server.log" -w \
    -o "-p 15432 -k $run/pg -c listen_addresses=127.0.0.1" start >/dev/null
  if [ -n "${fresh_pg:-}" ]; then
    as_pg "$PGBIN/psql" -q -h 127.0.0.1 -p 15432 -U middata -d postgres -c "CREATE DATABASE middata"
    as_pg "$PGBIN/psql" -q -h 127.0.0.1 -p 15432 -U middata -d middata -f "$top/db/middata.sql"
  fi
}

stop() {
  [ -f "$run/mariadb.pid" ] && kill "$(cat "$run/mariadb.pid")" 2>/dev/null || true
  [ -d "$run/pg" ] && as_pg "$PGBIN/pg_ctl" -D "$run/pg" -m fast stop >/dev/null 2>&1 || true
  for _ in $(seq 40); do [ -S "$run/mariadb.sock" ] || break; sleep 0.5; done
}

case "${1:-}" in
  start) start ;;
  stop) stop ;;
  *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
