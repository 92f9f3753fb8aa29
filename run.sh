#!/usr/bin/env bash
# LanraVex: ./run.sh test  installs what is missing, builds, starts the example site and runs the tests;
#           ./run.sh start installs and builds the same, then serves http://127.0.0.1:8080/ until stopped.
set -euo pipefail
cd "$(dirname "$0")"
top=$(pwd)
run=/tmp/lanravex
mkdir -p "$run"

install() {
  local packages="mono-complete mono-fastcgi-server4 nginx-light postgresql unixodbc odbc-postgresql"
  if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $packages
  fi
}

build() {
  dotnet build src -o example/bin
  dotnet build stubs/TdsServer -o "$run/tds"
}

stop() {
  for p in "$run"/*.pid; do
    [ -f "$p" ] && kill "$(cat "$p")" 2>/dev/null || true
    rm -f "$p"
  done
}

serve() {
  stop
  pg_ctlcluster 15 main start 2>/dev/null || true
  until su postgres -c "pg_isready -q"; do sleep 1; done
  if ! su postgres -c "psql -tAc \"select 1 from pg_database where datname = 'gauges'\"" | grep -q 1; then
    su postgres -c psql < example/example.sql
  fi
  dotnet "$run/tds/TdsServer.dll" 1433 "Host=127.0.0.1;Port=5432" > "$run/tds.log" 2>&1 &
  echo $! > "$run/tds.pid"
  fastcgi-mono-server4 /applications=/:"$top/example" /socket=tcp:127.0.0.1:9000 > "$run/fastcgi.log" 2>&1 &
  echo $! > "$run/fastcgi.pid"
  cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events {}
http {
  access_log off;
  server {
    listen 127.0.0.1:8080;
    root $top/example;
    location / {
      fastcgi_pass 127.0.0.1:9000;
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
    }
  }
}
CONF
  nginx -c "$run/nginx.conf" &
  for i in $(seq 120); do
    curl -sf -o /dev/null http://127.0.0.1:8080/Default.aspx && return 0
    sleep 1
  done
  echo "the site did not answer: see $run/*.log" >&2
  return 1
}

case "${1:-}" in
  test)
    install
    build
    rm -rf example/App_Data example/tests
    cp -r tests/pages example/tests
    trap stop EXIT
    serve
    dotnet test tests | tee "$run/test.log"
    sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+).*/\2 passed, \1 failed/p' "$run/test.log"
    ;;
  start)
    install
    build
    trap stop EXIT
    serve
    echo "LanraVex example: http://127.0.0.1:8080/ (Ctrl-C stops it)"
    wait
    ;;
  *)
    echo "usage: $0 test|start" >&2
    exit 2
    ;;
esac
