#!/usr/bin/env python3
"""Stand-in for the launcher's download host: serves the files of FOLDER on 127.0.0.1:PORT.
A request sent to it as an HTTP proxy (absolute URL in the request line) is answered by that URL's path,
so http_proxy=http://127.0.0.1:PORT sends the launcher's fixed update URLs here.
Usage: python3 host.py PORT FOLDER"""
import functools, http.server, sys, urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        self.path = urllib.parse.urlsplit(self.path).path or '/'
        super().do_GET()


port, folder = int(sys.argv[1]), sys.argv[2]
http.server.ThreadingHTTPServer(('127.0.0.1', port), functools.partial(Handler, directory=folder)).serve_forever()
