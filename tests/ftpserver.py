"""Test FTP server: pyftpdlib on 127.0.0.1 at a port the system picks, printed as the first line.

Usage: ftpserver.py ROOT MODE TIMEOUT [CERTFILE KEYFILE]
MODE is plain, tls (explicit, AUTH TLS) or implicit (TLS before the banner).
User "user", password "secret"; TIMEOUT is the idle time in seconds before a 421 reply.
"""
import logging
import sys

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
from pyftpdlib.servers import FTPServer


class ImplicitTLSHandler(TLS_FTPHandler):
    """Secures the connection before the banner."""

    def handle(self):
        self.secure_connection(self.ssl_context)

    def handle_ssl_established(self):
        TLS_FTPHandler.handle(self)


root, mode, timeout = sys.argv[1], sys.argv[2], int(sys.argv[3])
handler = {"plain": FTPHandler, "tls": TLS_FTPHandler, "implicit": ImplicitTLSHandler}[mode]
if mode != "plain":
    handler.certfile, handler.keyfile = sys.argv[4], sys.argv[5]
handler.authorizer = DummyAuthorizer()
handler.authorizer.add_user("user", "secret", root, perm="elradfmwMT")
handler.timeout = timeout
handler.auth_failed_timeout = 0
logging.basicConfig(level=logging.ERROR)
server = FTPServer(("127.0.0.1", 0), handler)
print(server.address[1], flush=True)
server.serve_forever(timeout=0.2)  # a set poll timeout keeps the idle timer (421) running
