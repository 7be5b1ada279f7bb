#!/usr/bin/env bash
# Installs what is missing, sets up the database stand-in, builds and serves the web service in the
# foreground at http://127.0.0.1:$PORT/MDFeApollo_api.asmx (PORT is 8080 when not set): Mono's ASP.NET
# through fastcgi-mono-server4, with src/ as the web folder, behind nginx.
set -euo pipefail
cd "$(dirname "$0")"
port=${PORT:-8080}
bash deps.sh mono-devel libmono-system-web-services4.0-cil libmono-oracle4.0-cil mono-fastcgi-server4 nginx-light
bash stubs/setup.sh
dotnet build src
web=$PWD/src
run=$(mktemp -d)
cat >"$run/nginx.conf" <<CONF
user root;
daemon off;
pid $run/nginx.pid;
error_log stderr;
events {}
http {
  access_log off;
  server {
    listen 127.0.0.1:$port;
    root $web;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass unix:$run/fastcgi.sock;
    }
  }
}
CONF
# MONO_MANAGED_WATCHER=disabled: the first call of each day rewrites Web.config (Log.AbreLog), which must not restart the application.
MONO_IOMAP=all MONO_MANAGED_WATCHER=disabled fastcgi-mono-server4 --applications=/:"$web" --socket=unix:"$run/fastcgi.sock" &
trap 'kill $!' EXIT
nginx -c "$run/nginx.conf"
