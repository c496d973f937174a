#!/usr/bin/env bash
# Stand-in for the game's CDN, a server that is not rebuilt: Debian's nginx serving one folder on
# 127.0.0.1 (GET, HEAD and byte ranges), with its config, pid and logs in /tmp/cdn-PORT. Its workers
# run as the user who starts it (as root too), so it serves any folder that user can read. RATE, if
# set, limits each reply's speed (nginx's limit_rate, such as 1m), as a slow network would.
# usage: stubs/cdn.sh start|stop FOLDER PORT
set -euo pipefail
action=$1 folder=$(realpath "$2") port=$3
prefix=/tmp/cdn-$port
mkdir -p "$prefix"
cat > "$prefix/nginx.conf" <<CONF
daemon on;
user $(id -un) $(id -gn);
pid $prefix/nginx.pid;
error_log $prefix/error.log;
events {}
http {
    access_log off;
    limit_rate ${RATE:-0};
    client_body_temp_path $prefix;
    proxy_temp_path $prefix;
    fastcgi_temp_path $prefix;
    uwsgi_temp_path $prefix;
    scgi_temp_path $prefix;
    server {
        listen 127.0.0.1:$port;
        root $folder;
    }
}
CONF
case $action in
    start) /usr/sbin/nginx -p "$prefix" -c "$prefix/nginx.conf" 2>/dev/null ;;
    stop) /usr/sbin/nginx -p "$prefix" -c "$prefix/nginx.conf" -s stop 2>/dev/null || true ;;
esac
