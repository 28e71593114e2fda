#!/usr/bin/env bash
# For the relay stand-in (stubs/RelayStandIn), for tests and local runs: makes a self-signed TLS
# certificate for localhost (subjectAltName DNS:localhost, IP:127.0.0.1) and has this machine trust it,
# so the program's wss:// door (SOLVOMEX_RELAY_DOOR) reaches the stand-in with its TLS checks as they are.
# Usage: make-cert.sh [folder]   - default: cert/ next to this script, where the stand-in looks.
# Needs openssl and root (update-ca-certificates). The key is made on the machine; it is never committed.
set -euo pipefail
dir="${1:-$(cd "$(dirname "$0")" && pwd)/cert}"
mkdir -p "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 30 \
    -keyout "$dir/localhost.key" -out "$dir/localhost.crt" -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
    -addext "extendedKeyUsage=serverAuth" 2>/dev/null
chmod 600 "$dir/localhost.key"
# One trusted file per folder, so two checkouts on one machine do not replace each other's.
cp "$dir/localhost.crt" "/usr/local/share/ca-certificates/solvomex-relay-$(printf %s "$dir" | sha1sum | cut -c1-8).crt"
update-ca-certificates >/dev/null
echo "relay stand-in certificate: $dir/localhost.crt (trusted by this machine)"
