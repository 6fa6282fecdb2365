using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using LoadResources;
using TemplateObjet;

namespace iCatalog.ManageWebsites
{
    /// <summary>
    /// L'audit d'une archive de redirections (faite par la conversion d'un site iPolarisStore vers PrestaShop,
    /// ipsSite.ConvertURL2PrestaShop) : check.list y donne l'adresse du site PrestaShop (1re ligne) puis les anciennes adresses du site,
    /// une par ligne. Chacune est demandée au site : elle doit être redirigée (301, 302…) vers une page qui répond.
    /// </summary>
    public static class AuditRedirections
    {
        /// <summary>Ce que le site a répondu pour une ancienne adresse.</summary>
        public class Resultat
        {
            /// <summary>L'ancienne adresse (chemin de check.list).</summary>
            public string Chemin;
            /// <summary>Le code HTTP de la réponse (0 : pas de réponse).</summary>
            public int Code;
            /// <summary>Là où elle est redirigée ("" : nulle part).</summary>
            public string Cible = "";
            /// <summary>Le code HTTP de la page où elle mène (0 : non demandée ou pas de réponse).</summary>
            public int CodeCible;
            /// <summary>L'erreur de communication, s'il y en a eu une.</summary>
            public string Erreur = "";

            /// <summary>Vrai si l'adresse est redirigée vers une page qui répond.</summary>
            public bool Correcte
            {
                get { return Code >= 300 && Code < 400 && Cible != "" && CodeCible >= 200 && CodeCible < 300; }
            }
        }

        /// <summary>Demande au site PrestaShop chaque ancienne adresse de check.list, dans l'archive.</summary>
        public static List<Resultat> Auditer(ProgressTraitment Traitment, string Archive)
        {
            List<string> lignes = new List<string>();
            using (ZipFile zip = new ZipFile(Archive))
            {
                ZipEntry liste = zip.GetEntry("check.list");
                if (liste == null)
                    throw new logger.UEG_Exception((int)logger.ErrorType.UserBAD, LoadPack.StringFormat("L'archive {0} n'a pas de liste d'adresses (check.list).", Path.GetFileName(Archive)));
                using (StreamReader lecteur = new StreamReader(zip.GetInputStream(liste), Encoding.UTF8))
                {
                    string ligne;
                    while ((ligne = lecteur.ReadLine()) != null)
                        if (ligne.Trim() != "") lignes.Add(ligne.Trim());
                }
            }
            List<Resultat> resultats = new List<Resultat>();
            if (lignes.Count == 0)
                return resultats;
            Uri site = new Uri(lignes[0].EndsWith("/") ? lignes[0] : lignes[0] + "/");
            for (int i = 1; i < lignes.Count; i++)
            {
                Traitment.CancelCheck();
                Resultat r = new Resultat { Chemin = lignes[i] };
                try
                {
                    string cible;
                    r.Code = Demander(new Uri(site, lignes[i].TrimStart('/')), out cible);
                    if (cible != null)
                    {
                        r.Cible = new Uri(site, cible).ToString();
                        string suivante;
                        r.CodeCible = Demander(new Uri(r.Cible), out suivante);
                    }
                }
                catch (WebException ex)
                {
                    r.Erreur = ex.Message;
                }
                resultats.Add(r);
                Traitment.Logs.Debug("{0} -> {1} {2} ({3})", r.Chemin, r.Code, r.Cible, r.CodeCible);
            }
            Traitment.Logs.Info(LoadPack.StringFormat("Audit des redirections : {0} adresse(s) correcte(s) sur {1}", resultats.Count(r => r.Correcte), resultats.Count));
            return resultats;
        }

        /// <summary>Le code HTTP de l'adresse, sans suivre de redirection ; Cible : l'adresse où elle redirige (null sinon).</summary>
        static int Demander(Uri Adresse, out string Cible)
        {
            Cible = null;
            HttpWebRequest requete = (HttpWebRequest)WebRequest.Create(Adresse);
            requete.AllowAutoRedirect = false;
            requete.Timeout = 15000;
            requete.Method = "GET";
            HttpWebResponse reponse;
            try
            {
                reponse = (HttpWebResponse)requete.GetResponse();
            }
            catch (WebException ex)
            {
                reponse = ex.Response as HttpWebResponse;
                if (reponse == null) throw;
            }
            using (reponse)
            {
                int code = (int)reponse.StatusCode;
                if (code >= 300 && code < 400)
                    Cible = reponse.Headers[HttpResponseHeader.Location];
                return code;
            }
        }

        /// <summary>Le rapport de l'audit : le compte des adresses correctes, puis chaque adresse qui ne l'est pas et pourquoi.</summary>
        public static string Rapport(List<Resultat> Resultats)
        {
            StringBuilder r = new StringBuilder();
            int correctes = Resultats.Count(x => x.Correcte);
            r.AppendLine(LoadPack.StringFormat("{0} adresse(s) vérifiée(s) : {1} correctement redirigée(s), {2} en défaut.", Resultats.Count, correctes, Resultats.Count - correctes));
            r.AppendLine();
            foreach (Resultat x in Resultats.Where(x => !x.Correcte))
            {
                if (x.Erreur != "")
                    r.AppendLine(LoadPack.StringFormat("{0} : pas de réponse ({1})", x.Chemin, x.Erreur));
                else if (x.Cible == "")
                    r.AppendLine(LoadPack.StringFormat("{0} : non redirigée (réponse {1})", x.Chemin, x.Code));
                else
                    r.AppendLine(LoadPack.StringFormat("{0} : redirigée vers {1}, qui répond {2}", x.Chemin, x.Cible, x.CodeCible));
            }
            return r.ToString();
        }
    }
}
