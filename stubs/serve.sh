#!/usr/bin/env bash
# Stand-in for the launcher's server (a game's server, not rebuilt): its API and download host,
# static files from stubs/server on http://localhost:8080. Zips the stand-in client into the packages first.
set -e
cd "$(dirname "$0")"
rm -f server/ragemp.zip server/update.zip
python3 -m zipfile -c server/ragemp.zip ragemp_v.exe
cp server/ragemp.zip server/update.zip
exec python3 -m http.server 8080 --bind 127.0.0.1 --directory server
