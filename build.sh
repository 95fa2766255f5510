#!/usr/bin/env bash
# Builds the library, the stand-ins and the tests, and fills the web site's bin/.
set -euo pipefail
cd "$(dirname "$0")"
exec 9>/tmp/cip-build.lock
flock 9
dotnet build tests/Tests.csproj -c Release -nologo -v q
mkdir -p CIP/bin
cp -u SYDALIX.CIP/bin/Release/net48/*.dll CIP/bin/
