#!/usr/bin/env bash
# Stand-in for the directory (LDAP server): Debian's slapd on 127.0.0.1, loaded with a small PKI
# made here with openssl. Settings: ANNUAIRE_PORT (3389) and ANNUAIRE_DOSSIER
# (/tmp/libscor-annuaire), where the keys, certificates and the CRL are written for the tests.
# Entries, under o=libscor:
#   cn=AC-RACINE-TEST        root CA                        cACertificate;binary
#   cn=AC-FACTURATION-TEST   intermediate CA, issuer name   cACertificate;binary and
#                            accepted by Certificats.IsValid certificateRevocationList;binary
#   cn=AMO-TEST              valid end certificate          userCertificate;binary
#   cn=AMO-REVOQUE           revoked in the CRL
#   cn=AMO-PERIME            expired
#   cn=AMO-AUTRE-O           another organisation
#   cn=AMO-SANS-CHIFFREMENT  without the keyEncipherment key usage
set -euo pipefail
PORT=${ANNUAIRE_PORT:-3389}
DOSSIER=${ANNUAIRE_DOSSIER:-/tmp/libscor-annuaire}
O=GIE-SESAM-VITALE-TEST

# Un annuaire déjà lancé depuis ce dossier est arrêté
if [ -f "$DOSSIER/slapd.pid" ]; then
    kill "$(cat "$DOSSIER/slapd.pid")" 2>/dev/null || true
    sleep 1
fi
rm -rf "$DOSSIER"
mkdir -p "$DOSSIER/db" "$DOSSIER/emis"
cd "$DOSSIER"

cat > ac.cnf <<FIN
[ ca ]
default_ca = ac
[ ac ]
database = index.txt
new_certs_dir = emis
serial = serial
crlnumber = crlnumber
certificate = AC-FACTURATION-TEST.pem
private_key = AC-FACTURATION-TEST.key
default_md = sha256
default_days = 365
default_crl_days = 30
policy = politique
unique_subject = no
[ politique ]
commonName = supplied
organizationName = supplied
[ ac_ext ]
basicConstraints = critical, CA:true
keyUsage = critical, keyCertSign, cRLSign
[ fin ]
keyUsage = digitalSignature, nonRepudiation, keyEncipherment
[ fin_sans_chiffrement ]
keyUsage = digitalSignature, nonRepudiation
FIN
touch index.txt
echo 1000 > serial
echo 1000 > crlnumber

openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout AC-RACINE-TEST.key -out AC-RACINE-TEST.pem \
    -subj "/CN=AC-RACINE-TEST/O=$O" -config ac.cnf -extensions ac_ext 2>/dev/null
openssl req -new -newkey rsa:2048 -nodes -keyout AC-FACTURATION-TEST.key -out AC-FACTURATION-TEST.csr \
    -subj "/CN=AC-FACTURATION-TEST/O=$O" 2>/dev/null
openssl x509 -req -in AC-FACTURATION-TEST.csr -CA AC-RACINE-TEST.pem -CAkey AC-RACINE-TEST.key -CAcreateserial \
    -days 3650 -extfile ac.cnf -extensions ac_ext -out AC-FACTURATION-TEST.pem 2>/dev/null

# Certificat final: nom, organisation, extension, options de openssl ca
certificat() {
    openssl req -new -newkey rsa:2048 -nodes -keyout "$1.key" -out "$1.csr" -subj "/CN=$1/O=$2" 2>/dev/null
    openssl ca -batch -notext -config ac.cnf -extensions "$3" -in "$1.csr" -out "$1.pem" "${@:4}" 2>/dev/null
}
certificat AMO-TEST "$O" fin
certificat AMO-REVOQUE "$O" fin
certificat AMO-PERIME "$O" fin -startdate 20200101000000Z -enddate 20210101000000Z
certificat AMO-AUTRE-O AUTRE-ORGANISME fin
certificat AMO-SANS-CHIFFREMENT "$O" fin_sans_chiffrement
openssl ca -config ac.cnf -revoke AMO-REVOQUE.pem 2>/dev/null
openssl ca -config ac.cnf -gencrl -out AC-FACTURATION-TEST.crl.pem 2>/dev/null
openssl crl -in AC-FACTURATION-TEST.crl.pem -outform DER -out AC-FACTURATION-TEST.crl

ldif="dn: o=libscor
objectClass: organization
o: libscor
"
for pem in *.pem; do
    nom=${pem%.pem}
    case $nom in *.crl) continue ;; esac
    openssl x509 -in "$pem" -outform DER -out "$nom.cer"
    case $nom in
        AC-*) attributs="objectClass: pkiCA
cn: $nom
cACertificate;binary:< file://$DOSSIER/$nom.cer" ;;
        *) attributs="objectClass: pkiUser
cn: $nom
userCertificate;binary:< file://$DOSSIER/$nom.cer" ;;
    esac
    [ "$nom" = AC-FACTURATION-TEST ] && attributs="$attributs
certificateRevocationList;binary:< file://$DOSSIER/$nom.crl"
    ldif="$ldif
dn: cn=$nom,o=libscor
objectClass: applicationProcess
$attributs
"
done
printf '%s' "$ldif" > annuaire.ldif

cat > slapd.conf <<FIN
include /etc/ldap/schema/core.schema
pidfile $DOSSIER/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
suffix "o=libscor"
directory $DOSSIER/db
FIN
slapadd -q -f slapd.conf -l annuaire.ldif
slapd -f slapd.conf -h "ldap://127.0.0.1:$PORT/"
for i in $(seq 50); do
    ldapsearch -x -H "ldap://127.0.0.1:$PORT" -b o=libscor -s base >/dev/null 2>&1 && exit 0
    sleep 0.2
done
echo "slapd ne répond pas sur le port $PORT" >&2
exit 1
