#!/usr/bin/env bash
# Makes a throwaway self-signed RSA test certificate (serial 0A1B2C3D4E) and puts it into Mono's
# current-user stores: My with its private key, and Trust so that CMS verification trusts it.
# certmgr prints serials byte-reversed. Running it again adds nothing new.
set -euo pipefail
dir=$(mktemp -d)
trap 'rm -rf "$dir"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -set_serial 0x0A1B2C3D4E \
  -subj "/CN=Security Test" -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
openssl pkcs12 -export -passout pass:test -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 \
  -inkey "$dir/key.pem" -in "$dir/cert.pem" -out "$dir/cert.pfx"
openssl x509 -in "$dir/cert.pem" -outform DER -out "$dir/cert.cer"
if [[ $(certmgr -list -c My) != *"Serial Number: 4E3D2C1B0A"* ]]; then
  certmgr -add -c -p test My "$dir/cert.pfx" >/dev/null
  certmgr -importKey -c -p test My "$dir/cert.pfx" >/dev/null
  certmgr -add -c Trust "$dir/cert.cer" >/dev/null
fi
