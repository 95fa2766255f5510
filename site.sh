#!/usr/bin/env bash
# Starts or stops the web site: fastcgi-mono-server4 behind nginx, both on 127.0.0.1.
# Usage: bash site.sh start|stop   (address: http://127.0.0.1:${SITE_PORT:-8080}/)
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
run="$root/.run"
port="${SITE_PORT:-8080}"
fcgi="127.0.0.1:${FASTCGI_PORT:-9000}"
case "${1:-}" in
start)
    mkdir -p "$run"
    MONO_IOMAP=all nohup fastcgi-mono-server4 /applications=/:"$root/CIP" \
        /socket=tcp:"$fcgi" /logfile="$run/fastcgi.log" /printlog >"$run/fastcgi.out" 2>&1 &
    echo $! >"$run/fastcgi.pid"
    cat >"$run/nginx.conf" <<CONF
worker_processes 1;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events { worker_connections 64; }
http {
    access_log $run/nginx-access.log;
    client_body_temp_path $run/body;
    fastcgi_temp_path $run/fastcgi;
    proxy_temp_path $run/proxy;
    uwsgi_temp_path $run/uwsgi;
    scgi_temp_path $run/scgi;
    client_max_body_size 10m;
    server {
        listen 127.0.0.1:$port;
        root $root/CIP;
        location = / { return 302 /Search.aspx; }
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass $fcgi;
        }
    }
}
CONF
    nginx -c "$run/nginx.conf"
    for i in $(seq 1 120); do
        code=$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$port/Login.aspx" || true)
        [ "$code" = 200 ] && { echo "site: http://127.0.0.1:$port/"; exit 0; }
        sleep 1
    done
    echo "site did not answer; see $run/fastcgi.log" >&2
    exit 1
    ;;
stop)
    [ -f "$run/nginx.pid" ] && nginx -c "$run/nginx.conf" -s stop || true
    [ -f "$run/fastcgi.pid" ] && kill "$(cat "$run/fastcgi.pid")" 2>/dev/null || true
    rm -f "$run/fastcgi.pid"
    ;;
*)
    echo "usage: bash site.sh start|stop" >&2
    exit 2
    ;;
esac
