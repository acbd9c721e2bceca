#!/usr/bin/env python3
# Stand-in for the update server, which is outside this project. Usage: servidor.py CARPETA PUERTO
# Writes CARPETA/manifest.txt from the real files ("sha256 bytes path" a line, "/" between
# folders), then serves CARPETA over HTTP on 127.0.0.1:PUERTO with python3's http.server.
import functools, hashlib, http.server, os, sys

carpeta, puerto = os.path.abspath(sys.argv[1]), int(sys.argv[2])
lineas = []
for dirpath, _, nombres in os.walk(carpeta):
    for nombre in nombres:
        ruta = os.path.join(dirpath, nombre)
        rel = os.path.relpath(ruta, carpeta).replace(os.sep, "/")
        if rel != "manifest.txt":
            with open(ruta, "rb") as f:
                datos = f.read()
            lineas.append("%s %d %s\n" % (hashlib.sha256(datos).hexdigest(), len(datos), rel))
with open(os.path.join(carpeta, "manifest.txt"), "w", encoding="utf-8", newline="\n") as f:
    f.writelines(sorted(lineas))
manejador = functools.partial(http.server.SimpleHTTPRequestHandler, directory=carpeta)
http.server.ThreadingHTTPServer(("127.0.0.1", puerto), manejador).serve_forever()
