#!/usr/bin/env bash
# Stand-in for CouchDB: starts pouchdb-server, a CouchDB-compatible server from npm, in memory on
# 127.0.0.1:5984, creates the admin account that CouchDB:User in src/appsettings.json names and
# loads the schema of couchdb/ for the centres of CouchDB:DbNameUtenti. Stop it with stop.sh.
set -euo pipefail
cd "$(dirname "$0")"
[ -d node_modules/pouchdb-server ] || npm ci --no-audit --no-fund
rm -rf run && mkdir run
(cd run && exec ../node_modules/.bin/pouchdb-server -m -n -o 127.0.0.1 -p 5984 > server.log 2>&1) &
echo $! > run/server.pid
for _ in $(seq 60); do
    curl -s http://127.0.0.1:5984/ >/dev/null && break
    sleep 0.5
done
read -r user centres < <(node -e '
const couch = require("../../src/appsettings.json").CouchDB;
console.log(couch.User, ...new Set(Object.values(couch.DbNameUtenti)));')
curl -sf -X PUT "http://127.0.0.1:5984/_config/admins/${user%%:*}" -H 'Content-Type: application/json' \
    -d "\"${user#*:}\"" >/dev/null
../../couchdb/setup.sh http://127.0.0.1:5984 "$user" $centres
echo "CouchDB stand-in on http://127.0.0.1:5984 (pid $(cat run/server.pid))"
