#!/usr/bin/env bash
# Signs the service setup stand-in: makes a code-signing certificate once, trusts it in this
# machine's Root store (Mono's "Trust"), and writes the signed copy to the given path.
set -euo pipefail
in=$1 out=$2 dir=$3
mkdir -p "$dir"
if [ ! -f "$dir/signer.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=GarneVel Build Signing" \
    -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,digitalSignature,keyCertSign \
    -addext extendedKeyUsage=codeSigning -keyout "$dir/signer.key" -out "$dir/signer.crt" 2>/dev/null
fi
serial=$(openssl x509 -in "$dir/signer.crt" -noout -serial | cut -d= -f2)
certmgr -list -c -m Trust | grep -q "Serial Number: $serial" || certmgr -add -c -m Trust "$dir/signer.crt" >/dev/null
rm -f "$out"
osslsigncode sign -certs "$dir/signer.crt" -key "$dir/signer.key" -h sha256 -in "$in" -out "$out" >/dev/null
