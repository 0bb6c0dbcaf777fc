#!/usr/bin/env bash
# Stand-in for the company's ICP-Brasil A1 certificate and for the municipal servers' TLS
# certificates: a test CA (CN=AC TESTE NFSE), the company signing certificate (empresa.pfx) and a
# TLS server certificate for every host the code names in URLs (servidor.pfx, loaded by
# stubs/Prefeituras). Writes $HOME/.nfse-teste/ and installs the CA (Trust) and the company
# certificate with its key (My) into Mono's user stores. Safe to run again: keeps what exists.
set -euo pipefail

PASTA="$HOME/.nfse-teste"
SENHA=1234
EMPRESA="CN=EMPRESA TESTE NFSE LTDA:11222333000181"
PBE=(-certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1)

# Hosts of the services the code names (src/) over https, plus this machine.
HOSTS="nfe.prefeitura.sp.gov.br smarapd.novaodessa.sp.gov.br tributacao.smarapd.com.br
v2-ws-homologacao.giss.com.br ws-guarulhos.giss.com.br ws-jundiai.giss.com.br
wshml.sigissweb.com wshml2.sigissweb.com wsararas.sigissweb.com wsconchal.sigissweb.com
wscordeiro.sigissweb.com wsitirapina.sigissweb.com wsleme.sigissweb.com
wssantabarbara.sigissweb.com wssantagertrudes.sigissweb.com wssumare.sigissweb.com
wsvalinhos.sigissweb.com nfse.saopedro.sp.gov.br homologacao.siltecnologia.com.br
tributario.bauru.sp.gov.br abrasfmogimirim.meumunicipio.online
testemogimirimabrasf.meumunicipio.online reformatributaria.cidade360.cloud localhost"
IPS="127.0.0.1"

mkdir -p "$PASTA"
cd "$PASTA"

# Test CA
if [ ! -f ca.key ] || [ ! -f ca.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -keyout ca.key -out ca.crt \
        -subj "/CN=AC TESTE NFSE" \
        -addext "basicConstraints=critical,CA:TRUE" \
        -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
    rm -f empresa.pfx servidor.pfx Trust.hash My.hash
fi

# emite NOME "SUJEITO" EXTENSOES [-certfile ca.crt]: key, certificate signed by the CA, legacy-PBE PFX
emite() {
    printf '%s\n' "$3" > "$1.ext"
    openssl req -new -newkey rsa:2048 -nodes -keyout "$1.key" -out "$1.csr" -subj "$2" 2>/dev/null
    openssl x509 -req -sha256 -days 1825 -in "$1.csr" -CA ca.crt -CAkey ca.key -CAcreateserial \
        -extfile "$1.ext" -out "$1.crt" 2>/dev/null
    openssl pkcs12 -export -inkey "$1.key" -in "$1.crt" "${@:4}" -passout "pass:$SENHA" \
        "${PBE[@]}" -out "$1.pfx"
    rm -f "$1.csr"
}

# Company signing certificate (single CN: "razão social:CNPJ")
if [ ! -f empresa.pfx ]; then
    emite empresa "/$EMPRESA" "basicConstraints=CA:FALSE
keyUsage=critical,digitalSignature,nonRepudiation,keyEncipherment"
    rm -f My.hash
fi

# TLS server certificate: remade when the host list changes
SAN="subjectAltName=$(for h in $HOSTS; do printf 'DNS:%s,' "$h"; done; for i in $IPS; do printf 'IP:%s,' "$i"; done)"
SAN="${SAN%,}"
EXT_SERVIDOR="basicConstraints=CA:FALSE
keyUsage=critical,digitalSignature,keyEncipherment
extendedKeyUsage=serverAuth
$SAN"
if [ ! -f servidor.pfx ] || [ "$(cat servidor.ext 2>/dev/null)" != "$EXT_SERVIDOR" ]; then
    emite servidor "/CN=localhost" "$EXT_SERVIDOR" -certfile ca.crt
fi

# Mono stores: the CA trusted, the company certificate with its key in My. An entry already
# installed by this script (hash kept in LOJA.hash) is left alone; otherwise entries with the same
# subject (older runs) are removed first, so nothing is duplicated.
hashes() {
    certmgr -list -c "$1" | awk -v s="$2" '/Subject Name:/ { sub(/.*Subject Name: */, ""); n = $0 }
        /Unique Hash:/ && n == s { print $NF }'
}
# instala LOJA SUJEITO ARGUMENTOS-DO-CERTMGR...
instala() {
    local h
    if [ -f "$1.hash" ] && hashes "$1" "$2" | grep -x "$(cat "$1.hash")" >/dev/null; then
        return
    fi
    for h in $(hashes "$1" "$2"); do
        certmgr -del -c "$1" "$h" >/dev/null
    done
    certmgr -add -c "${@:3:$#-3}" "$1" "${@:$#}" >/dev/null
    hashes "$1" "$2" | head -1 > "$1.hash"
}
instala Trust "CN=AC TESTE NFSE" ca.crt
cert-sync --quiet --user ca.crt >/dev/null
instala My "$EMPRESA" -p "$SENHA" empresa.pfx
# The code opens the store as "MY" (Windows spelling); Mono's store folder is "My" and the
# file system is case-sensitive (MONO_IOMAP maps backslashes only): both names, one folder.
LOJAS="${XDG_CONFIG_HOME:-$HOME/.config}/.mono/certs"
[ -e "$LOJAS/MY" ] || [ -L "$LOJAS/MY" ] || ln -s My "$LOJAS/MY"
