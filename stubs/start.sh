#!/usr/bin/env bash
# Installs what the stand-ins need and starts them (each once; a second call only checks):
#   SQL Server stand-in (sqlserver.py over stubs/run/paczki.db) on 127.0.0.1:1433;
#   the spooler stand-in (winspool.c), built and installed as /usr/local/lib/libwinspool.Drv.so;
#   cupsd with the queues Termiczna (thermal labels, the default) and Biurowa (office, PDF),
#   each socket://127.0.0.1:PORT with a printer stand-in (printers.py) saving every job
#   to stubs/run/drukarki/<queue>/;
#   the ShipX API stand-in (shipx.py over shipx_points.json) on 127.0.0.1:8081.
# The database is made from schema.sql and demo.sql when stubs/run/paczki.db is missing.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run="$here/run"
mkdir -p "$run"

need=()
for p in mono-complete xvfb xauth locales python3 sqlite3 gcc libc6-dev cups cups-client cups-bsd libcups2-dev xdotool; do
    dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends "${need[@]}" >/dev/null
fi
if ! locale -a | grep -qi '^pl_PL.utf8$'; then
    sed -i 's/^# *pl_PL.UTF-8/pl_PL.UTF-8/' /etc/locale.gen
    locale-gen >/dev/null
fi

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
start() {  # start PORT NAME COMMAND...
    local port=$1 name=$2; shift 2
    listening "$port" && return 0
    nohup "$@" >"$run/$name.log" 2>&1 &
    for _ in $(seq 50); do listening "$port" && return 0; sleep 0.2; done
    echo "$name did not start, see $run/$name.log" >&2; return 1
}

if [ ! -f "$run/paczki.db" ]; then
    sqlite3 "$run/paczki.db" < "$here/schema.sql"
    sqlite3 "$run/paczki.db" < "$here/demo.sql"
fi
start 1433 sqlserver /usr/bin/python3 "$here/sqlserver.py" "$run/paczki.db" 1433

if [ "$here/winspool.c" -nt /usr/local/lib/libwinspool.Drv.so ]; then
    gcc -shared -fPIC -O2 -o /usr/local/lib/libwinspool.Drv.so "$here/winspool.c" -lcups
    ldconfig
fi
start 8081 shipx /usr/bin/python3 "$here/shipx.py" "$here/shipx_points.json" 8081
start 9101 printers /usr/bin/python3 "$here/printers.py" "$run/drukarki" Termiczna:9101 Biurowa:9102
cups_up() { lpstat -r 2>/dev/null | grep -q 'scheduler is running'; }
cups_up || cupsd
for _ in $(seq 50); do cups_up && break; sleep 0.2; done
for q in Termiczna:9101 Biurowa:9102; do
    lpstat -p "${q%%:*}" >/dev/null 2>&1 || lpadmin -p "${q%%:*}" -E -v "socket://127.0.0.1:${q##*:}"
done
lpadmin -d Termiczna
echo "stand-ins running"
