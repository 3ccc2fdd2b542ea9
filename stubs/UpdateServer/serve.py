#!/usr/bin/env python3
# Stand-in for Meldero's update server (the real one is not here). Serves on 127.0.0.1 a MagicWand
# manifest naming the given version and a full package (a zip with one note file) with its checksum.
#   python3 stubs/UpdateServer/serve.py VERSION [PORT]     (default port 8765, the settings' default)
import hashlib, http.server, io, json, sys, zipfile

version = sys.argv[1] if len(sys.argv) > 1 else "99.0.0"
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8765
base = f"http://127.0.0.1:{port}/"

buffer = io.BytesIO()
with zipfile.ZipFile(buffer, "w") as package:
    package.writestr("UPDATE-NOTE.txt", f"Meldero {version} (stand-in update package)\n")
files = {
    "package.zip": buffer.getvalue(),
}
files["manifest.json"] = json.dumps({
    "manifestVersion": 1,
    "version": version,
    "files": {"full": {"url": base + "package.zip",
                       "checksum": "sha256:" + hashlib.sha256(files["package.zip"]).hexdigest()}},
}).encode()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = files.get(self.path.lstrip("/"))
        self.send_response(200 if body is not None else 404)
        self.end_headers()
        if body is not None:
            self.wfile.write(body)


http.server.HTTPServer(("127.0.0.1", port), Handler).serve_forever()
