#!/usr/bin/env bash
# Starts or stops the web site (004_NormetroFrameWebUI) as the current user on 127.0.0.1, data under .run/site:
#   MariaDB through scripts/services.sh (only when nothing answers on 127.0.0.1:13306 yet),
#   redis-server on 6379 with the password RedisHelper names, the outside-API stand-in (stubs/OpenApiServer) on 18301,
#   fastcgi-mono-server4 serving 004_NormetroFrameWebUI/src on 18390 and nginx in front of it on 127.0.0.1:8080.
# Build first (dotnet build Enterprise.sln). The site's settings that name outside URLs are pointed at the stand-in
# through .run/site/appSettings.config, which Web.config reads over its own defaults.
# usage: scripts/site.sh start|stop
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
run=$top/.run/site
site=$top/004_NormetroFrameWebUI/src
WEB_PORT=8080 FCGI_PORT=18390 API_PORT=18301
up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_up() { for _ in $(seq 120); do up "$1" && return 0; sleep 0.5; done; echo "port $1 did not open" >&2; return 1; }

start() {
  mkdir -p "$run/redis" "$run/nginx"
  if ! up 13306; then bash "$top/scripts/services.sh" start; touch "$run/started-db"; fi

  up 6379 || redis-server --bind 127.0.0.1 --port 6379 --requirepass REDIS_PASSWORD --save "" --appendonly no \
    --dir "$run/redis" --pidfile "$run/redis/redis.pid" --logfile "$run/redis/redis.log" --daemonize yes

  if ! up $API_PORT; then
    nohup mono "$top/stubs/OpenApiServer/bin/Debug/net48/OpenApiServer.exe" $API_PORT >"$run/openapi.log" 2>&1 &
    echo $! >"$run/openapi.pid"
  fi
  cat >"$run/appSettings.config" <<XML
<appSettings>
  <add key="RateApiUrl" value="http://127.0.0.1:$API_PORT/onebox/exchange/currency" />
  <add key="RateApiKey" value="stand-in" />
  <add key="WeChatApi" value="http://127.0.0.1:$API_PORT/api.weixin.qq.com" />
  <add key="AliyunExpressApi" value="http://127.0.0.1:$API_PORT/wuliu.market.alicloudapi.com/kdi" />
  <add key="AliyunAppCode" value="stand-in" />
  <add key="WeChatOpen" value="http://127.0.0.1:$API_PORT/open.weixin.qq.com" />
  <add key="SmsGateway" value="http://127.0.0.1:$API_PORT" />
  <add key="sAppID" value="wxcomp0000000001" />
  <add key="sAppSecret" value="comp-secret-1" />
  <add key="sOpenToken" value="open-token-1" />
  <add key="sOpenEncodingAESKey" value="abcdefghijklmnopqrstuvwxyz0123456789ABCDEFG" />
  <add key="sSuiteID" value="wwsuite000000001" />
  <add key="sSuite_Secret" value="suite-secret-1" />
  <add key="sSuiteToken" value="suite-token-1" />
  <add key="sSuiteEncodingAESKey" value="ZYXWVUTSRQPONMLKJIHGFEDCBA9876543210zyxwvut" />
  <add key="sCorpID" value="wwprovider000001" />
  <add key="WeComApi" value="http://127.0.0.1:$API_PORT/qyapi.weixin.qq.com" />
  <add key="WxPayUrl" value="http://127.0.0.1:$API_PORT/api.mch.weixin.qq.com" />
  <add key="VspPayUrl" value="http://127.0.0.1:$API_PORT/vsp.allinpay.com/apiweb" />
  <add key="YZApiUrl" value="http://127.0.0.1:$API_PORT/yz" />
  <add key="XgApiUrl" value="http://127.0.0.1:$API_PORT/openapi.xg.qq.com" />
  <add key="SqbApiUrl" value="http://127.0.0.1:$API_PORT/vsi-api.shouqianba.com" />
</appSettings>
XML

  if ! up $FCGI_PORT; then
    # the code writes Windows paths (Server\name): MONO_IOMAP maps them
    MONO_IOMAP=all nohup fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$FCGI_PORT \
      /logfile="$run/fastcgi.log" /loglevels=Standard >"$run/fastcgi.out" 2>&1 &
    echo $! >"$run/fastcgi.pid"
  fi

  cat >"$run/nginx/nginx.conf" <<CONF
$( [ "$(id -u)" = 0 ] && echo "user root;" || true )
worker_processes 1;
pid $run/nginx/nginx.pid;
error_log $run/nginx/error.log;
events { worker_connections 64; }
http {
  access_log $run/nginx/access.log;
  client_body_temp_path $run/nginx/body;
  proxy_temp_path $run/nginx/proxy;
  fastcgi_temp_path $run/nginx/fastcgi;
  uwsgi_temp_path $run/nginx/uwsgi;
  scgi_temp_path $run/nginx/scgi;
  client_max_body_size 100m;
  # Mono now and then raises a thread abort left over from an earlier Response.Redirect/End on the same thread in a later
  # request, whose answer is then lost; nginx sends such a request to the same fastcgi server once or twice more.
  upstream site { server 127.0.0.1:$FCGI_PORT max_fails=0; server 127.0.0.1:$FCGI_PORT max_fails=0; server 127.0.0.1:$FCGI_PORT max_fails=0; }
  server {
    listen 127.0.0.1:$WEB_PORT;
    root $site;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass site;
      fastcgi_next_upstream error invalid_header non_idempotent;
    }
  }
}
CONF
  [ -f "$run/nginx/nginx.pid" ] && kill -0 "$(cat "$run/nginx/nginx.pid")" 2>/dev/null || \
    nginx -p "$run/nginx" -c "$run/nginx/nginx.conf" -e "$run/nginx/error.log"
  wait_up $WEB_PORT; wait_up $FCGI_PORT; wait_up $API_PORT
}

stop() {
  [ -f "$run/nginx/nginx.pid" ] && kill "$(cat "$run/nginx/nginx.pid")" 2>/dev/null || true
  for p in fastcgi openapi; do
    [ -f "$run/$p.pid" ] && kill "$(cat "$run/$p.pid")" 2>/dev/null || true
    rm -f "$run/$p.pid"
  done
  [ -f "$run/redis/redis.pid" ] && kill "$(cat "$run/redis/redis.pid")" 2>/dev/null || true
  if [ -f "$run/started-db" ]; then rm -f "$run/started-db"; bash "$top/scripts/services.sh" stop; fi
}

case "${1:-}" in
  start) start ;;
  stop) stop ;;
  *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
