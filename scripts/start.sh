#!/usr/bin/env bash
# Builds the site, copies it to a run folder outside the work tree and starts the SQL Server
# stand-in, fastcgi-mono-server4 and nginx on 127.0.0.1. Ctrl-C (or SIGTERM) stops them all.
#   HTTP_PORT (8080), SQL_PORT (14330), FCGI_PORT (9000), RUN_DIR (/tmp/eldadex-run),
#   REGISTRAR_PORT (18095), DB_FILE ($RUN_DIR/../eldadex-data/eldadex.db; kept between starts), NO_BUILD=1 skips the build
set -euo pipefail
cd "$(dirname "$0")/.."
src=$(pwd)
HTTP_PORT=${HTTP_PORT:-8080}; SQL_PORT=${SQL_PORT:-14330}; FCGI_PORT=${FCGI_PORT:-9000}
RUN_DIR=${RUN_DIR:-/tmp/eldadex-run}
DB_FILE=${DB_FILE:-$(dirname "$RUN_DIR")/eldadex-data/eldadex.db}
export MONO_IOMAP=all
[ "${NO_BUILD:-}" = 1 ] || dotnet build EldaDex.slnx -nologo -v q
rm -rf "$RUN_DIR"; mkdir -p "$RUN_DIR/nginx" "$(dirname "$DB_FILE")"
cp -a EldaDex.Site/src "$RUN_DIR/site"
sed -i "s/127.0.0.1,[0-9]*;/127.0.0.1,$SQL_PORT;/" "$RUN_DIR/site/web.config"
pids=()
stop() { kill "${pids[@]}" 2>/dev/null || true; wait 2>/dev/null || true; }
trap stop EXIT INT TERM
wait_for() { for _ in $(seq 1 300); do grep -q "$2" "$1" 2>/dev/null && return 0; sleep 0.2; done; echo "timed out: $1"; cat "$1"; exit 1; }
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll "$SQL_PORT" "$DB_FILE" > "$RUN_DIR/sqlserver.log" 2>&1 & pids+=($!)
wait_for "$RUN_DIR/sqlserver.log" listening
# the registrar stand-in answers the domain check API that xAPI names (api.domainhost.example, port 80)
grep -q ' api.domainhost.example$' /etc/hosts || echo "127.0.0.1 api.domainhost.example" >> /etc/hosts
regports="${REGISTRAR_PORT:-18095}"; curl -s -o /dev/null -m 2 http://127.0.0.1:80/ || regports="$regports 80"
dotnet stubs/Registrar/bin/Debug/net10.0/Registrar.dll $regports > "$RUN_DIR/registrar.log" 2>&1 & pids+=($!)
wait_for "$RUN_DIR/registrar.log" listening
# the product and payment module stand-in that the example data's module rows name (127.0.0.1:8091); one instance
# serves every site on this machine, so it is started only when that port does not answer yet
if ! curl -s -o /dev/null -m 2 http://127.0.0.1:8091/; then
  dotnet stubs/Modules/bin/Debug/net10.0/Modules.dll 8091 > "$RUN_DIR/modules.log" 2>&1 & pids+=($!)
  for _ in $(seq 1 300); do curl -s -o /dev/null -m 1 http://127.0.0.1:8091/ && break; sleep 0.2; done
fi
fastcgi-mono-server4 --applications=/:"$RUN_DIR/site" --socket=tcp:127.0.0.1:$FCGI_PORT > "$RUN_DIR/fastcgi.log" 2>&1 & pids+=($!)
cat > "$RUN_DIR/nginx/nginx.conf" <<CONF
daemon off;
pid $RUN_DIR/nginx/nginx.pid;
error_log $RUN_DIR/nginx/error.log;
events { worker_connections 64; }
http {
  include /etc/nginx/mime.types;
  access_log off;
  client_body_temp_path $RUN_DIR/nginx; proxy_temp_path $RUN_DIR/nginx; fastcgi_temp_path $RUN_DIR/nginx;
  uwsgi_temp_path $RUN_DIR/nginx; scgi_temp_path $RUN_DIR/nginx;
  client_max_body_size 20m;
  server {
    listen 127.0.0.1:$HTTP_PORT;
    root $RUN_DIR/site;
    index index.aspx;
    location ~* (^/bin/|^/files/sql/|\.cs$|\.config$|\.db$) { return 404; }
    location ~* \.(aspx|ashx)$ {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:$FCGI_PORT;
    }
  }
}
CONF
nginx -p "$RUN_DIR/nginx" -c "$RUN_DIR/nginx/nginx.conf" & pids+=($!)
# nginx answers 502 until fastcgi-mono-server4 is up: wait for the page itself
for _ in $(seq 1 300); do [ "$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$HTTP_PORT/install.aspx")" = 200 ] && break; sleep 0.5; done
echo "EldaDex is running at http://127.0.0.1:$HTTP_PORT/  (install: http://127.0.0.1:$HTTP_PORT/install.aspx)"
wait
