#!/usr/bin/env python3
# Stand-in for the Jalrelix marketplace ("marketplacegarant" module of the Jalrelix site) that the cron "MarketPlace Jalrelix"
# (galreTo.TacheJalrelix / galreTo.MarketPlace, part 006) talks to. The task's argument AdherentSync.URL (e.g.
# http://127.0.0.1:8097) points at it; the API is under /module/marketplacegarant/.
# It keeps its state in <folder>/marketplace.json (loaded at start, rewritten after each change):
#   {"comptes": {"<login>": "<password>"}, "societes": [societe…], "magasins": [magasin…], "commandes": [vente…],
#    "stocks": {"<code_adherent>": {"<code_magasin>": {"<ean>": {"stock": n, "pva": "x.xx", "date": "…"}}}},
#    "acquittements": [{"id_commande", "date"}…], "prochain_id": n}
# (societe, magasin, vente, detail: the fields of MarketPlace.cs's DataContracts; numbers travel as strings, detail.qte as int)
# and the CSV files it serves (';'-separated, no header line: their columns are those of the adherent's Référencier profile):
# <folder>/referencier.csv (the catalogue) and <folder>/commandesfourn/*.csv (supplier orders; a file's modification time is the
# date its orders were modified).
# API (a session cookie, given by api_Connexion, is required by the other api_* calls; answers "erreur : …" otherwise):
#   POST api_Connexion  body (form): login=&password=   "ok" (and the session cookie) or "erreur : …"
#   GET  api_RechercheSociete?filtreCodeAdherent==X     {"page","pages","rows","results":[societe…]}
#   GET  api_RechercheMagasin?filtreCodeExterne==N      {"page","pages","rows","results":[magasin…]}
#   GET  api_CreationMagasin?id_societe=&code=&nom=[&mail&telephone&adresse1..3&ville&code_postal&pays]   the new id
#   GET  api_ModificationMagasin?id_magasin=&code=&nom=[…]                                                  the id
#   GET  api_ModificationSociete?id_societe=&nom=[&siret&mail&telephone&adresse1..3&ville&code_postal&pays] the id
#   GET  api_Referencier                                the catalogue CSV
#   GET  api_ReferencierCommandesFourn?date_modif=D     the lines of the supplier-order files modified at or after D
#   GET  api_RechercheCommande?[filtreExportee==0][&filtreStatut=[= A,= B…]][&details=0|1]   {"…","results":[vente…]}
#   GET  api_ImportationCdeOk?id_commande=X             marks the order exported (exportee "1"), "ok"
#   POST api_PubStock?code_adherent=X                   body: lines "code_magasin;ean;stock;pva"; keeps them, "ok <n>"
#   GET  ui_Login?email=&passwd=&redirect_to=…          opens a session and redirects (302) to redirect_to
# and, for whoever plays the marketplace's side:
#   POST admin_Commande                                 body: a vente (JSON) placed by a marketplace customer; answers its id
#   GET  admin_Etat                                     the whole state (JSON)
#   Jalrelix.py <folder> [host:port]      (default 127.0.0.1:8097)
import csv, glob, io, json, os, secrets, sys, threading
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

VERROU = threading.Lock()
BASE = '/module/marketplacegarant/'
SESSIONS = set()


def lire():
    try:
        with open(os.path.join(DOSSIER, 'marketplace.json'), encoding='utf-8') as f:
            etat = json.load(f)
    except FileNotFoundError:
        etat = {}
    for cle, defaut in (('comptes', {}), ('societes', []), ('magasins', []), ('commandes', []), ('stocks', {}),
                        ('acquittements', []), ('prochain_id', 1000)):
        etat.setdefault(cle, defaut)
    return etat


def ecrire(etat):
    chemin = os.path.join(DOSSIER, 'marketplace.json')
    with open(chemin + '.tmp', 'w', encoding='utf-8') as f:
        json.dump(etat, f, ensure_ascii=False, indent=1)
    os.replace(chemin + '.tmp', chemin)


def filtre(valeur):
    """« =X » → X ; « [= A,= B] » → [A, B]."""
    valeur = (valeur or '').strip()
    if valeur.startswith('['):
        return [v.strip().lstrip('=').strip() for v in valeur.strip('[]').split(',') if v.strip()]
    return valeur.lstrip('=').strip()


def recherche(resultats):
    return {'page': '1', 'pages': '1', 'rows': str(len(resultats)), 'results': resultats}


