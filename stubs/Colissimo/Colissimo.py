#!/usr/bin/env python3
# Stand-in for Colissimo's label web service (SLS, "sls-ws/SlsServiceWSRest") that
# sydaZo.TransportIntegration.WebserviceColissimo.ColissimoService calls. The start's setting RALRIFEN_COLISSIMO (its base URL,
# default https://ws.colissimo.fr/sls-ws/SlsServiceWSRest) points at it: http://127.0.0.1:8097/sls-ws/SlsServiceWSRest.
#   POST <base>/generateLabel        JSON {contractNumber, password, outputFormat, letter{service, parcel, customsDeclarations,
#                                    sender{address}, addressee{address}}}
#     → 200 multipart/mixed: part <jsonInfos> {"messages":[{"id":"0","type":"INFOS",…}],"labelResponse":{"parcelNumber":…}},
#       part <label> the label PDF (A4 or 10x15), and part <cn23> the customs form PDF when the letter carries
#       customsDeclarations.includeCustomsDeclarations = 1 (shipments outside the EU / to the DOM-TOM).
#   POST <base>/checkGenerateLabel   same checks, → 200 JSON {"messages":[{"id":"0","type":"SUCCESS",…}]} (no label, no number).
# Refusals (400, JSON {"messages":[{"id","type":"ERROR","messageContent"}]}): unknown contract or wrong password (30000), missing
# addressee zip code / city / country (30221 for the zip code), weight ≤ 0 or > 30 kg (30500), customs articles without hsCode
# or weight when customs are declared (30600). Contracts are given on the command line (number:password), default none = any.
# Parcel numbers: 2-letter product prefix + 11-digit counter (kept in <folder>/compteur), e.g. 6A00000000001 (DOM), 6C (DOS),
# CP (COLI), 7Q (COM/CDS). Each accepted request, its label and CN23 are kept in <folder>/<parcel>.json|.pdf|-cn23.pdf.
#   Colissimo.py <folder> [host:port] [contrat:motdepasse …]      (default 127.0.0.1:8097)
import json, os, sys, threading, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DOSSIER = os.path.abspath(sys.argv[1]) if len(sys.argv) > 1 else os.path.abspath('colissimo')
HOTE, PORT = (sys.argv[2].rsplit(':', 1) if len(sys.argv) > 2 else ('127.0.0.1', '8097'))
CONTRATS = dict(a.split(':', 1) for a in sys.argv[3:])
VERROU = threading.Lock()
os.makedirs(DOSSIER, exist_ok=True)
PREFIXES = {'DOM': '6A', 'DOS': '6C', 'COLI': 'CP', 'COM': '7Q', 'CDS': '7R'}

def pdf(titre, lignes, format_etiquette):
    """Un PDF d'une page : le titre puis les lignes, en Helvetica."""
    largeur, hauteur = (283, 425) if '10x15' in format_etiquette else (595, 842)
    def echap(t):
        return t.replace('\\', '\\\\').replace('(', '\\(').replace(')', '\\)')
    texte = ['BT /F1 16 Tf 30 %d Td (%s) Tj ET' % (hauteur - 50, echap(titre))]
    y = hauteur - 80
    for l in lignes:
        texte.append('BT /F1 10 Tf 30 %d Td (%s) Tj ET' % (y, echap(l)))
        y -= 14
    flux = '\n'.join(texte).encode('latin-1', 'replace')
    objets = [b'<< /Type /Catalog /Pages 2 0 R >>',
              b'<< /Type /Pages /Kids [3 0 R] /Count 1 >>',
              ('<< /Type /Page /Parent 2 0 R /MediaBox [0 0 %d %d] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>' % (largeur, hauteur)).encode(),
              b'<< /Length ' + str(len(flux)).encode() + b' >>\nstream\n' + flux + b'\nendstream',
              b'<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>']
    sortie = bytearray(b'%PDF-1.4\n')
    positions = []
    for i, o in enumerate(objets):
        positions.append(len(sortie))
        sortie += ('%d 0 obj\n' % (i + 1)).encode() + o + b'\nendobj\n'
    xref = len(sortie)
    sortie += ('xref\n0 %d\n0000000000 65535 f \n' % (len(objets) + 1)).encode()
    for p in positions:
        sortie += ('%010d 00000 n \n' % p).encode()
    sortie += ('trailer\n<< /Size %d /Root 1 0 R >>\nstartxref\n%d\n%%%%EOF\n' % (len(objets) + 1, xref)).encode()
    return bytes(sortie)

def adresse_lignes(a):
    a = a or {}
    nom = ' '.join(x for x in [a.get('companyName'), a.get('firstName'), a.get('lastName')] if x)
    return [x for x in [nom, a.get('line0'), a.get('line1'), a.get('line2'), a.get('line3'),
                        ' '.join(x for x in [a.get('zipCode'), a.get('city')] if x), a.get('countryCode')] if x]

def erreur(ident, texte):
    return 400, {'messages': [{'id': ident, 'type': 'ERROR', 'messageContent': texte}]}

