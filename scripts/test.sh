#!/usr/bin/env bash
# Builds everything and runs all tests: starts the services the tests need, and stops them afterwards.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build Enterprise.sln -nologo -v q
bash scripts/services.sh start
trap 'bash scripts/site.sh stop; bash scripts/services.sh stop' EXIT
# the web site (redis, the outside-API stand-in, fastcgi-mono-server4, nginx on 127.0.0.1:8080)
bash scripts/site.sh start
# a window test that hangs ends the run rather than the CI job
timeout -k 10 1200 xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/Enterprise.Tests/bin/Debug/net48/Enterprise.Tests.dll
