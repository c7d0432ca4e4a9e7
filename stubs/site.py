#!/usr/bin/env python3
"""Stand-in for the game's site, for trying and testing the installer here.

    python3 stubs/site.py PORT GAME_FOLDER [VERSION]

Zips GAME_FOLDER into FENNETIX-<VERSION>.zip (in a temporary folder) and serves, on 127.0.0.1
only, /jogo/versao.json (versao, zip, tamanho, sha256 of that zip; any query ignored) and
/jogo/<zip>, answering "Range: bytes=N-" with 206 and the rest. Anything else is 404.
"""
import hashlib, http.server, json, os, re, shutil, sys, tempfile

porta, jogo = int(sys.argv[1]), sys.argv[2]
versao = sys.argv[3] if len(sys.argv) > 3 else "1.0.0"
nome = f"FENNETIX-{versao}.zip"
zip_ = shutil.make_archive(os.path.join(tempfile.mkdtemp(), nome[:-4]), "zip", jogo)
conteudo = open(zip_, "rb").read()
manifesto = json.dumps({"versao": versao, "zip": nome, "tamanho": len(conteudo),
                        "sha256": hashlib.sha256(conteudo).hexdigest()}).encode()


class Site(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        caminho = self.path.split("?")[0]
        if caminho == "/jogo/versao.json":
            return self.responder(200, manifesto, "application/json")
        if caminho != "/jogo/" + nome:
            return self.responder(404, b"", "text/plain")
        faixa = re.fullmatch(r"bytes=(\d+)-", self.headers.get("Range", ""))
        inicio = int(faixa.group(1)) if faixa else 0
        if inicio >= len(conteudo) and faixa:
            return self.responder(416, b"", "text/plain")
        self.responder(206 if faixa else 200, conteudo[inicio:], "application/zip",
                       {"Content-Range": f"bytes {inicio}-{len(conteudo) - 1}/{len(conteudo)}"} if faixa else {})

    def responder(self, codigo, corpo, tipo, extra={}):
        self.send_response(codigo)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(corpo)))
        for k, v in extra.items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(corpo)


servidor = http.server.ThreadingHTTPServer(("127.0.0.1", porta), Site)
# Printed once the port is bound, so whoever waits for this line can connect at once.
print(f"site: http://127.0.0.1:{porta} ({nome}, {len(conteudo)} bytes)", flush=True)
servidor.serve_forever()