class Service(BaseHTTPRequestHandler):
    def repondre(self, code, corps, type_='text/plain; charset=utf-8', entetes=None):
        if not isinstance(corps, bytes):
            corps = (json.dumps(corps, ensure_ascii=False) if type_.startswith('application/json') else str(corps)).encode('utf-8')
        self.send_response(code)
        self.send_header('Content-Type', type_)
        self.send_header('Content-Length', str(len(corps)))
        for k, v in (entetes or {}).items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(corps)

    def json(self, objet):
        self.repondre(200, objet, 'application/json; charset=utf-8')

    def session(self):
        for morceau in (self.headers.get('Cookie') or '').split(';'):
            nom, _, valeur = morceau.strip().partition('=')
            if nom == 'marketplace_session' and valeur in SESSIONS:
                return True
        return False

    def connecter(self, etat, login, motdepasse):
        if not login or etat['comptes'].get(login) != motdepasse:
            return None
        jeton = secrets.token_hex(16)
        SESSIONS.add(jeton)
        return {'Set-Cookie': 'marketplace_session=%s; Path=/' % jeton}

    def do_GET(self):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        if not url.path.startswith(BASE):
            return self.send_error(404)
        action = url.path[len(BASE):]
        with VERROU:
            etat = lire()
            if action == 'ui_Login':
                cookie = self.connecter(etat, q.get('email'), q.get('passwd'))
                if cookie is None:
                    return self.repondre(403, 'erreur : identifiant ou mot de passe incorrect')
                cookie['Location'] = q.get('redirect_to') or BASE
                return self.repondre(302, '', entetes=cookie)
            if action == 'admin_Etat':
                return self.json(etat)
            if not action.startswith('api_'):
                return self.send_error(404)
            if not self.session():
                return self.repondre(401, 'erreur : non connecté')

            if action == 'api_RechercheSociete':
                code = filtre(q.get('filtreCodeAdherent'))
                return self.json(recherche([s for s in etat['societes'] if not code or s.get('code_adherent') == code]))
            if action == 'api_RechercheMagasin':
                code = filtre(q.get('filtreCodeExterne'))
                return self.json(recherche([m for m in etat['magasins'] if not code or m.get('code_externe') == code]))
            if action in ('api_CreationMagasin', 'api_ModificationMagasin'):
                if action == 'api_CreationMagasin':
                    if not any(s.get('id') == q.get('id_societe') for s in etat['societes']):
                        return self.repondre(200, 'erreur : société inconnue')
                    etat['prochain_id'] += 1
                    mag = {'id': str(etat['prochain_id']), 'societe_id': q.get('id_societe'), 'active': '1'}
                    etat['magasins'].append(mag)
                else:
                    mag = next((m for m in etat['magasins'] if m.get('id') == q.get('id_magasin')), None)
                    if mag is None:
                        return self.repondre(200, 'erreur : magasin inconnu')
                if q.get('code'):
                    mag['code_externe'] = q['code']
                for champ in ('nom', 'mail', 'telephone', 'adresse1', 'adresse2', 'adresse3', 'ville', 'code_postal', 'pays'):
                    if champ in q:
                        mag[champ] = q[champ]
                ecrire(etat)
                return self.repondre(200, mag['id'])
            if action == 'api_ModificationSociete':
                soc = next((s for s in etat['societes'] if s.get('id') == q.get('id_societe')), None)
                if soc is None:
                    return self.repondre(200, 'erreur : société inconnue')
                for champ in ('nom', 'siret', 'mail', 'telephone', 'adresse1', 'adresse2', 'adresse3', 'ville', 'code_postal', 'pays'):
                    if champ in q:
                        soc[champ] = q[champ]
                ecrire(etat)
                return self.repondre(200, soc['id'])
            if action == 'api_Referencier':
                try:
                    with open(os.path.join(DOSSIER, 'referencier.csv'), 'rb') as f:
                        return self.repondre(200, f.read(), 'text/csv; charset=utf-8')
                except FileNotFoundError:
                    return self.repondre(404, 'erreur : aucun catalogue')
            if action == 'api_ReferencierCommandesFourn':
                depuis = q.get('date_modif') or '1900-01-01'
                try:
                    depuis = datetime.fromisoformat(depuis.strip()[:19])
                except ValueError:
                    return self.repondre(400, 'erreur : date_modif illisible')
                lignes = []
                for chemin in sorted(glob.glob(os.path.join(DOSSIER, 'commandesfourn', '*.csv'))):
                    if datetime.fromtimestamp(os.path.getmtime(chemin)) < depuis:
                        continue
                    with open(chemin, encoding='utf-8') as f:
                        lignes.extend(l for l in f.read().splitlines() if l.strip())
                texte = ''.join(l + '\n' for l in lignes)
                return self.repondre(200, texte, 'text/csv; charset=utf-8')
            if action == 'api_RechercheCommande':
                exportee = filtre(q['filtreExportee']) if 'filtreExportee' in q else None
                statuts = filtre(q['filtreStatut']) if 'filtreStatut' in q else None
                if isinstance(statuts, str):
                    statuts = [statuts]
                resultats = []
                for c in etat['commandes']:
                    if exportee is not None and c.get('exportee', '0') != exportee:
                        continue
                    if statuts is not None and c.get('statut') not in statuts:
                        continue
                    c = dict(c)
                    if q.get('details', '1') == '0':
                        c.pop('details', None)
                    resultats.append(c)
                return self.json(recherche(resultats))
            if action == 'api_ImportationCdeOk':
                cde = next((c for c in etat['commandes'] if c.get('id') == q.get('id_commande')), None)
                if cde is None:
                    return self.repondre(200, 'erreur : commande inconnue')
                cde['exportee'] = '1'
                etat['acquittements'].append({'id_commande': cde['id'], 'date': datetime.now().isoformat(sep=' ', timespec='seconds')})
                ecrire(etat)
                return self.repondre(200, 'ok')
            return self.send_error(404)

    def do_POST(self):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        if not url.path.startswith(BASE):
            return self.send_error(404)
        action = url.path[len(BASE):]
        corps = self.rfile.read(int(self.headers.get('Content-Length', 0) or 0)) if self.headers.get('Content-Length') else self.lire_morceaux()
        with VERROU:
            etat = lire()
            if action == 'admin_Commande':
                vente = json.loads(corps.decode('utf-8'))
                etat['prochain_id'] += 1
                vente.setdefault('id', str(etat['prochain_id']))
                vente.setdefault('exportee', '0')
                vente.setdefault('statut', 'EN_ATTENTE_EXP')
                etat['commandes'].append(vente)
                ecrire(etat)
                return self.repondre(200, vente['id'])
            if action == 'api_Connexion':
                f = {k: v[0] for k, v in parse_qs(corps.decode('utf-8'), keep_blank_values=True).items()}
                cookie = self.connecter(etat, f.get('login'), f.get('password'))
                if cookie is None:
                    return self.repondre(200, 'erreur : identifiant ou mot de passe incorrect')
                return self.repondre(200, 'ok', entetes=cookie)
            if action != 'api_PubStock':
                return self.send_error(404)
            if not self.session():
                return self.repondre(401, 'erreur : non connecté')
            adherent = etat['stocks'].setdefault(q.get('code_adherent', ''), {})
            maintenant = datetime.now().isoformat(sep=' ', timespec='seconds')
            n = 0
            for ligne in csv.reader(io.StringIO(corps.decode('utf-8-sig')), delimiter=';'):
                if len(ligne) < 4:
                    continue
                adherent.setdefault(ligne[0].strip(), {})[ligne[1].strip()] = {'stock': int(ligne[2]), 'pva': ligne[3].strip(), 'date': maintenant}
                n += 1
            ecrire(etat)
            return self.repondre(200, 'ok %d' % n)

    def lire_morceaux(self):
        """Corps envoyé par morceaux (Transfer-Encoding: chunked, comme WebClient.OpenWrite sans longueur)."""
        if (self.headers.get('Transfer-Encoding') or '').lower() != 'chunked':
            return b''
        corps = b''
        while True:
            taille = int(self.rfile.readline().strip().split(b';')[0] or b'0', 16)
            if taille == 0:
                self.rfile.readline()
                return corps
            corps += self.rfile.read(taille)
            self.rfile.readline()

    def log_message(self, *args):
        pass


if __name__ == '__main__':
    if len(sys.argv) < 2:
        sys.stderr.write('usage: Jalrelix.py <folder> [host:port]\n')
        sys.exit(2)
    DOSSIER = sys.argv[1]
    os.makedirs(os.path.join(DOSSIER, 'commandesfourn'), exist_ok=True)
    hote, port = (sys.argv[2] if len(sys.argv) > 2 else '127.0.0.1:8097').rsplit(':', 1)
    ThreadingHTTPServer((hote, int(port)), Service).serve_forever()
