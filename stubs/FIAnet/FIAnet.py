#!/usr/bin/env python3
# Stand-in for FIAnet's order screening service ("SAC", Certissim) that sydaZo.GestionCdes.FIAnet.FIAnet_SAC calls. The start's
# setting RALRIFEN_FIANET (its base URL, default https://secure.FIA-NET.com) points at it: http://127.0.0.1:8098.
# Paths, for the production ("fscreener") and test ("pprod") modes:
#   GET /{fscreener|pprod}/engine/stacking.cgi?siteid=<id>&controlcallback=<XML <stack><control>…</control></stack>>
#       submits orders: each <control> is kept under its <infocommande><refid> and evaluated; answer
#       <stackfast><result avancement="encours" refid="…"/></stackfast>, or <unluck>reason</unluck> (unknown site, bad XML, no refid).
#   GET /{fscreener|pprod}/engine/get_validation.cgi?SiteID=<id>&Pwd=<password>&RefID=<refid>&Mode=mini&RepFT=0
#       → <result retour="absente"/> for an order never submitted; else <result retour="trouvee"><transaction avancement="encours"/>
#       on the first check after submission (the analysis is under way), then <transaction avancement="traitee"><analyse>
#       <eval info="…">score</eval></analyse><detail>…</detail></transaction> : score 100 (excellent) up to 150 EUR, -1 (good) up
#       to 1000 EUR, 0 (not good) above, or when the delivery address is in another country than the billing one;
#       <transaction avancement="error"><detail>…</detail></transaction> for an order without amount or e-mail. Wrong password → <unluck>.
#   GET /{fscreener|pprod}/BO/visucheck_detail.php?sid=&log=&pwd=&rid= → an HTML page of the order's evaluation.
# Sites are given on the command line as siteid:login:password (default: site 1, login ralrifen, password fianet). Every submitted
# control is kept in <folder>/<siteid>-<refid>.xml and every request appended to <folder>/requetes.log.
#   FIAnet.py <folder> [host:port] [siteid:login:password …]      (default 127.0.0.1:8098)
import os, sys, threading
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs
from xml.sax.saxutils import escape

DOSSIER = os.path.abspath(sys.argv[1]) if len(sys.argv) > 1 else os.path.abspath('fianet')
HOTE, PORT = (sys.argv[2].rsplit(':', 1) if len(sys.argv) > 2 else ('127.0.0.1', '8098'))
SITES = {}
for a in (sys.argv[3:] or ['1:ralrifen:fianet']):
    sid, login, pwd = a.split(':', 2)
    SITES[sid] = (login, pwd)
VERROU = threading.Lock()
COMMANDES = {}   # (siteid, refid) -> {'score', 'info', 'checks', 'erreur'}
os.makedirs(DOSSIER, exist_ok=True)

def evaluer(control):
    info = control.find('infocommande')
    montant_txt = info.findtext('montant') if info is not None else None
    email = control.findtext('utilisateur/email') or ''
    if not montant_txt or not email:
        return None, None, "commande sans montant ou sans adresse électronique"
    montant = float(montant_txt)
    pays = {a.get('type'): (a.findtext('pays') or '').strip().upper() for a in control.findall('adresse')}
    if 'livraison' in pays and pays['livraison'] != pays.get('facturation'):
        return 0, "livraison dans un autre pays que la facturation", None
    if montant <= 150:
        return 100, "montant faible, client identifié", None
    if montant <= 1000:
        return -1, "montant moyen", None
    return 0, "montant élevé", None

class Service(BaseHTTPRequestHandler):
    def repondre(self, texte, code=200, type_contenu='text/xml; charset=utf-8'):
        corps = texte.encode('utf-8')
        self.send_response(code)
        self.send_header('Content-Type', type_contenu)
        self.send_header('Content-Length', str(len(corps)))
        self.end_headers()
        self.wfile.write(corps)

    def do_GET(self):
        url = urlparse(self.path)
        q = {k.lower(): v[0] for k, v in parse_qs(url.query).items()}
        chemin = url.path.rstrip('/')
        if chemin.endswith('/stacking.cgi'):
            return self.soumettre(q)
        if chemin.endswith('/engine/get_validation.cgi'):
            return self.verifier(q)
        if chemin.endswith('/visucheck_detail.php'):
            c = COMMANDES.get((q.get('sid'), q.get('rid')))
            etat = 'inconnue' if c is None else ('évaluée : %s (%s)' % (c['score'], c['info']) if c['checks'] > 0 else 'en cours')
            return self.repondre('<html><body><h1>Commande %s</h1><p>%s</p></body></html>' % (escape(q.get('rid') or ''), escape(etat)),
                                 type_contenu='text/html; charset=utf-8')
        self.repondre('<unluck>service inconnu : %s</unluck>' % escape(chemin), 404)

    def soumettre(self, q):
        sid = q.get('siteid')
        if sid not in SITES:
            return self.repondre('<unluck>site %s inconnu</unluck>' % escape(sid or ''))
        try:
            pile = ET.fromstring(q.get('controlcallback') or '')
        except ET.ParseError as e:
            return self.repondre('<unluck>XML illisible : %s</unluck>' % escape(str(e)))
        resultats = []
        for control in ([pile] if pile.tag == 'control' else pile.findall('control')):
            refid = (control.findtext('infocommande/refid') or '').strip()
            if not refid:
                return self.repondre('<unluck>commande sans refid</unluck>')
            score, info, erreur = evaluer(control)
            with VERROU:
                COMMANDES[(sid, refid)] = {'score': score, 'info': info, 'erreur': erreur, 'checks': 0}
            with open(os.path.join(DOSSIER, '%s-%s.xml' % (sid, refid)), 'w', encoding='utf-8') as f:
                f.write(ET.tostring(control, encoding='unicode'))
            resultats.append('<result avancement="encours" refid="%s"/>' % escape(refid))
        self.repondre('<?xml version="1.0" encoding="utf-8"?><stackfast>%s</stackfast>' % ''.join(resultats))

    def verifier(self, q):
        sid = q.get('siteid')
        if sid not in SITES or SITES[sid][1] != q.get('pwd'):
            return self.repondre('<unluck>identification refusée pour le site %s</unluck>' % escape(sid or ''))
        with VERROU:
            c = COMMANDES.get((sid, q.get('refid')))
            if c is not None:
                c['checks'] += 1
        if c is None:
            return self.repondre('<?xml version="1.0" encoding="utf-8"?><result retour="absente" refid="%s"/>' % escape(q.get('refid') or ''))
        if c['erreur']:
            t = '<transaction avancement="error"><detail>%s</detail></transaction>' % escape(c['erreur'])
        elif c['checks'] == 1:
            t = '<transaction avancement="encours"/>'
        else:
            t = '<transaction avancement="traitee"><analyse><eval info="%s">%d</eval></analyse><detail>%s</detail></transaction>' % (
                escape(c['info']), c['score'], escape(c['info']))
        self.repondre('<?xml version="1.0" encoding="utf-8"?><result retour="trouvee" refid="%s">%s</result>' % (escape(q.get('refid')), t))

    def log_message(self, fmt, *args):
        with open(os.path.join(DOSSIER, 'requetes.log'), 'a', encoding='utf-8') as f:
            f.write((fmt % args) + '\n')

if __name__ == '__main__':
    s = ThreadingHTTPServer((HOTE, int(PORT)), Service)
    print('FIAnet : http://%s:%s (%s)' % (HOTE, PORT, DOSSIER), flush=True)
    s.serve_forever()
