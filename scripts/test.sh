#!/usr/bin/env bash
# Builds every project, starts the site on test ports with a fresh database (SQL Server stand-in,
# fastcgi-mono-server4, nginx), runs all tests and stops the site again.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build EldaDex.slnx -nologo -v q
export HTTP_PORT=18080 SQL_PORT=14390 FCGI_PORT=19000 REGISTRAR_PORT=18097 NO_BUILD=1
export RUN_DIR=/tmp/eldadex-test/run DB_FILE=/tmp/eldadex-test/eldadex.db
export EDX_URL="http://127.0.0.1:$HTTP_PORT" EDX_SITE="$RUN_DIR/site"
rm -rf /tmp/eldadex-test
bash scripts/start.sh > /tmp/eldadex-test.log 2>&1 &
site=$!
trap 'kill $site 2>/dev/null; wait $site 2>/dev/null || true' EXIT
for _ in $(seq 1 600); do grep -q "is running" /tmp/eldadex-test.log && break; kill -0 $site 2>/dev/null || { cat /tmp/eldadex-test.log; exit 1; }; sleep 0.5; done
dotnet test tests/EldaDex.Tests.csproj --no-build -nologo "$@"
