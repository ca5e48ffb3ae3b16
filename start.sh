#!/usr/bin/env bash
# Starts ServerManager: Debian's fastcgi-mono-server4 serving the application root behind nginx,
# both on 127.0.0.1, and prints the handler's URL. Builds first when src/bin holds no build.
#   ./start.sh            start (SM_PORT, default 8080, and SM_FASTCGI_PORT, default SM_PORT+1;
#                         SM_ROOT, default src/)
#   ./start.sh stop       stop what the start with the same SM_PORT began
# SERVERMANAGER_STATE names the stand-ins' state folder (default .state/ here); a first start
# copies sample/applicationHost.config into it.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${SM_PORT:-8080}
fport=${SM_FASTCGI_PORT:-$((port + 1))}
root=$(cd "${SM_ROOT:-$here/src}" && pwd)
run=${SM_RUN:-/tmp/servermanager-$port}
export SERVERMANAGER_STATE=${SERVERMANAGER_STATE:-$here/.state}
export MONO_IOMAP=all

stop() {
  for p in fastcgi nginx; do
    [ -f "$run/$p.pid" ] && kill "$(cat "$run/$p.pid")" 2>/dev/null || true
    rm -f "$run/$p.pid"
  done
}
if [ "${1:-}" = stop ]; then stop; exit 0; fi

[ -f "$here/src/bin/ServerManager.dll" ] || dotnet build "$here/src/ServerManager.csproj" -v q >&2
if [ "$root" != "$here/src" ]; then rm -rf "$root/bin"; cp -r "$here/src/bin" "$root/bin"; fi
mkdir -p "$run" "$SERVERMANAGER_STATE" "$root/TEMP"
if [ ! -f "$SERVERMANAGER_STATE/applicationHost.config" ]; then
  sed "s#@ROOT@#$root#g" "$here/sample/applicationHost.config" > "$SERVERMANAGER_STATE/applicationHost.config"
fi
stop
fastcgi-mono-server4 /applications=/:"$root" /socket=tcp:127.0.0.1:"$fport" > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"
sed -e "s#@RUN@#$run#g" -e "s#@PORT@#$port#g" -e "s#@FASTCGI_PORT@#$fport#g" -e "s#@ROOT@#$root#g" "$here/conf/nginx.conf" > "$run/nginx.conf"
nginx -c "$run/nginx.conf" -g "daemon off;" > "$run/nginx.log" 2>&1 &
echo $! > "$run/nginx.pid"
url="http://127.0.0.1:$port/ServerManager.ashx"
for _ in $(seq 1 120); do
  code=$(curl -s -o /dev/null -w '%{http_code}' "$url?action=ping" || true)
  case "$code" in 000|502|503) sleep 0.5;; *) echo "$url"; exit 0;; esac
done
echo "ServerManager did not start; see $run/fastcgi.log" >&2
stop
exit 1