def controler(cmd):
    if CONTRATS and CONTRATS.get(str(cmd.get('contractNumber'))) != cmd.get('password'):
        return erreur('30000', "Identifiant ou mot de passe incorrect")
    lettre = cmd.get('letter') or {}
    dest = ((lettre.get('addressee') or {}).get('address')) or {}
    if not dest.get('zipCode'):
        return erreur('30221', "Le code postal du destinataire n'est pas renseigné")
    if not dest.get('city') or not dest.get('countryCode'):
        return erreur('30220', "La ville ou le pays du destinataire n'est pas renseigné")
    poids = float((lettre.get('parcel') or {}).get('weight') or 0)
    if poids <= 0 or poids > 30:
        return erreur('30500', "Le poids du colis doit être compris entre 0 et 30 kg")
    douane = lettre.get('customsDeclarations') or {}
    if douane.get('includeCustomsDeclarations') == 1:
        for art in ((douane.get('contents') or {}).get('article')) or []:
            if not art.get('hsCode') or float(art.get('weight') or 0) <= 0:
                return erreur('30600', "Article de la déclaration douanière sans code SH ou sans poids : %s" % art.get('description'))
    return None

def numero(produit):
    with VERROU:
        chemin = os.path.join(DOSSIER, 'compteur')
        n = int(open(chemin).read()) + 1 if os.path.exists(chemin) else 1
        open(chemin, 'w').write(str(n))
    return PREFIXES.get(produit, '6A') + '%011d' % n

class Service(BaseHTTPRequestHandler):
    def repondre(self, code, corps, type_contenu='application/json;charset=UTF-8'):
        if isinstance(corps, dict):
            corps = json.dumps(corps, ensure_ascii=False).encode('utf-8')
        self.send_response(code)
        self.send_header('Content-Type', type_contenu)
        self.send_header('Content-Length', str(len(corps)))
        self.end_headers()
        self.wfile.write(corps)

    def do_POST(self):
        longueur = int(self.headers.get('Content-Length') or 0)
        try:
            cmd = json.loads(self.rfile.read(longueur).decode('utf-8'))
        except ValueError:
            return self.repondre(*erreur('30100', 'Requête JSON illisible'))
        action = self.path.rstrip('/').rsplit('/', 1)[-1]
        if action not in ('generateLabel', 'checkGenerateLabel'):
            return self.repondre(404, {'messages': [{'id': '404', 'type': 'ERROR', 'messageContent': 'Service inconnu : ' + self.path}]})
        refus = controler(cmd)
        if refus:
            return self.repondre(*refus)
        if action == 'checkGenerateLabel':
            return self.repondre(200, {'messages': [{'id': '0', 'type': 'SUCCESS', 'messageContent': 'La requête est valide'}]})
        lettre = cmd['letter']
        service = lettre.get('service') or {}
        colis = numero(service.get('productCode', 'DOM'))
        format_etq = ((cmd.get('outputFormat') or {}).get('outputPrintingType')) or 'PDF_A4_300dpi'
        lignes = ['Colis %s - %s' % (colis, service.get('productCode')), 'Commande %s, dépôt le %s' % (service.get('orderNumber'), service.get('depositDate')),
                  'Poids : %s kg' % (lettre.get('parcel') or {}).get('weight'), '', 'Expéditeur :'] + \
                 adresse_lignes((lettre.get('sender') or {}).get('address')) + ['', 'Destinataire :'] + adresse_lignes((lettre.get('addressee') or {}).get('address'))
        etiquette = pdf('COLISSIMO ' + colis, lignes, format_etq)
        parties = [('jsonInfos', 'application/json;charset=UTF-8',
                    json.dumps({'messages': [{'id': '0', 'type': 'INFOS', 'messageContent': 'La requête a été traitée avec succès'}],
                                'labelResponse': {'parcelNumber': colis}}).encode('utf-8')),
                   ('label', 'application/octet-stream', etiquette)]
        douane = lettre.get('customsDeclarations') or {}
        cn23 = None
        if douane.get('includeCustomsDeclarations') == 1:
            articles = ((douane.get('contents') or {}).get('article')) or []
            cn23 = pdf('CN23 - colis ' + colis, ['%s x %s  %s kg  %s EUR  SH %s  origine %s' % (a.get('quantity'), a.get('description'), a.get('weight'),
                       a.get('value'), a.get('hsCode'), a.get('originCountry')) for a in articles] +
                       ['Catégorie : %s' % ((douane.get('contents') or {}).get('category') or {}).get('value')], 'PDF_A4_300dpi')
            parties.append(('cn23', 'application/octet-stream', cn23))
        with open(os.path.join(DOSSIER, colis + '.json'), 'w', encoding='utf-8') as f:
            json.dump(cmd, f, ensure_ascii=False, indent=1)
        open(os.path.join(DOSSIER, colis + '.pdf'), 'wb').write(etiquette)
        if cn23: open(os.path.join(DOSSIER, colis + '-cn23.pdf'), 'wb').write(cn23)
        limite = 'uuid:' + str(uuid.uuid4())
        corps = bytearray()
        for ident, type_partie, donnees in parties:
            corps += ('--%s\r\nContent-Type: %s\r\nContent-Transfer-Encoding: binary\r\nContent-ID: <%s>\r\n\r\n' % (limite, type_partie, ident)).encode()
            corps += donnees + b'\r\n'
        corps += ('--%s--\r\n' % limite).encode()
        self.repondre(200, bytes(corps), 'multipart/mixed; boundary="%s"' % limite)

    def log_message(self, fmt, *args):
        with open(os.path.join(DOSSIER, 'requetes.log'), 'a', encoding='utf-8') as f:
            f.write((fmt % args) + '\n')

if __name__ == '__main__':
    s = ThreadingHTTPServer((HOTE, int(PORT)), Service)
    print('Colissimo : http://%s:%s/sls-ws/SlsServiceWSRest (%s)' % (HOTE, PORT, DOSSIER), flush=True)
    s.serve_forever()
