# Stand-in for GitHub: serves stubs/github/ on 127.0.0.1 as release pages and zip downloads.
# python3 stubs/github.py PORT
import io, os, sys, zipfile
from http.server import BaseHTTPRequestHandler, HTTPServer

root = os.path.join(os.path.dirname(os.path.abspath(__file__)), "github")

class Git(BaseHTTPRequestHandler):
	def do_GET(self):
		p = os.path.join(root, self.path.strip("/"))
		if p.endswith("/releases") and os.path.isdir(p):
			tags = os.path.join(p, "download")
			body = "".join('<a href="%s/download/%s/%s.zip" rel="nofollow">\n' % (self.path, t, n) for t in sorted(os.listdir(tags)) for n in sorted(os.listdir(os.path.join(tags, t)))).encode()
		elif p.endswith(".zip") and os.path.isdir(p[:-4]):
			buf = io.BytesIO()
			with zipfile.ZipFile(buf, "w") as z:
				for d, _, files in os.walk(p[:-4]):
					for f in files:
						z.write(os.path.join(d, f), os.path.relpath(os.path.join(d, f), p[:-4]))
			body = buf.getvalue()
		else:
			return self.send_error(404)
		self.send_response(200)
		self.send_header("Content-Length", str(len(body)))
		self.end_headers()
		self.wfile.write(body)

HTTPServer(("127.0.0.1", int(sys.argv[1])), Git).serve_forever()
