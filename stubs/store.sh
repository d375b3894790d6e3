#!/usr/bin/env bash
# Makes a fresh sample device store in DIR for the device stand-in (layout: top of stubs/device.c),
# with the openssl command line:
#   1-local  a local key of type 1: a valid RSA signature certificate
#   2-cloud  a cloud key of type 71: an expired SM2 signature certificate, an SM2 encryption
#            certificate and a valid SM2 signature certificate; an organization seal (type 1, a
#            blank placeholder picture), a personal seal (type 2, bytes standing for SES data)
#            and two staff seals (blank placeholder pictures of two sizes)
set -eu
dir=${1:?usage: store.sh DIR}
rm -rf "$dir"
mkdir -p "$dir/1-local" "$dir/2-cloud/seals" "$dir/2-cloud/staff"
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT

# A key pair file: the certificate, then its private key.
keypair() { # OUT KEY CN KEYUSAGE [openssl req options]
  local out=$1 key=$2 cn=$3 usage=$4
  shift 4
  openssl req -x509 -new -key "$key" -subj "/CN=$cn" -days 3650 -addext "keyUsage=critical,$usage" "$@" > "$work/cert.pem"
  cat "$work/cert.pem" "$key" > "$out"
}

echo 1 > "$dir/1-local/type"
openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out "$work/rsa.key" 2> /dev/null
keypair "$dir/1-local/1-sign.pem" "$work/rsa.key" "local signer" digitalSignature,nonRepudiation -sha256

echo 71 > "$dir/2-cloud/type"
touch "$dir/2-cloud/cloud"
for name in expired encrypt sign; do
  openssl genpkey -algorithm EC -pkeyopt ec_paramgen_curve:SM2 -out "$work/$name.key"
done
# openssl ca, the one command here that takes the validity dates, signs the expired certificate.
printf '%s\n' '[ca]' 'default_ca = self' '[self]' 'database = index.txt' 'new_certs_dir = .' 'serial = serial' \
  'copy_extensions = copy' 'policy = policy' 'unique_subject = no' '[policy]' 'commonName = supplied' > "$work/ca.cnf"
touch "$work/index.txt"
openssl req -new -key "$work/expired.key" -subj "/CN=cloud signer (expired)" -sm3 \
  -addext keyUsage=critical,digitalSignature,nonRepudiation -out "$work/expired.csr"
(cd "$work" && openssl ca -batch -selfsign -notext -rand_serial -config ca.cnf -keyfile expired.key -in expired.csr \
  -md sm3 -startdate 20200101000000Z -enddate 20210101000000Z -out cert.pem 2> /dev/null)
cat "$work/cert.pem" "$work/expired.key" > "$dir/2-cloud/1-expired.pem"
keypair "$dir/2-cloud/2-encrypt.pem" "$work/encrypt.key" "cloud encrypter" keyEncipherment -sm3
keypair "$dir/2-cloud/3-sign.pem" "$work/sign.key" "cloud signer" digitalSignature,nonRepudiation -sm3

# A blank picture (Netpbm bitmap) of the given size.
blank() { # WIDTH HEIGHT
  printf 'P1\n%d %d\n' "$1" "$2"
  for ((i = 0; i < $1 * $2; i++)); do printf '0\n'; done
}
blank 32 32 > "$dir/2-cloud/seals/1-1-organization"
printf 'SES personal seal data' > "$dir/2-cloud/seals/2-2-personal"
blank 16 16 > "$dir/2-cloud/staff/1-staff"
blank 24 24 > "$dir/2-cloud/staff/2-staff"
