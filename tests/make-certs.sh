#!/usr/bin/env bash
# Makes the test CA, its CRL and RSA certificates with openssl (once, kept beside Mono's store so
# that store and files stay one set), and puts them into Mono's LocalMachine store: user1, user2, gateway and untrusted into My with their keys,
# the CA into both trust stores, the CRL into CA and Root. Needs root.
set -euo pipefail
dir=/usr/share/.mono/sslgatenet-test-certs
mkdir -p "$dir"
cd "$dir"
pass=test
if [ ! -f ca.crl ]; then
  rm -f ./*.crt ./*.key ./*.pfx index.txt*
  : > index.txt
  cat > ca.cnf <<'CNF'
[ca]
default_ca = test_ca
[test_ca]
database = index.txt
default_md = sha256
default_crl_days = 3650
crl_extensions = crl_ext
[crl_ext]
authorityKeyIdentifier = keyid:always
[ca_ext]
basicConstraints = critical, CA:true
keyUsage = critical, keyCertSign, cRLSign
subjectKeyIdentifier = hash
[user_ext]
basicConstraints = CA:false
keyUsage = digitalSignature, keyEncipherment, dataEncipherment
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid
subjectAltName = DNS:localhost, IP:127.0.0.1
CNF
  # privateKeyUsagePeriod (2.5.29.16) of user1: notBefore and notAfter as GeneralizedTime
  hex() { printf %s "$1" | od -An -tx1 | tr -d ' \n'; }
  echo "2.5.29.16 = DER:30228010$(hex 20250101000000Z)8110$(hex 20361231235959Z)" | sed 's/8010/800F/; s/8110/810F/' > pkup.cnf
  # Mono's key store rejects a private key whose D or CRT values are shorter than their full length
  new_key() {
    while :; do
      openssl genrsa -out "$1" 2048 2>/dev/null
      read -r d p q dp dq qinv <<< "$(openssl rsa -traditional -in "$1" -outform DER 2>/dev/null | openssl asn1parse -inform DER \
        | sed -nE 's/.*l= *([0-9]+) prim: INTEGER.*/\1/p' | tail -n +4 | tr '\n' ' ')"
      [ "$d" -ge 256 ] && [ "$p" -ge 128 ] && [ "$q" -ge 128 ] && [ "$dp" -ge 128 ] && [ "$dq" -ge 128 ] && [ "$qinv" -ge 128 ] && break
    done
  }
  new_key ca.key
  openssl req -x509 -key ca.key -out ca.crt -days 3650 -set_serial 0x5A000001 \
    -subj "/CN=SSLGateNet Test CA" -config ca.cnf -extensions ca_ext 2>/dev/null
  make_user() { # name serial subject [extra extension file]
    new_key "$1.key"
    openssl req -new -key "$1.key" -out "$1.csr" -subj "$3" 2>/dev/null
    cat ca.cnf > "$1.cnf"
    [ -z "${4:-}" ] || { echo "[user_ext]"; sed -n '/^\[user_ext\]/,$p' ca.cnf | tail -n +2; cat "$4"; } >> "$1.cnf"
    openssl x509 -req -in "$1.csr" -CA ca.crt -CAkey ca.key -set_serial "$2" -days 3650 -sha256 \
      -extfile "$1.cnf" -extensions user_ext -out "$1.crt" 2>/dev/null
    openssl pkcs12 -export -in "$1.crt" -inkey "$1.key" -out "$1.pfx" -passout pass:$pass \
      -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
    rm -f "$1.csr" "$1.cnf"
  }
  make_user user1 0x5A000011 "/CN=SSLGateNet Test User One/O=SSLGateNet" pkup.cnf
  make_user user2 0x5A000012 "/CN=SSLGateNet Test User Two/O=SSLGateNet"
  make_user gateway 0x5A000013 "/CN=localhost/O=SSLGateNet"
  # a server certificate that chains to no trusted CA
  new_key untrusted.key
  openssl req -x509 -key untrusted.key -out untrusted.crt -days 3650 -set_serial 0x5A000099 \
    -subj "/CN=localhost" -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" 2>/dev/null
  openssl pkcs12 -export -in untrusted.crt -inkey untrusted.key -out untrusted.pfx -passout pass:$pass \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
  openssl ca -gencrl -config ca.cnf -keyfile ca.key -cert ca.crt -out ca.crl.pem 2>/dev/null
  openssl crl -in ca.crl.pem -outform DER -out ca.crl
fi
store=/usr/share/.mono/certs
mkdir -p "$store/My"
[ -e "$store/MY" ] || ln -s My "$store/MY"
for user in user1 user2 gateway untrusted; do
  certmgr -add -c -m My "$user.crt" >/dev/null
  certmgr -importKey -c -m -p $pass My "$user.pfx" >/dev/null
done
certmgr -add -c -m Root ca.crt >/dev/null
cert-sync --quiet ca.crt >/dev/null
certmgr -add -crl -m CA ca.crl >/dev/null
certmgr -add -crl -m Root ca.crl >/dev/null
echo "test certificates installed from $dir"
