#!/usr/bin/env bash
# Starts the local mail stand-ins in the background, on the ports and with the logins of the
# client config (default: the shipped BridaVio.SetupActions configClient.plain.dat):
#   IMAP licence mailbox (always empty)  -> imap_server.py
#   SMTP with STARTTLS + AUTH, mail kept as .eml in $BRIDAVIO_MAIL_DIR/sent -> smtp_server.py
# State (certificate, pid files, logs, received mail) lives in $BRIDAVIO_MAIL_DIR (default
# /tmp/bridavio-mail). A server that is already running is left as it is. Stop: stop.sh
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
cfg=${1:-$here/../../BridaVio.SetupActions/src/configClient.plain.dat}
dir=${BRIDAVIO_MAIL_DIR:-/tmp/bridavio-mail}
py=/usr/bin/python3; [ -x "$py" ] || py=python3
mkdir -p "$dir/sent"

running() { [ -f "$dir/$1.pid" ] && kill -0 "$(cat "$dir/$1.pid")" 2>/dev/null; }
start() {
  local name=$1; shift
  if running "$name"; then echo "$name stand-in already running"; return; fi
  nohup "$py" "$@" >"$dir/$name.log" 2>&1 &
  echo $! >"$dir/$name.pid"
}

start imap "$here/imap_server.py" "$cfg"
if ! running smtp && ! openssl x509 -checkend 86400 -noout -in "$dir/cert.pem" >/dev/null 2>&1; then
  # A self-signed certificate for localhost, made here when there is none (or it is about to
  # expire). MailKit checks the server certificate and the code sets no validation callback, so
  # the certificate is added to this user's Mono trust store (~/.config/.mono/new-certs/Trust).
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=localhost \
    -addext subjectAltName=DNS:localhost -keyout "$dir/key.pem" -out "$dir/cert.pem" >/dev/null 2>&1
fi
cert-sync --quiet --user "$dir/cert.pem"
start smtp "$here/smtp_server.py" "$cfg" "$dir/cert.pem" "$dir/key.pem" "$dir/sent"

# Wait until both answer (at most ~10 s).
ports=$("$py" -c 'import json,sys; c=json.load(open(sys.argv[1],encoding="utf-8-sig")); print(c["ImapPort"], c["SmtpPort"])' "$cfg")
for p in $ports; do
  for _ in $(seq 50); do
    (exec 3<>"/dev/tcp/localhost/$p") 2>/dev/null && break
    sleep 0.2
  done
done
cat "$dir/imap.log" "$dir/smtp.log"
