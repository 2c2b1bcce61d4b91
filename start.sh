#!/usr/bin/env bash
# Builds the library, then serves web/ on 127.0.0.1:PORT (default 8080): fastcgi-mono-server4 behind nginx.
port=${1:-8080}
root=$(cd "$(dirname "$0")" && pwd)
dotnet build "$root/src" -nologo -v q || exit
tmp=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; wait; rm -rf "$tmp"' EXIT
trap exit INT TERM
cat > "$tmp/nginx.conf" <<CONF
daemon off;
master_process off;
pid $tmp/nginx.pid;
error_log $tmp/error.log;
events {}
http {
  access_log $tmp/access.log;
  client_body_temp_path $tmp/body;
  fastcgi_temp_path $tmp/fastcgi;
  proxy_temp_path $tmp/proxy;
  scgi_temp_path $tmp/scgi;
  uwsgi_temp_path $tmp/uwsgi;
  server {
    listen 127.0.0.1:$port;
    root $root/web;
    client_max_body_size 4m;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass unix:$tmp/mono.sock;
    }
  }
}
CONF
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$root/web" /socket=unix:"$tmp/mono.sock" &
nginx -p "$tmp" -c "$tmp/nginx.conf" &
wait
