#!/usr/bin/env bash
# Installs the Debian packages the site and the tests need; does nothing when all are there.
set -euo pipefail
packages="mono-complete mono-fastcgi-server4 nginx-light sqlite3 libsqlite3-0"
missing=""
for p in $packages; do
  dpkg -s "$p" 2>/dev/null | grep -q '^Status: install ok installed' || missing="$missing $p"
done
[ -z "$missing" ] && exit 0
sudo=""; [ "$(id -u)" = 0 ] || sudo="sudo"
echo "setup: installing$missing" >&2
export DEBIAN_FRONTEND=noninteractive
$sudo apt-get update -qq >/dev/null
$sudo apt-get install -y -qq $missing >/dev/null
