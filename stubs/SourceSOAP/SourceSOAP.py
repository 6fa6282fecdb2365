#!/usr/bin/env python3
# Stand-in for the SOAP import source of the cron "Importation des commandes Internet" (sydaZo.Importation.ImportSOAPInternetSite,
# base RepGestionBase.Utilitaire.TacheCron.CronTacheImportSOAP): a POP3 mailbox (RFC 1939) where the web sites drop their
# SOAPMsg XML messages. The cron's argument ServerURL (VNWURL "pop3://host:port", default localhost:110) points at it; with a user and
# password the task first asks STLS, which this stand-in (no TLS) refuses, so they are never sent.
# Each file of <folder> (*.xml or *.eml, in name order) is one message: a file without headers is served with a header block
# (From, Subject, Content-Type text/xml) and its text as the body. DELE marks a message, QUIT deletes the marked files
# (RSET unmarks). Commands: USER, PASS, STAT, LIST, UIDL, RETR, TOP, DELE, NOOP, RSET, QUIT. Every session is appended to
# <folder>/../SourceSOAP.log.
#   SourceSOAP.py <folder> [host:port] [user password]     (default 127.0.0.1:1110, no authentication)
import os, socketserver, sys, threading

DOSSIER = os.path.abspath(sys.argv[1]) if len(sys.argv) > 1 else os.path.abspath('boite-soap')
HOTE, PORT = (sys.argv[2].rsplit(':', 1) if len(sys.argv) > 2 else ('127.0.0.1', '1110'))
UTILISATEUR, MOTDEPASSE = (sys.argv[3], sys.argv[4]) if len(sys.argv) > 4 else (None, None)
VERROU = threading.Lock()
os.makedirs(DOSSIER, exist_ok=True)

def journal(texte):
    with open(os.path.join(os.path.dirname(DOSSIER), 'SourceSOAP.log'), 'a', encoding='utf-8') as f:
        f.write(texte + '\n')

def contenu(chemin):
    with open(chemin, 'rb') as f:
        texte = f.read().decode('utf-8-sig')
    if texte.lstrip().startswith('<'):
        texte = ('From: site@ralrifen.exemple\r\nSubject: ' + os.path.basename(chemin) +
                 '\r\nContent-Type: text/xml; charset=utf-8\r\n\r\n' + texte)
    lignes = texte.replace('\r\n', '\n').split('\n')
    return [('.' + l if l.startswith('.') else l) for l in lignes]

class Session(socketserver.StreamRequestHandler):
    def ecrire(self, ligne):
        self.wfile.write((ligne + '\r\n').encode('utf-8'))

    def handle(self):
        with VERROU:
            messages = sorted(f for f in os.listdir(DOSSIER) if f.endswith('.xml') or f.endswith('.eml'))
        effaces, auth, nom = set(), UTILISATEUR is None, None
        journal('session : %d message(s)' % len(messages))
        self.ecrire('+OK SourceSOAP POP3 pret')
        for brut in self.rfile:
            ligne = brut.decode('utf-8', 'replace').strip()
            cmd, _, arg = ligne.partition(' ')
            cmd = cmd.upper()
            journal('> ' + (cmd + ' ****' if cmd == 'PASS' else ligne))
            def message(n):
                try:
                    i = int(n) - 1
                    return messages[i] if 0 <= i < len(messages) and messages[i] not in effaces else None
                except ValueError:
                    return None
            if cmd == 'USER':
                nom = arg; self.ecrire('+OK')
            elif cmd == 'PASS':
                if UTILISATEUR is None or (nom == UTILISATEUR and arg == MOTDEPASSE):
                    auth = True; self.ecrire('+OK boite ouverte')
                else:
                    self.ecrire('-ERR identifiants refuses')
            elif cmd == 'QUIT':
                with VERROU:
                    for m in effaces:
                        try: os.remove(os.path.join(DOSSIER, m))
                        except FileNotFoundError: pass
                journal('efface(s) : ' + ', '.join(sorted(effaces)))
                self.ecrire('+OK au revoir'); return
            elif not auth:
                self.ecrire('-ERR authentification requise')
            elif cmd == 'STAT':
                actifs = [m for m in messages if m not in effaces]
                self.ecrire('+OK %d %d' % (len(actifs), sum(os.path.getsize(os.path.join(DOSSIER, m)) for m in actifs)))
            elif cmd in ('LIST', 'UIDL'):
                if arg:
                    m = message(arg)
                    self.ecrire('+OK %s %s' % (arg, m if cmd == 'UIDL' else os.path.getsize(os.path.join(DOSSIER, m))) if m else '-ERR pas de tel message')
                else:
                    self.ecrire('+OK')
                    for i, m in enumerate(messages):
                        if m not in effaces:
                            self.ecrire('%d %s' % (i + 1, m if cmd == 'UIDL' else os.path.getsize(os.path.join(DOSSIER, m))))
                    self.ecrire('.')
            elif cmd in ('RETR', 'TOP'):
                m = message(arg.split(' ')[0])
                if not m:
                    self.ecrire('-ERR pas de tel message'); continue
                lignes = contenu(os.path.join(DOSSIER, m))
                if cmd == 'TOP':
                    n = int(arg.split(' ')[1]) if ' ' in arg else 0
                    fin = lignes.index('') if '' in lignes else len(lignes)
                    lignes = lignes[:fin + 1 + n]
                self.ecrire('+OK')
                for l in lignes: self.ecrire(l)
                self.ecrire('.')
            elif cmd == 'DELE':
                m = message(arg)
                if m: effaces.add(m); self.ecrire('+OK marque')
                else: self.ecrire('-ERR pas de tel message')
            elif cmd == 'RSET':
                effaces.clear(); self.ecrire('+OK')
            elif cmd == 'NOOP':
                self.ecrire('+OK')
            else:
                self.ecrire('-ERR commande inconnue')

class Serveur(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True

if __name__ == '__main__':
    with Serveur((HOTE, int(PORT)), Session) as s:
        print('SourceSOAP : pop3://%s:%s sur %s' % (HOTE, PORT, DOSSIER), flush=True)
        s.serve_forever()
