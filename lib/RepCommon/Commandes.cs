using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace RepCommon
{
    /// <summary>Le rôle d'une adresse d'un client (adresses.typeadresse) : celle du propriétaire (facturation) ou une adresse de livraison.</summary>
    public enum TypeAdresses
    {
        [Description("Propriétaire")]
        Propriétaire = 0,
        [Description("Livraison")]
        Livraison = 1,
    }

    /// <summary>Le type de produit déclaré au contrôle FIAnet (attribut type de &lt;produit&gt;).</summary>
    public enum FIAnetTypeProduits
    {
        [Description("Équipement de la personne")]
        equipementPersonne = 14,
    }

    /// <summary>L'accord du client pour recevoir les envois de publicité (membre.mailing).</summary>
    public enum TypeMailingMembre
    {
        [Description("Non renseigné")]
        NonRenseigne = 0,
        [Description("Accepte")]
        Autorisation_OUI = 1,
        [Description("Refuse")]
        Autorisation_NON = 2,
    }

    public static partial class StringSQL
    {
        /// <summary>Un numéro de téléphone tel qu'il s'enregistre : ses chiffres, précédés de + s'il est international.</summary>
        public static string PhoneNumberToSQL(string Telephone)
        {
            if (string.IsNullOrEmpty(Telephone)) return "";
            string t = Telephone.Trim();
            StringBuilder sb = new StringBuilder();
            if (t.StartsWith("+")) sb.Append('+');
            foreach (char c in t) if (char.IsDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>
        /// La liste SQL des valeurs (IN) : entre apostrophes si Cote, sinon telles quelles ; une liste vide donne NULL si VideNull
        /// (« IN (NULL) » ne trouve rien), sinon "".
        /// </summary>
        public static string GenerationIN(string[] Valeurs, bool Cote, bool VideNull)
        {
            List<string> liste = (Valeurs ?? new string[0]).Where(v => v != null).Select(v => Cote ? "'" + AddSlash(v) + "'" : v).ToList();
            if (liste.Count == 0) return VideNull ? "NULL" : "";
            return string.Join(",", liste);
        }
    }
}
