using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using LoadResources;
using NetworkLayer.Utilitaires;
using ralrifen_Systeme.Utilitaire;

namespace RepGestionBase.Utilitaire.TacheCron
{
    /// <summary>Un message SOAP reçu par une tâche d'import, avec la connexion de la tâche sur la base.</summary>
    public class SOAPEnvironment
    {
        public IDbConnection SqlConnection;
        /// <summary>Le texte du message (XML).</summary>
        public string SOAPMessage = "";
    }

    /// <summary>Une erreur dans le contenu d'un message SOAP (donnée absente, introuvable ou invalide).</summary>
    public class SOAPException : Exception
    {
        public SOAPException(string message) : base(message) { }
    }

    /// <summary>
    /// Tâche d'import de messages SOAP déposés dans une boîte aux lettres (POP3) : à chaque exécution elle relève la boîte de
    /// l'adresse que donne GetImportConfiguration (hôte:port, utilisateur et mot de passe de l'adresse), passe le corps de
    /// chaque message à ProcessSOAP avec sa connexion, puis efface de la boîte les messages traités. Un message en erreur
    /// reste dans la boîte (il sera repris) ; l'erreur est écrite au journal et la tâche finit en erreur.
    /// </summary>
    public abstract class CronTacheImportSOAP<T> : CronTacheWithArgs<T> where T : class, new()
    {
        /// <summary>L'adresse de la boîte aux lettres des messages.</summary>
        protected abstract VNWURL GetImportConfiguration();

        /// <summary>Traite un message.</summary>
        protected abstract void ProcessSOAP(ContexteReplicateur ctx, SOAPEnvironment SOAP_Env);

        protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
        {
            VNWURL url = GetImportConfiguration();
            if (url == null || string.IsNullOrEmpty(url.Host))
                throw new ArgumentException(LoadPack.Translate("L'adresse du serveur des messages à importer n'est pas renseignée"));
            int traites = 0, erreurs = 0;
            using (Pop3 boite = new Pop3(url))
            {
                List<int> messages = boite.Liste();
                ctx.Logs.Info(LoadPack.StringFormat("{0} message(s) à importer sur {1}:{2}", messages.Count, url.Host, url.Port));
                foreach (int no in messages)
                {
                    ctx.ProgressTraitment.CancelCheck();
                    string texte = boite.Corps(no);
                    try
                    {
                        using (ctx.Logs.Do(LoadPack.StringFormat("Message {0}", no)))
                            ProcessSOAP(ctx, new SOAPEnvironment { SqlConnection = ctx.SqlConnection, SOAPMessage = texte });
                        boite.Effacer(no);
                        traites++;
                    }
                    catch (Exception ex)
                    {
                        ctx.RollBack();
                        erreurs++;
                        ctx.Logs.Error(ex, LoadPack.StringFormat("Le message {0} n'a pas pu être importé", no));
                        OutArgs.Message += (OutArgs.Message == "" ? "" : "\n") + ex.Message;
                    }
                }
                boite.Quitter();
            }
            if (erreurs > 0) OutArgs.IsError = true;
            string bilan = LoadPack.StringFormat("{0} message(s) importé(s), {1} en erreur", traites, erreurs);
            OutArgs.Message = OutArgs.Message == "" ? bilan : bilan + "\n" + OutArgs.Message;
        }

        /// <summary>Client POP3 minimal (RFC 1939) : STLS (RFC 2595) puis USER/PASS, LIST, RETR, DELE, QUIT.</summary>
        sealed class Pop3 : IDisposable
        {
            readonly TcpClient _Client;
            StreamReader _Lecteur;
            Stream _Flux;

            public Pop3(VNWURL url)
            {
                _Client = new TcpClient();
                _Client.ReceiveTimeout = _Client.SendTimeout = 60000;
                _Client.Connect(url.Host, url.Port > 0 ? url.Port : 110);
                _Flux = _Client.GetStream();
                _Lecteur = new StreamReader(_Flux, new UTF8Encoding(false));
                Reponse();
                if (!string.IsNullOrEmpty(url.User))
                {
                    // les identifiants ne passent qu'une fois la session chiffrée
                    Commande("STLS");
                    SslStream tls = new SslStream(_Flux);
                    tls.AuthenticateAsClient(url.Host);
                    _Flux = tls;
                    _Lecteur = new StreamReader(_Flux, new UTF8Encoding(false));
                    Commande("USER " + url.User);
                    Commande("PASS " + url.Password);
                }
            }

            string Reponse()
            {
                string ligne = _Lecteur.ReadLine();
                if (ligne == null) throw new IOException(LoadPack.Translate("Le serveur des messages a fermé la connexion"));
                if (!ligne.StartsWith("+OK", StringComparison.Ordinal))
                    throw new IOException(LoadPack.StringFormat("Le serveur des messages a refusé : {0}", ligne));
                return ligne;
            }

            string Commande(string commande)
            {
                byte[] octets = Encoding.UTF8.GetBytes(commande + "\r\n");
                _Flux.Write(octets, 0, octets.Length);
                _Flux.Flush();
                return Reponse();
            }

            List<string> Multiligne()
            {
                List<string> lignes = new List<string>();
                string ligne;
                while ((ligne = _Lecteur.ReadLine()) != null && ligne != ".")
                    lignes.Add(ligne.StartsWith("..", StringComparison.Ordinal) ? ligne.Substring(1) : ligne);
                return lignes;
            }

            public List<int> Liste()
            {
                Commande("LIST");
                List<int> nos = new List<int>();
                foreach (string ligne in Multiligne())
                {
                    string[] parties = ligne.Split(' ');
                    int no;
                    if (parties.Length > 0 && int.TryParse(parties[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out no)) nos.Add(no);
                }
                return nos;
            }

            /// <summary>Le corps du message (après les en-têtes), décodé s'il est en base64.</summary>
            public string Corps(int no)
            {
                Commande("RETR " + no.ToString(CultureInfo.InvariantCulture));
                List<string> lignes = Multiligne();
                int debut = lignes.IndexOf("");
                bool base64 = false;
                if (debut >= 0)
                {
                    for (int i = 0; i < debut; i++)
                        if (lignes[i].StartsWith("Content-Transfer-Encoding:", StringComparison.OrdinalIgnoreCase) && lignes[i].IndexOf("base64", StringComparison.OrdinalIgnoreCase) > 0)
                            base64 = true;
                    lignes = lignes.GetRange(debut + 1, lignes.Count - debut - 1);
                }
                string corps = string.Join("\n", lignes);
                return base64 ? Encoding.UTF8.GetString(Convert.FromBase64String(corps.Replace("\n", ""))) : corps;
            }

            public void Effacer(int no)
            {
                Commande("DELE " + no.ToString(CultureInfo.InvariantCulture));
            }

            public void Quitter()
            {
                Commande("QUIT");
            }

            public void Dispose()
            {
                _Client.Close();
            }
        }
    }
}
