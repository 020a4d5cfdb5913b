#!/usr/bin/python3
# Stand-in for the FTP server of the MODIS land cover tiles (ftp.glcf.umd.edu), which Mono doesn't
# reach through an HTTP proxy: serves the folder <root> read-only to anonymous users, with
# Debian's python3-pyftpdlib. The program reaches it through the setting modisServer
# (127.0.0.1:<port>) of GeoToolsCmd.exe.config; a file is at <root>/<path of the ftp URL>.
#
# Usage: ftp_server.py <root> [port]   (port 2121 when not given)
import sys

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer

authorizer = DummyAuthorizer()
authorizer.add_anonymous(sys.argv[1])
FTPHandler.authorizer = authorizer
FTPServer(('127.0.0.1', int(sys.argv[2]) if len(sys.argv) > 2 else 2121), FTPHandler).serve_forever()
