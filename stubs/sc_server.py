#!/usr/bin/env python3
"""Stand-in for the Managed Workplace Service Center's installer and messaging web services.

Usage: sc_server.py <URL> <record file>. Listens on 127.0.0.1 at the URL's port and takes every POST
to <URL>/<call name>: it records each call (one JSON line: path and body) to the record file and to
standard output, answers RegisterAgent and ReRegisterAgent with success when the DeviceManager's
AgentGuid and CustomerGuid are set, else with an error message, and takes every other call.
"""
import json
import sys
import xml.etree.ElementTree as ElementTree
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlparse

EMPTY_GUID = "00000000-0000-0000-0000-000000000000"


class ServiceCenter(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        call = json.dumps({"path": self.path, "body": body})
        print(call, flush=True)
        with open(sys.argv[2], "a") as record:
            record.write(call + "\n")
        reply = "true"
        if self.path.endswith("RegisterAgent"):
            device = ElementTree.fromstring(body)
            unset = [name for name in ("AgentGuid", "CustomerGuid")
                     if device.findtext(name, EMPTY_GUID) in ("", EMPTY_GUID)]
            messages = "".join(f"<string>{name} is not set.</string>" for name in unset)
            reply = (f"<SCRegistrationResponse><Success>{str(not unset).lower()}</Success>"
                     f"<ErrorMessages>{messages}</ErrorMessages></SCRegistrationResponse>")
        data = reply.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", urlparse(sys.argv[1]).port), ServiceCenter).serve_forever()
