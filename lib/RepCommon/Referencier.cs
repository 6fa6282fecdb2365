using System;
using System.Drawing;
using System.IO;

namespace RepCommon
{
    /// <summary>
    /// Genre d'un code (colonne code.type) : les codes d'articles sont ceux que ConditionCode.RetourWhereArticle retient
    /// (type &lt;= 2 ou 10). Le Référencier (009) crée les codes des modèles qu'il importe avec le genre de son paramétrage.
    /// </summary>
    public enum TTypeDeCode
    {
        /// <summary>0 : référence du fournisseur qui ne suit aucune norme (option CodeBizarre).</summary>
        RefFournisseurSansNorme = 0,
        /// <summary>1 : code barres EAN lu en caisse.</summary>
        PointVente = 1,
        /// <summary>2 : code interne, gardé sans sa clé (la douchette la lit en plus : « substr(code, 1, length - 1) »).</summary>
        Polaris = 2,
        /// <summary>10 : code barres partagé par plusieurs déclinaisons (option CodeDoublon).</summary>
        Doublon = 10,
    }

    /// <summary>
    /// Genre d'une commande fournisseur (entcde.flag_type). Les commandes ouvertes sont celles dont « flag_type &amp; 3 » vaut 0 ou 1
    /// (003 les exporte ainsi).
    /// </summary>
    public enum TypeCde
    {
        /// <summary>0 : commande fournisseur (saison).</summary>
        Cde = 0,
        /// <summary>1 : commande ouverte aux fournisseurs (les commandes de la place de marché, 006).</summary>
        OuvrirAuxFourns = 1,
    }

    /// <summary>État où un import laisse un bon (colonne maj, valeurs d'OpMaj) une fois toutes ses lignes écrites.</summary>
    public enum EModeEnregistrement
    {
        /// <summary>En cours : un brouillon (0) que l'utilisateur valide (les changements de prix importés).</summary>
        EC = OpMaj.OpAucune,
    }

    public static partial class StringSQL
    {
        /// <summary>L'image gardée en base64 dans une colonne texte (photo.data) ; null si la valeur est vide ou n'est pas une image.</summary>
        public static Image ImgFromSQL(string Donnees)
        {
            if (string.IsNullOrEmpty(Donnees)) return null;
            try
            {
                byte[] Octets = Convert.FromBase64String(Donnees);
                using (MemoryStream ms = new MemoryStream(Octets))
                using (Image Lue = Image.FromStream(ms))
                    return new Bitmap(Lue);
            }
            catch (FormatException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
