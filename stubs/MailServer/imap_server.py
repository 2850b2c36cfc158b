#!/usr/bin/env python3
"""Stand-in for the licence mailbox (IMAP), for local runs and tests only.

Serves one user (the ImapUser/ImapPass of the client config) with one INBOX that is always
empty: it never holds a licence response mail, so the licence manager's mailbox check finds
nothing and the licence stays as it is (invalid). Plain IMAP on localhost, no STARTTLS offered
(the client config has ImapUseSsl=false). Python 3 standard library only.

usage: imap_server.py CONFIG_JSON   (reads ImapPort, ImapUser, ImapPass)
"""
import asyncio
import json
import re
import sys

CAPS = "IMAP4rev1 LITERAL+"


def parse_args(line):
    """Splits an IMAP argument list into atoms and quoted strings (literals already inlined)."""
    return [m.group(1).replace('\\"', '"').replace("\\\\", "\\") if m.group(1) is not None else m.group(2)
            for m in re.finditer(r'"((?:[^"\\]|\\.)*)"|(\S+)', line)]


async def read_command(reader, writer):
    """Reads one command line, following {n} / {n+} literals."""
    line = await reader.readline()
    if not line:
        return None
    text = line.decode("utf-8", "replace").rstrip("\r\n")
    while True:
        m = re.search(r"\{(\d+)(\+?)\}$", text)
        if not m:
            return text
        if not m.group(2):
            writer.write(b"+ Ready\r\n")
            await writer.drain()
        data = await reader.readexactly(int(m.group(1)))
        rest = await reader.readline()
        lit = data.decode("utf-8", "replace").replace("\\", "\\\\").replace('"', '\\"')
        text = text[:m.start()] + '"' + lit + '"' + rest.decode("utf-8", "replace").rstrip("\r\n")


def make_handler(user, password):
    async def handle(reader, writer):
        def send(s):
            writer.write((s + "\r\n").encode("utf-8"))

        authed = False
        selected = False
        send("* OK [CAPABILITY %s] licence mailbox stand-in ready" % CAPS)
        await writer.drain()
        try:
            while True:
                line = await read_command(reader, writer)
                if line is None:
                    break
                parts = line.split(" ", 2)
                if len(parts) < 2:
                    send("* BAD missing command")
                    await writer.drain()
                    continue
                tag, cmd = parts[0], parts[1].upper()
                rest = parts[2] if len(parts) > 2 else ""
                if cmd == "UID" and rest:
                    sub = rest.split(" ", 1)
                    cmd, rest = "UID " + sub[0].upper(), (sub[1] if len(sub) > 1 else "")
                if cmd == "CAPABILITY":
                    send("* CAPABILITY " + CAPS)
                    send(tag + " OK CAPABILITY completed")
                elif cmd == "NOOP" or cmd == "CHECK":
                    send(tag + " OK " + cmd + " completed")
                elif cmd == "LOGOUT":
                    send("* BYE logging out")
                    send(tag + " OK LOGOUT completed")
                    await writer.drain()
                    break
                elif cmd == "LOGIN":
                    args = parse_args(rest)
                    if len(args) == 2 and args[0] == user and args[1] == password:
                        authed = True
                        send(tag + " OK [CAPABILITY %s] LOGIN completed" % CAPS)
                    else:
                        send(tag + " NO [AUTHENTICATIONFAILED] invalid credentials")
                elif not authed:
                    send(tag + " NO not authenticated")
                elif cmd in ("LIST", "LSUB"):
                    args = parse_args(rest)
                    pattern = args[1] if len(args) > 1 else ""
                    if pattern == "":
                        send('* %s (\\Noselect) "/" ""' % cmd)
                    elif pattern.upper() in ("INBOX", "*", "%"):
                        send('* %s (\\HasNoChildren) "/" INBOX' % cmd)
                    send(tag + " OK " + cmd + " completed")
                elif cmd in ("SELECT", "EXAMINE"):
                    args = parse_args(rest)
                    if args and args[0].upper() == "INBOX":
                        selected = True
                        send("* FLAGS (\\Answered \\Flagged \\Deleted \\Seen \\Draft)")
                        send("* OK [PERMANENTFLAGS (\\Answered \\Flagged \\Deleted \\Seen \\Draft)] flags")
                        send("* 0 EXISTS")
                        send("* 0 RECENT")
                        send("* OK [UIDVALIDITY 1] UIDs valid")
                        send("* OK [UIDNEXT 1] next UID")
                        mode = "READ-WRITE" if cmd == "SELECT" else "READ-ONLY"
                        send("%s OK [%s] %s completed" % (tag, mode, cmd))
                    else:
                        send(tag + " NO no such mailbox")
                elif cmd == "STATUS":
                    send('* STATUS INBOX (MESSAGES 0 UNSEEN 0 UIDNEXT 1 UIDVALIDITY 1)')
                    send(tag + " OK STATUS completed")
                elif not selected:
                    send(tag + " NO no mailbox selected")
                elif cmd in ("SEARCH", "UID SEARCH"):
                    send("* SEARCH")
                    send(tag + " OK " + cmd + " completed")
                elif cmd in ("FETCH", "UID FETCH", "STORE", "UID STORE", "EXPUNGE", "CLOSE", "UNSELECT"):
                    if cmd in ("CLOSE", "UNSELECT"):
                        selected = False
                    send(tag + " OK " + cmd + " completed")
                else:
                    send(tag + " BAD unknown command")
                await writer.drain()
        except (ConnectionError, asyncio.IncompleteReadError):
            pass
        finally:
            writer.close()
    return handle


async def main(config_path):
    with open(config_path, encoding="utf-8-sig") as f:
        cfg = json.load(f)
    server = await asyncio.start_server(make_handler(cfg["ImapUser"], cfg["ImapPass"]),
                                        "localhost", int(cfg["ImapPort"]))
    print("IMAP stand-in on localhost:%s" % cfg["ImapPort"], flush=True)
    async with server:
        await server.serve_forever()


if __name__ == "__main__":
    asyncio.run(main(sys.argv[1]))
