#!/usr/bin/env bash
# Builds the library, the stand-ins and the tests, and fills the web site's bin/.
set -euo pipefail
cd "$(dirname "$0")"
exec 9>/tmp/cip-build.lock
flock 9
dotnet build tests/Tests.csproj -c Release -nologo -v q
mkdir -p 002_CIP/src/bin
cp -u 001_SYDALIXCIP/bin/Release/net48/*.dll 002_CIP/src/bin/
