#!/usr/bin/env bash
# Creates the CouchDB databases and design documents that the service reads, and each centre's
# cloud documents; run again, it updates the design documents and keeps the data.
# Usage: couchdb/setup.sh URL NAME:PASSWORD CENTRE...
set -euo pipefail
url=${1%/}
auth=$2
shift 2
here=$(dirname "$0")

couch() { curl -s -u "$auth" -H 'Content-Type: application/json' "$@"; }

put_design() { # database, design document file
    local id rev
    id=_design/$(basename "$2" .json)
    rev=$(couch "$url/$1/$id" | sed -n 's/.*"_rev":"\([^"]*\)".*/\1/p')
    couch -X PUT "$url/$1/$id${rev:+?rev=$rev}" --data @"$2" >/dev/null
}

couch -X PUT "$url/globale" >/dev/null
put_design globale "$here/clienti.json"
for centre in "$@"; do
    couch -X PUT "$url/$centre" >/dev/null
    put_design "$centre" "$here/clienti.json"
    put_design "$centre" "$here/wallet.json"
    couch -X PUT "$url/${centre}_eventi" >/dev/null
    for doc in RICARICA RICARICA_FTF; do
        couch -X PUT "$url/${centre}_eventi/$doc" --data '{"importo": 0, "ricarica": 0, "data_caricamento": ""}' >/dev/null
    done
done
