#!/usr/bin/env bash
# Builds, starts the database and the web site, and stops them again on Ctrl-C.
set -euo pipefail
cd "$(dirname "$0")"
bash build.sh
trap 'bash site.sh stop; bash db/stop.sh' EXIT
bash db/start.sh
bash site.sh start
echo "Sign in at http://127.0.0.1:${SITE_PORT:-8080}/ (Ctrl-C stops)"
trap 'kill $! 2>/dev/null; exit' INT TERM
sleep infinity &
wait
