#!/usr/bin/env bash
# Starts the site on 127.0.0.1:${PORT:-8080}: fastcgi-mono-server4 behind nginx, in the background.
# Builds when needed and makes the database (schema.sql, seed.sql) when it is missing.
# Pids, logs and nginx files go to .run/<port>/; scripts/stop.sh stops them.
set -euo pipefail
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
port="${PORT:-8080}"
run="$root/.run/$port"
db="${TRAININGMANAGER_DB:-$root/src/App_Data/TrainingManager.db}"
case "$db" in /*) ;; *) db="$PWD/$db" ;; esac
export TRAININGMANAGER_DB="$db"

bash "$root/scripts/setup.sh"

alive() { [ -f "$1" ] && kill -0 "$(cat "$1")" 2>/dev/null; }
if alive "$run/nginx.pid" || alive "$run/fastcgi.pid"; then
  echo "already running on port $port (scripts/stop.sh first)" >&2; exit 1
fi
mkdir -p "$run"
rm -f "$run"/*.pid

# Build when the site's assembly is missing or a source file is newer than the last build.
stamp="$root/.run/build.stamp"
if [ ! -f "$root/src/bin/TrainingManager.dll" ] || [ ! -f "$stamp" ] || [ -n "$(find "$root/src" "$root/platform" "$root/stubs" "$root/Directory.Build.props" \
     \( -path '*/bin' -o -path '*/obj' \) -prune -o \( -name '*.cs' -o -name '*.csproj' -o -name '*.props' \) -newer "$stamp" -print -quit)" ]; then
  touch "$stamp.new"
  dotnet build "$root/src/TrainingManager.csproj" -nologo -v q < /dev/null > "$run/build.log" 2>&1 || { cat "$run/build.log" >&2; echo "build failed" >&2; exit 1; }
  mv "$stamp.new" "$stamp"
fi

# The database, from src/App_Data/schema.sql and seed.sql, when missing.
if [ ! -f "$db" ]; then
  mkdir -p "$(dirname "$db")"
  rm -f "$db.new"
  cat "$root/src/App_Data/schema.sql" "$root/src/App_Data/seed.sql" | sqlite3 -bail "$db.new" >/dev/null
  mv "$db.new" "$db"
fi

# SystemUrl for this port (Web.config: <appSettings file="App_Data/site.config">).
printf '<appSettings>\n  <add key="SystemUrl" value="http://127.0.0.1:%s/" />\n</appSettings>\n' "$port" > "$root/src/App_Data/site.config"

# A free port for the FastCGI server.
free() { ! (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
fcgi=$(( port < 55000 ? port + 10000 : port - 20000 ))
while ! free "$fcgi"; do fcgi=$((fcgi + 1)); done
free "$port" || { echo "port $port is in use" >&2; exit 1; }

rm -rf "$run/tmp"; mkdir -p "$run/tmp"
cat > "$run/nginx.conf" <<CONF
$([ "$(id -u)" != 0 ] || echo "user root;")
worker_processes 1;
pid $run/tmp/nginx.pid;
error_log $run/nginx.error.log;
events { worker_connections 64; }
http {
  access_log $run/nginx.access.log;
  client_body_temp_path $run/tmp/body;
  proxy_temp_path $run/tmp/proxy;
  fastcgi_temp_path $run/tmp/fastcgi;
  uwsgi_temp_path $run/tmp/uwsgi;
  scgi_temp_path $run/tmp/scgi;
  client_max_body_size 20m;
  server {
    listen 127.0.0.1:$port;
    root $root/src;
    location / {
      fastcgi_pass 127.0.0.1:$fcgi;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF

cd "$root/src"
export MONO_TRACE_LISTENER="${MONO_TRACE_LISTENER:-Console.Error}"   # Trace messages go to fastcgi.log
export TMPDIR="$run/tmp"   # compiled views per site: two sites of one folder must not share them
nohup fastcgi-mono-server4 "/applications=/:$root/src" "/socket=tcp:127.0.0.1:$fcgi" \
  < /dev/null > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"
"$(command -v nginx || echo /usr/sbin/nginx)" -p "$run" -c "$run/nginx.conf" -e "$run/nginx.error.log" -g 'daemon off;' \
  < /dev/null > "$run/nginx.log" 2>&1 &
echo $! > "$run/nginx.pid"

# Wait until the sign-in page answers (the first request starts the application; it can take a minute).
status() {
  exec 3<>"/dev/tcp/127.0.0.1/$port" || return 1
  printf 'GET /Account/Login HTTP/1.0\r\nHost: 127.0.0.1:%s\r\n\r\n' "$port" >&3
  timeout 120 head -n 1 <&3 | cut -d' ' -f2
  exec 3<&-
}
for _ in $(seq 1 180); do
  if [ "$(status 2>/dev/null)" = 200 ]; then echo "http://127.0.0.1:$port/"; exit 0; fi
  if ! alive "$run/fastcgi.pid" || ! alive "$run/nginx.pid"; then
    echo "the site did not start (logs in $run):" >&2
    tail -n 20 "$run/fastcgi.log" "$run/nginx.error.log" >&2 2>/dev/null || true
    PORT=$port bash "$root/scripts/stop.sh" >/dev/null 2>&1 || true
    exit 1
  fi
  sleep 1
done
echo "the site did not answer in time (logs in $run)" >&2
PORT=$port bash "$root/scripts/stop.sh" >/dev/null 2>&1 || true
exit 1
