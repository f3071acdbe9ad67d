#!/usr/bin/env bash
# Builds every project, starts the site on test ports with a fresh database (SQL Server stand-in,
# fastcgi-mono-server4, nginx), runs all tests and stops the site again.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build EldaDex.slnx -nologo -v q
# ports and folder may be set from outside, so that two checkouts can test at once
export HTTP_PORT=${HTTP_PORT:-18080} SQL_PORT=${SQL_PORT:-14390} FCGI_PORT=${FCGI_PORT:-19000} REGISTRAR_PORT=${REGISTRAR_PORT:-18097} NO_BUILD=1
test_dir=${TEST_DIR:-/tmp/eldadex-test}
export RUN_DIR=$test_dir/run DB_FILE=$test_dir/eldadex.db
export EDX_URL="http://127.0.0.1:$HTTP_PORT" EDX_SITE="$RUN_DIR/site" EDX_SQL="Data Source=127.0.0.1,$SQL_PORT;Initial Catalog=eldadex;User ID=eldadex;Password=eldadex;"
rm -rf "$test_dir"; mkdir -p "$test_dir"
bash scripts/start.sh > "$test_dir/site.log" 2>&1 &
site=$!
trap 'kill $site 2>/dev/null; wait $site 2>/dev/null || true' EXIT
for _ in $(seq 1 600); do grep -q "is running" "$test_dir/site.log" && break; kill -0 $site 2>/dev/null || { cat "$test_dir/site.log"; exit 1; }; sleep 0.5; done
dotnet test tests/EldaDex.Tests.csproj --no-build -nologo "$@"
