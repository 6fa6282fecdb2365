using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using LoadResources;

namespace IOLicence
{
    /// <summary>
    /// La licence d'une installation, telle que le serveur de licences de l'éditeur l'accorde : son numéro,
    /// sa date de fin, ses options (avec leur valeur) et ses spécifiques (modules sur mesure).
    /// Une licence ne se fabrique pas : elle ne s'obtient que par <see cref="Demander"/>.
    /// </summary>
    public class IOLicence
    {
        public readonly string LicenceID;
        public readonly DateTime Fin;
        readonly Dictionary<IOLicenceOptions, string> _Options = new Dictionary<IOLicenceOptions, string>();
        readonly List<string> _Specifiques = new List<string>();

        IOLicence(string licenceId, DateTime fin)
        {
            LicenceID = licenceId;
            Fin = fin;
        }

        /// <summary>La valeur de l'option dans la licence, "" si elle n'y est pas.</summary>
        public string GetOption(IOLicenceOptions option)
        {
            string valeur;
            return _Options.TryGetValue(option, out valeur) ? valeur : "";
        }

        /// <summary>Vrai si la licence ouvre l'option (présente, ni vide ni à 0).</summary>
        public bool HaveOption(IOLicenceOptions option)
        {
            string valeur = GetOption(option);
            return valeur != "" && valeur != "0";
        }

        public bool ContainsAll(params IOLicenceOptions[] options)
        {
            foreach (IOLicenceOptions option in options)
                if (!HaveOption(option)) return false;
            return true;
        }

        /// <summary>Vrai si la licence contient chacun des spécifiques de la liste (séparés par des ;).</summary>
        public bool ContainsAllSpecifics(string specifiques)
        {
            foreach (string specifique in (specifiques ?? "").Split(';'))
            {
                string nom = specifique.Trim();
                if (nom != "" && !_Specifiques.Exists(s => string.Equals(s, nom, StringComparison.OrdinalIgnoreCase)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Demande au serveur de licences la licence de l'installation. Lève une <see cref="LicenceException"/>
        /// si le serveur est injoignable, la refuse, ou en donne une qui ne peut pas être vérifiée.
        /// </summary>
        public static IOLicence Demander(string urlServeur, string licenceId)
        {
            if (string.IsNullOrEmpty(urlServeur))
                throw new LicenceException(LoadPack.Translate("Aucun serveur de licences n'est défini"));
            string reponse;
            try
            {
                HttpWebRequest requete = (HttpWebRequest)WebRequest.Create(urlServeur + (urlServeur.Contains("?") ? "&" : "?") + "licence=" + Uri.EscapeDataString(licenceId ?? ""));
                requete.Timeout = 10000;
                using (WebResponse rep = requete.GetResponse())
                using (StreamReader lecteur = new StreamReader(rep.GetResponseStream()))
                    reponse = lecteur.ReadToEnd();
            }
            catch (WebException ex)
            {
                string motif = ex.Message;
                if (ex.Response != null)
                    using (StreamReader lecteur = new StreamReader(ex.Response.GetResponseStream()))
                        motif = lecteur.ReadToEnd().Trim();
                throw new LicenceException(LoadPack.StringFormat("Licence refusée par le serveur de licences : {0}", motif), ex);
            }
            // L'éditeur signe les licences qu'il accorde, et le moyen de vérifier cette signature (son certificat) n'est pas
            // dans ces sources : aucune réponse ne peut donc être tenue pour une licence, et la vérification reste en vigueur.
            throw new LicenceException(LoadPack.Translate("La licence donnée par le serveur de licences ne peut pas être vérifiée"));
        }
    }

    /// <summary>Refus de licence.</summary>
    public class LicenceException : Exception
    {
        public LicenceException(string message) : base(message) { }
        public LicenceException(string message, Exception inner) : base(message, inner) { }
    }
}
