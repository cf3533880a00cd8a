#!/bin/sh
# Builds sample.cus (a 7z archive holding one SQLite database) from the SQL text of the test data.
# Needs Debian's sqlite3 and p7zip (7zr). Usage: 001_CubeViewer/make-sample.sh [out.cus] [picture-server host:port]
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=$(realpath -m "${1:-sample.cus}")
server=${2:-127.0.0.1:18080}
tmp=$(mktemp -d)
sed "s/127.0.0.1:18080/$server/" "$here/../tests/Enterprise.Tests/CubeViewer/sample.sql" | sqlite3 "$tmp/report.db"
rm -f "$out"
(cd "$tmp" && 7zr a -bd "$out" report.db >/dev/null)
rm -rf "$tmp"
echo "$out"
