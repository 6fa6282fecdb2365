#!/usr/bin/env python3
# Stand-in for the geocoding service (Google Geocoding API, "geocode/json") that torbeZo.GeoLocalisation.LocaliseVille asks
# for the coordinates of a town (007 cron "Localisation de villes", TacheCronCoordonnees). The start's setting
# RALRIFEN_GEOCODAGE (default http://127.0.0.1:8095/maps/api/geocode/json) points at it.
# It answers GET <path>?address=<postcode town country>&components=country:<ISO>[&key=…] from its table of towns
# (villes.csv beside it: code postal;ville;code ISO du pays;latitude;longitude): the town whose postcode and country match
# (else whose name is in the address) → {"status": "OK", "results": [{"geometry": {"location": {"lat", "lng"}}}]},
# none → {"status": "ZERO_RESULTS", "results": []}; a request without address → {"status": "INVALID_REQUEST"}.
# Every request and its answer is appended to <folder>/requetes.log.
#   Geocodage.py <folder> [host:port]      (default 127.0.0.1:8095)
import csv, json, os, sys, unicodedata
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

def normal(texte):
    return ''.join(c for c in unicodedata.normalize('NFD', texte.lower()) if unicodedata.category(c) != 'Mn').strip()

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'villes.csv'), encoding='utf-8') as f:
    VILLES = [(cp.strip(), normal(ville), iso.strip().upper(), float(lat), float(lng))
              for cp, ville, iso, lat, lng in csv.reader((l for l in f if l.strip() and not l.startswith('#')), delimiter=';')]

def chercher(adresse, pays):
    mots = normal(adresse)
    candidats = [v for v in VILLES if not pays or v[2] == pays]
    for v in candidats:
        if v[0] and v[0] in mots.split():
            return v
    for v in candidats:
        if v[1] and v[1] in mots:
            return v
    return None

class Service(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        q = parse_qs(url.query)
        adresse = q.get('address', [''])[0]
        pays = ''.join(c.split(':', 1)[1] for c in q.get('components', []) if c.startswith('country:')).upper()
        if not url.path.endswith('/json'):
            self.send_error(404)
            return
        if not adresse.strip():
            reponse = {'status': 'INVALID_REQUEST', 'results': []}
        else:
            v = chercher(adresse, pays)
            reponse = {'status': 'OK', 'results': [{'geometry': {'location': {'lat': v[3], 'lng': v[4]}}}]} if v else {'status': 'ZERO_RESULTS', 'results': []}
        corps = json.dumps(reponse).encode('utf-8')
        with open(os.path.join(DOSSIER, 'requetes.log'), 'a', encoding='utf-8') as journal:
            journal.write('%s\t%s\t%s\n' % (adresse, pays, reponse['status']))
        self.send_response(200)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(corps)))
        self.end_headers()
        self.wfile.write(corps)

    def log_message(self, *args):
        pass

if __name__ == '__main__':
    if len(sys.argv) < 2:
        sys.stderr.write('usage: Geocodage.py <folder> [host:port]\n')
        sys.exit(2)
    DOSSIER = sys.argv[1]
    os.makedirs(DOSSIER, exist_ok=True)
    hote, port = (sys.argv[2] if len(sys.argv) > 2 else '127.0.0.1:8095').rsplit(':', 1)
    ThreadingHTTPServer((hote, int(port)), Service).serve_forever()
