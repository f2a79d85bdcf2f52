#!/usr/bin/env bash
# Makes this project's stand-in install package (the real, signed extension package is another
# program's and is not rebuilt here): zips package/ with mimetype first, signs every file with a
# fresh self-signed staging certificate in META-INF/signatures.xml, and prints the two SHA-256
# values that InstallerPins (src/InstallLogic.cs) pins. The private key is thrown away.
# Needs openssl, xmlsec1 and zip. Usage: bash stubs/make-package.sh
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out="$here/RalbeNex-Illustrator-Candidate.zxp"
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
cp -r "$here/package" "$work/package"
cd "$work/package"
openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -subj "/CN=RalbeNex Illustrator staging (self-signed)" \
    -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null

# SignedXml cannot resolve file URIs, so the files are listed in a Manifest that the SignedInfo
# covers through one same-document reference.
{
    printf '<?xml version="1.0" encoding="UTF-8"?>\n<signatures>\n'
    printf '<Signature xmlns="http://www.w3.org/2000/09/xmldsig#">\n<SignedInfo>\n'
    printf '<CanonicalizationMethod Algorithm="http://www.w3.org/TR/2001/REC-xml-c14n-20010315"/>\n'
    printf '<SignatureMethod Algorithm="http://www.w3.org/2001/04/xmldsig-more#rsa-sha256"/>\n'
    printf '<Reference URI="#files"><DigestMethod Algorithm="http://www.w3.org/2001/04/xmlenc#sha256"/><DigestValue/></Reference>\n'
    printf '</SignedInfo>\n<SignatureValue/>\n<KeyInfo><X509Data/></KeyInfo>\n<Object><Manifest Id="files">\n'
    find . -type f | sed 's|^\./||' | LC_ALL=C sort | while read -r name; do
        digest=$(openssl dgst -sha256 -binary "$name" | base64)
        printf '<Reference URI="%s"><DigestMethod Algorithm="http://www.w3.org/2001/04/xmlenc#sha256"/><DigestValue>%s</DigestValue></Reference>\n' "$name" "$digest"
    done
    printf '</Manifest></Object>\n</Signature>\n</signatures>\n'
} > "$work/template.xml"
mkdir META-INF
xmlsec1 --sign --privkey-pem "$work/key.pem,$work/cert.pem" --id-attr:Id Manifest \
    --output META-INF/signatures.xml "$work/template.xml"

rm -f "$out"
zip -q -X -0 "$out" mimetype
zip -q -X -r -D "$out" . -x mimetype
echo "PackageSha256     = $(sha256sum "$out" | cut -d' ' -f1)"
echo "CertificateSha256 = $(openssl x509 -in "$work/cert.pem" -outform DER | sha256sum | cut -d' ' -f1)"
