#!/usr/bin/env bash
# Stops the site that scripts/start.sh started on ${PORT:-8080}, by the pids in .run/<port>/.
set -uo pipefail
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
run="$root/.run/${PORT:-8080}"
for name in nginx fastcgi; do
  file="$run/$name.pid"
  [ -f "$file" ] || continue
  pid="$(cat "$file")"
  if kill "$pid" 2>/dev/null; then
    for _ in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
    kill -9 "$pid" 2>/dev/null || true
    echo "stopped $name ($pid)"
  fi
  rm -f "$file"
done
