using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using LoadResources;
using RepGestionBase;

namespace ralrifen_Systeme.Utilitaire
{
    /// <summary>
    /// L'envoi de SMS par la passerelle SMS, donnée par le réglage RALRIFEN_SMS du démarrage (son adresse HTTP, par défaut
    /// http://127.0.0.1:7460/sms). Chaque SMS est un POST application/x-www-form-urlencoded « to=numéro&amp;text=texte » ;
    /// la passerelle répond « OK identifiant » (200) quand elle prend le message, « ERR raison » sinon.
    /// </summary>
    public class SendSMS
    {
        /// <summary>La passerelle quand RALRIFEN_SMS n'est pas donné : celle de cette machine.</summary>
        const string PasserelleParDefaut = "http://127.0.0.1:7460/sms";

        /// <summary>Un envoi : un texte à une liste de numéros, avec le résultat de chaque numéro une fois envoyé.</summary>
        public class Travail
        {
            public readonly string Corps;
            public readonly List<string> Destinataires = new List<string>();
            /// <summary>Les numéros envoyés et l'identifiant que la passerelle a donné à chaque message.</summary>
            public readonly Dictionary<string, string> Envoyes = new Dictionary<string, string>();
            /// <summary>Les numéros non envoyés et la raison.</summary>
            public readonly Dictionary<string, string> Erreurs = new Dictionary<string, string>();

            internal Travail(string Corps)
            {
                this.Corps = Corps ?? "";
            }

            /// <summary>Ajoute un numéro (les espaces, points et tirets sont ôtés) ; un numéro déjà présent n'est pas ajouté deux fois.</summary>
            public void AddDestinataire(string Numero)
            {
                StringBuilder sb = new StringBuilder();
                foreach (char c in Numero ?? "")
                    if (c != ' ' && c != '.' && c != '-' && c != '\u00a0') sb.Append(c);
                string n = sb.ToString();
                if (n != "" && !Destinataires.Contains(n))
                    Destinataires.Add(n);
            }
        }

        readonly ContexteMetier _Contexte;
        readonly string _Passerelle;

        public SendSMS(ContexteMetier ContexteMetier)
        {
            _Contexte = ContexteMetier;
            string Passerelle = Environment.GetEnvironmentVariable("RALRIFEN_SMS");
            _Passerelle = string.IsNullOrWhiteSpace(Passerelle) ? PasserelleParDefaut : Passerelle.Trim();
        }

        /// <summary>Un nouvel envoi du texte, sans destinataire.</summary>
        public Travail CreateTravail(string Corps)
        {
            return new Travail(Corps);
        }

        /// <summary>
        /// Envoie le texte à chaque destinataire non encore envoyé ; le résultat de chaque numéro va dans Envoyes ou Erreurs et au journal.
        /// Rend le nombre de SMS pris par la passerelle.
        /// </summary>
        public int Envoyer(Travail Travail)
        {
            int Nb = 0;
            foreach (string Numero in Travail.Destinataires)
            {
                if (Travail.Envoyes.ContainsKey(Numero)) continue;
                _Contexte.ProgressTraitment.CancelCheck();
                string Reponse;
                bool Pris = Poster(Numero, Travail.Corps, out Reponse);
                if (Pris)
                {
                    Travail.Erreurs.Remove(Numero);
                    Travail.Envoyes[Numero] = Reponse;
                    _Contexte.Logs.Info(LoadPack.StringFormat("SMS envoyé au {0} (message {1})", Numero, Reponse));
                    Nb++;
                }
                else
                {
                    Travail.Erreurs[Numero] = Reponse;
                    _Contexte.Logs.Warning(LoadPack.StringFormat("SMS non envoyé au {0} : {1}", Numero, Reponse));
                }
            }
            return Nb;
        }

        /// <summary>Un POST à la passerelle : vrai et l'identifiant si elle répond « OK », faux et la raison sinon.</summary>
        bool Poster(string Numero, string Texte, out string Reponse)
        {
            byte[] Corps = Encoding.UTF8.GetBytes("to=" + Uri.EscapeDataString(Numero) + "&text=" + Uri.EscapeDataString(Texte));
            HttpWebRequest Requete = (HttpWebRequest)WebRequest.Create(_Passerelle);
            Requete.Method = "POST";
            Requete.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
            Requete.ContentLength = Corps.Length;
            Requete.Timeout = 30000;
            try
            {
                using (Stream s = Requete.GetRequestStream())
                    s.Write(Corps, 0, Corps.Length);
                using (HttpWebResponse r = (HttpWebResponse)Requete.GetResponse())
                    Reponse = Lire(r);
            }
            catch (WebException ex)
            {
                HttpWebResponse r = ex.Response as HttpWebResponse;
                if (r == null)
                {
                    Reponse = LoadPack.StringFormat("passerelle SMS {0} injoignable : {1}", _Passerelle, ex.Message);
                    return false;
                }
                using (r)
                    Reponse = Lire(r);
            }
            if (Reponse.StartsWith("OK", StringComparison.Ordinal))
            {
                Reponse = Reponse.Substring(2).Trim();
                return true;
            }
            if (Reponse.StartsWith("ERR", StringComparison.Ordinal))
                Reponse = Reponse.Substring(3).Trim();
            return false;
        }

        static string Lire(HttpWebResponse r)
        {
            using (StreamReader sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd().Trim();
        }
    }
}
