#!/usr/bin/env python3
"""Stand-in SMTP server for the mail the suite sends, for local runs and tests only.

Offers STARTTLS (certificate and key given on the command line) and AUTH PLAIN/LOGIN after TLS,
accepting the SmtpUser/SmtpPass of the client config. Every accepted message is written as an
.eml file into the sink folder, where a run or a test can read it. Nothing is relayed.
Uses Debian's python3-aiosmtpd.

usage: smtp_server.py CONFIG_JSON CERT_PEM KEY_PEM SINK_DIR   (reads SmtpPort, SmtpUser, SmtpPass)
"""
import json
import os
import ssl
import sys
import threading
import time
import uuid

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword


class SinkHandler:
    def __init__(self, sink_dir):
        self.sink_dir = sink_dir

    async def handle_DATA(self, server, session, envelope):
        name = "%s-%s.eml" % (time.strftime("%Y%m%dT%H%M%S"), uuid.uuid4().hex[:8])
        tmp = os.path.join(self.sink_dir, "." + name)
        with open(tmp, "wb") as f:
            f.write(envelope.original_content or envelope.content)
        os.replace(tmp, os.path.join(self.sink_dir, name))
        return "250 Message accepted"


def make_authenticator(user, password):
    def authenticator(server, session, envelope, mechanism, auth_data):
        ok = (isinstance(auth_data, LoginPassword)
              and auth_data.login.decode() == user and auth_data.password.decode() == password)
        return AuthResult(success=ok)
    return authenticator


def main(config_path, cert, key, sink_dir):
    with open(config_path, encoding="utf-8-sig") as f:
        cfg = json.load(f)
    os.makedirs(sink_dir, exist_ok=True)
    tls = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    tls.load_cert_chain(cert, key)
    controller = Controller(SinkHandler(sink_dir), hostname="localhost", port=int(cfg["SmtpPort"]),
                            tls_context=tls, require_starttls=True,
                            authenticator=make_authenticator(cfg["SmtpUser"], cfg["SmtpPass"]),
                            auth_require_tls=True)
    controller.start()
    print("SMTP stand-in on localhost:%s, mail kept in %s" % (cfg["SmtpPort"], sink_dir), flush=True)
    threading.Event().wait()


if __name__ == "__main__":
    main(*sys.argv[1:5])
