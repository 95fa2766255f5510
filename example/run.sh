#!/usr/bin/env bash
# Builds the distributor example and runs it under Mono against the running database.
set -euo pipefail
cd "$(dirname "$0")"
exec 9>/tmp/cip-build.lock
flock 9
dotnet build DistributorExample.csproj -c Release -nologo -v q
flock -u 9
mono bin/Release/net48/DistributorExample.exe "$@"
