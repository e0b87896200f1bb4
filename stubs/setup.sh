#!/usr/bin/env bash
# Installs what the parts need on Debian and registers the catalog stand-in's ODBC driver.
# Safe to run again: it installs only what is missing.
set -euo pipefail
cd "$(dirname "$0")"
packages="mono-complete unixodbc libsqliteodbc sqlite3 gcc libc6-dev exiv2 xvfb xauth"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends $missing
fi
# The SQLite3 ODBC driver under the Access driver's name (see odbcinst.ini)
odbcinst -q -d -n "Microsoft Access Driver (*.mdb)" >/dev/null 2>&1 || odbcinst -i -d -f odbcinst.ini
# Native stand-ins for the Windows DLLs, copied beside each program by the build
mkdir -p native
for src in native-src/*.c; do
  name=$(basename "$src" .c)
  gcc -shared -fPIC -O2 -o "native/lib$name.so" "$src"
done
