#!/usr/bin/env bash
# Stand-in for the SORESA signing certificate of the Campania therapy-plan plug-ins: makes a
# throw-away RSA key and self-signed certificate (openssl) and lays, in each folder given as an
# argument, "cert\soresa_test.pfx" (PKCS#12 with the password both plug-ins open it with; the
# backslash is in the file name, as the code writes the path) and cert/soresa_test.cer (the
# public part), which the services' stand-in checks the X-Signature-Payload with. Nothing of it
# is committed.
#   bash stubs/certs/soresa.sh src/bin/Debug/net48 tests/MilleExtractor.Tests/bin/Debug/net48 ...
set -euo pipefail
[ $# -gt 0 ] || { echo "uso: $0 cartella..." >&2; exit 1; }
tmp="$(mktemp -d)"
trap 'rm -rf "$tmp"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=MMG Millewin test SORESA" \
    -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2>/dev/null
# Legacy PKCS#12 ciphers: Mono's reader does not know OpenSSL 3's default (AES, PBKDF2).
openssl pkcs12 -export -inkey "$tmp/key.pem" -in "$tmp/cert.pem" -out "$tmp/soresa_test.pfx" \
    -passout pass:YOUR_CERTIFICATE_PASSWORD -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
openssl x509 -in "$tmp/cert.pem" -outform der -out "$tmp/soresa_test.cer"
for dir in "$@"; do
    mkdir -p "$dir/cert"
    cp "$tmp/soresa_test.cer" "$dir/cert/"
    # The code's path cert\soresa_test.pfx is one file name (Mono finds it, with MONO_IOMAP too).
    cp "$tmp/soresa_test.pfx" "$dir/cert\\soresa_test.pfx"
done
echo "SORESA test certificate laid in: $*"
