#!/usr/bin/env bash
# Stops the mail stand-ins that start.sh started (by their pid files).
dir=${BRIDAVIO_MAIL_DIR:-/tmp/bridavio-mail}
for name in imap smtp; do
  if [ -f "$dir/$name.pid" ]; then kill "$(cat "$dir/$name.pid")" 2>/dev/null || true; rm -f "$dir/$name.pid"; fi
done
