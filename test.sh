#!/usr/bin/env bash
# Builds, starts the database and the web site, runs every test, and stops what it started.
set -euo pipefail
cd "$(dirname "$0")"
bash build.sh
stop=()
trap 'for s in "${stop[@]}"; do bash "$s" stop || true; done' EXIT
if ! mariadb-admin -S .db/mysqld.sock ping >/dev/null 2>&1; then
    bash db/start.sh
    stop+=(db/stop.sh)
fi
if ! curl -s -o /dev/null "http://127.0.0.1:${SITE_PORT:-8080}/"; then
    bash site.sh start
    stop=(site.sh "${stop[@]}")
fi
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
mono "$runner" tests/bin/Release/net48/Tests.dll -parallel none "$@"
