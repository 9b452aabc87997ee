#!/usr/bin/env bash
# Stand-in for the doctor's signing certificate of the OBDANIA (Campania HCV screening) services:
# makes a test key pair with openssl and lays, in each folder given (the program's, the tests',
# the services stand-in's output folders), the PKCS#12 file the plug-in opens,
# "cert\campania_prod.pfx" (backslash in the name, as the code writes the path; also as
# cert/campania_prod.pfx, where Mono looks with MONO_IOMAP=all), with the password CampaniaHCV
# opens it with, and the public certificate campania_prod.cer, which the services stand-in
# verifies the signatures with; also altro_medico.cer, the certificate of another key, which
# verifies none of them (for the tests).
# Usage: bash stubs/certs/obdania.sh FOLDER...
set -euo pipefail
out="$(cd "$(dirname "$0")" && pwd)/generated"
mkdir -p "$out"
if [ ! -f "$out/campania_prod.pfx" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=SPSGPP62C15F839W/O=Test HCV/C=IT" \
        -keyout "$out/campania_prod.key" -out "$out/campania_prod.cer" 2>/dev/null
    # Legacy algorithms (3DES, SHA-1 MAC): Mono reads no other PKCS#12.
    openssl pkcs12 -export -inkey "$out/campania_prod.key" -in "$out/campania_prod.cer" \
        -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 \
        -passout pass:CERT_PASSWORD -out "$out/campania_prod.pfx"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=ALTRO MEDICO/C=IT" \
        -keyout "$out/altro_medico.key" -out "$out/altro_medico.cer" 2>/dev/null
fi
for dir in "$@"; do
    mkdir -p "$dir/cert"
    cp "$out/campania_prod.pfx" "$dir/cert\\campania_prod.pfx"
    cp "$out/campania_prod.pfx" "$dir/cert/campania_prod.pfx"
    cp "$out/campania_prod.cer" "$out/altro_medico.cer" "$dir/"
done
echo "OBDANIA test certificate laid in: $*"
