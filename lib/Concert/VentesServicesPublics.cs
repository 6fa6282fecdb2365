using System;
using System.Collections.Generic;
using LoadResources;
using RepGestionBase;

namespace sydaZo.Catalogue
{
    /// <summary>Un produit du catalogue (le modèle) dans une de ses versions (la déclinaison, critmod).</summary>
    public class ProdVersion
    {
        /// <summary>Numéro du modèle (no_modele)</summary>
        public long idProduct;
        /// <summary>Numéro de la déclinaison (no_critmod)</summary>
        public long idVersion;
        /// <summary>Taille du code lu (no_libtaille)</summary>
        public long idTaille;
        public string Code = "";
        public string Libelle = "";
    }
}

namespace Concert.Ventes
{
    /// <summary>Services de vente publics du catalogue.</summary>
    public static class VentesServicesPublics
    {
        /// <summary>
        /// Les produits (modèle et déclinaison) d'un code barres : Parametres["codebarre"] ; un code actif (non en quarantaine) peut désigner
        /// plusieurs déclinaisons, rendues dans l'ordre des modèles. Liste vide pour un code inconnu.
        /// </summary>
        public static List<sydaZo.Catalogue.ProdVersion> RechercheProduitCodeBarre(ContexteMetier Contexte, Dictionary<string, string> Parametres)
        {
            var resultat = new List<sydaZo.Catalogue.ProdVersion>();
            string code;
            if (Parametres == null || !Parametres.TryGetValue("codebarre", out code) || string.IsNullOrEmpty(code))
                throw new ArgumentException(LoadPack.Translate("Le code barres à rechercher manque (paramètre codebarre)"));
            Contexte.SQLReader(string.Format(
                "SELECT m.no_modele, cm.no_critmod, cc.no_libtaille, c.code, m.libelle FROM code AS c " +
                "JOIN critcode AS cc ON (cc.no_code = c.no_code AND cc.quarantaine = 0) " +
                "JOIN critmod AS cm ON (cm.no_critmod = cc.no_critmod) " +
                "JOIN modele AS m ON (m.no_modele = cm.no_modele) " +
                "WHERE c.code = '{0}' AND c.quarantaine = 0 ORDER BY m.no_modele, cm.no_critmod", code.Trim().Replace("'", "''")),
                r =>
                {
                    resultat.Add(new sydaZo.Catalogue.ProdVersion
                    {
                        idProduct = r.DataReader.GetInt64(0),
                        idVersion = r.DataReader.GetInt64(1),
                        idTaille = r.DataReader.GetInt64(2),
                        Code = r.DataReader.GetString(3) ?? "",
                        Libelle = r.DataReader.GetString(4) ?? ""
                    });
                });
            return resultat;
        }
    }
}
