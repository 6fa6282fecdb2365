using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Xml;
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
        /// si le serveur est injoignable, la refuse, ou en donne une qui n'est pas celle demandée ou qui a expiré.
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
            return Lire(reponse, licenceId);
        }

        /// <summary>Lit la réponse du serveur : &lt;licence id="…" fin="aaaa-mm-jj"&gt;&lt;option nom="…"&gt;valeur&lt;/option&gt;&lt;specifique&gt;nom&lt;/specifique&gt;&lt;/licence&gt;.</summary>
        static IOLicence Lire(string xml, string licenceId)
        {
            XmlDocument doc = new XmlDocument();
            try { doc.LoadXml(xml); }
            catch (XmlException ex) { throw new LicenceException(LoadPack.Translate("Réponse du serveur de licences illisible"), ex); }
            XmlElement racine = doc.DocumentElement;
            DateTime fin;
            if (racine.Name != "licence" || racine.GetAttribute("id") != licenceId
                || !DateTime.TryParseExact(racine.GetAttribute("fin"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out fin))
                throw new LicenceException(LoadPack.Translate("Le serveur de licences n'a pas donné la licence demandée"));
            if (fin < DateTime.Today)
                throw new LicenceException(LoadPack.StringFormat("La licence {0} a expiré le {1:d}", licenceId, fin));
            IOLicence licence = new IOLicence(licenceId, fin);
            foreach (XmlElement option in racine.GetElementsByTagName("option"))
            {
                IOLicenceOptions nom;
                if (Enum.TryParse(option.GetAttribute("nom"), out nom))
                    licence._Options[nom] = option.InnerText.Trim();
            }
            foreach (XmlElement specifique in racine.GetElementsByTagName("specifique"))
                licence._Specifiques.Add(specifique.InnerText.Trim());
            return licence;
        }
    }

    /// <summary>Refus de licence.</summary>
    public class LicenceException : Exception
    {
        public LicenceException(string message) : base(message) { }
        public LicenceException(string message, Exception inner) : base(message, inner) { }
    }
}
