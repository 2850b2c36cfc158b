#!/usr/bin/env python3
# Stand-in for the GallaVia update server (TRenlevexUpdateChecker): serves a folder over HTTP,
# which holds latest.json ({"version": "...", "url": "<zip name or address>", "releasedOn": "..."})
# and the package zip it names. Point the UpdateServerUrl setting at it (default http://localhost:8095/).
# Usage: python3 update_server.py [FOLDER] [PORT]   (FOLDER defaults to www/ beside this file:
# it names v0.39, the version GallaVia reports, so a check there finds no update)
import functools, http.server, os, sys

folder = sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "www")
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8095
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()
