#!/usr/bin/env bash
# Builds the project and runs all its tests on a clean checkout: installs what is missing from Debian's
# packages, starts dovecot on this machine for the IMAP tests, runs `dotnet test`, then stops dovecot.
set -euo pipefail
cd "$(dirname "$0")/.."

need=()
command -v soffice >/dev/null || need+=(libreoffice-writer-nogui)
command -v dovecot >/dev/null || need+=(dovecot-imapd)
command -v pdfdetach >/dev/null || need+=(poppler-utils)
command -v unzip >/dev/null || need+=(unzip)
if [ ${#need[@]} -gt 0 ]; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends "${need[@]}"
fi

imap=$(mktemp -d /tmp/ixnovel-imap.XXXXXX)
chmod 755 "$imap"
mkdir "$imap/mail"
chown nobody:nogroup "$imap/mail"
echo "tester:{PLAIN}secret" > "$imap/passwd"
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
sed "s#@DIR@#$imap#g; s#@PORT@#$port#g" tests/dovecot.conf > "$imap/dovecot.conf"
dovecot -c "$imap/dovecot.conf"
trap 'dovecot -c "$imap/dovecot.conf" stop; rm -rf "$imap"' EXIT

export IXNOVEL_IMAP_HOST=127.0.0.1 IXNOVEL_IMAP_PORT=$port IXNOVEL_IMAP_USER=tester IXNOVEL_IMAP_PASSWORD=secret
dotnet test
