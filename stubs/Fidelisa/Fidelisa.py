#!/usr/bin/env python3
# Stand-in for the mobile loyalty-card provider ("Fidelisa", "Polaris") that the cron "Gestion des cartes sur mobiles"
# (ralrifen_Gestion.Taches.TacheFidelisa, 007) synchronises the loyalty cards with. The module's parameter FidelisaHost
# (e.g. http://127.0.0.1:8096) points at it; FidelisaProvider / FidelisaProviderKey are sent as X-Provider / X-Provider-Key.
#   POST /cartes  [{"code", "nom", "prenom", "mail", "points", "carte"}, …]
#       keeps each card (per provider, in <folder>/<provider>.json); a card it did not know takes the points sent, a known card
#       keeps the points it holds (the mobile side may have changed them); answers the cards with the points it holds.
#   PUT /cartes/<code>?points=N   sets the points of a known card on the provider's side (as a mobile application would).
#   GET /cartes   the cards it holds.
# A request without provider key is refused (401).
#   Fidelisa.py <folder> [host:port]      (default 127.0.0.1:8096)
import json, os, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

VERROU = threading.Lock()

class Service(BaseHTTPRequestHandler):
    def fichier(self):
        return os.path.join(DOSSIER, (self.headers.get('X-Provider') or 'defaut').replace('/', '_') + '.json')

    def lire(self):
        try:
            with open(self.fichier(), encoding='utf-8') as f:
                return json.load(f)
        except FileNotFoundError:
            return {}

    def ecrire(self, cartes):
        with open(self.fichier(), 'w', encoding='utf-8') as f:
            json.dump(cartes, f, ensure_ascii=False, indent=1)

    def repondre(self, code, objet):
        corps = json.dumps(objet, ensure_ascii=False).encode('utf-8')
        self.send_response(code)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(corps)))
        self.end_headers()
        self.wfile.write(corps)

    def autorise(self):
        if not self.headers.get('X-Provider-Key'):
            self.repondre(401, {'erreur': 'clé du fournisseur absente'})
            return False
        return True

    def do_POST(self):
        if urlparse(self.path).path != '/cartes' or not self.autorise():
            return self.send_error(404) if urlparse(self.path).path != '/cartes' else None
        envoyees = json.loads(self.rfile.read(int(self.headers.get('Content-Length', 0))).decode('utf-8') or '[]')
        with VERROU:
            cartes = self.lire()
            for c in envoyees:
                tenue = cartes.get(c['code'])
                c['points'] = tenue['points'] if tenue else c.get('points', 0)
                cartes[c['code']] = c
            self.ecrire(cartes)
        self.repondre(200, [cartes[c['code']] for c in envoyees])

    def do_PUT(self):
        url = urlparse(self.path)
        if not url.path.startswith('/cartes/') or not self.autorise():
            return self.send_error(404) if not url.path.startswith('/cartes/') else None
        code = url.path[len('/cartes/'):]
        with VERROU:
            cartes = self.lire()
            if code not in cartes:
                return self.repondre(404, {'erreur': 'carte inconnue'})
            cartes[code]['points'] = int(parse_qs(url.query).get('points', ['0'])[0])
            self.ecrire(cartes)
        self.repondre(200, cartes[code])

    def do_GET(self):
        if urlparse(self.path).path != '/cartes' or not self.autorise():
            return self.send_error(404) if urlparse(self.path).path != '/cartes' else None
        with VERROU:
            self.repondre(200, list(self.lire().values()))

    def log_message(self, *args):
        pass

if __name__ == '__main__':
    if len(sys.argv) < 2:
        sys.stderr.write('usage: Fidelisa.py <folder> [host:port]\n')
        sys.exit(2)
    DOSSIER = sys.argv[1]
    os.makedirs(DOSSIER, exist_ok=True)
    hote, port = (sys.argv[2] if len(sys.argv) > 2 else '127.0.0.1:8096').rsplit(':', 1)
    ThreadingHTTPServer((hote, int(port)), Service).serve_forever()
