#!/usr/bin/env bash
# Test helper: makes a self-signed certificate for SUBJECT valid from START to END (YYYYMMDDHHMMSSZ)
# and imports it into the Mono CurrentUser\My store of the current HOME, with its private key
# unless the fourth argument is "nokey".
set -e
cd "$(mktemp -d)"
# Mono cannot sign with a key whose private exponent or CRT values are a byte short ("missing CRT").
until openssl req -new -newkey rsa:2048 -nodes -keyout k.pem -out r.csr -subj "$1" 2>/dev/null &&
  openssl rsa -in k.pem -traditional -outform DER 2>/dev/null | openssl asn1parse -inform DER |
  awk -F'l= *' '(NR == 5 && $3 < 256) || (NR >= 8 && NR <= 10 && $3 < 128) { short = 1 } END { exit short }'; do :; done
printf '[ca]\ndefault_ca=d\n[d]\ndatabase=index.txt\nnew_certs_dir=.\npolicy=p\nserial=serial\ndefault_md=sha256\n[p]\ncommonName=supplied\norganizationName=optional\norganizationIdentifier=optional\nlocalityName=optional\ncountryName=optional\n' > ca.cnf
touch index.txt; echo 01 > serial
openssl ca -batch -config ca.cnf -selfsign -keyfile k.pem -in r.csr -out c.pem -startdate "$2" -enddate "$3" -notext -preserveDN 2>/dev/null
openssl x509 -in c.pem -outform DER -out c.cer
certmgr -add -c My c.cer >/dev/null
if [ "$4" != nokey ]; then
  openssl pkcs12 -export -in c.pem -inkey k.pem -out c.pfx -passout pass:pw -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
  certmgr -importKey -c -p pw My c.pfx >/dev/null
fi
openssl x509 -in c.pem -noout -fingerprint -sha1 | sed 's/.*=//; s/://g'
