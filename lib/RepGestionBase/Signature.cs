using System;
using System.Globalization;
using System.Text;

namespace RepGestionBase
{
    /// <summary>Formats des valeurs dans les données signées des documents (loi de finances 2016, NF525).</summary>
    public static class Signature
    {
        /// <summary>
        /// Un taux de taxe donné en coefficient (1,20 pour 20 %, comme taxe1 des lignes) en centièmes de pour cent, sans séparateur :
        /// 1,20 → « 2000 », 1,055 → « 550 », 1 → « 0 ».
        /// </summary>
        public static string FormatNF525DocumentTaxe(decimal Taxe)
        {
            return decimal.Round((Taxe - 1m) * 10000m, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>Un montant en centimes, sans séparateur, signé : 12,34 → « 1234 », -5 → « -500 ».</summary>
        public static string FormatNF525DocumentDecimal(decimal Montant)
        {
            return decimal.Round(Montant * 100m, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Les codes imprimés à partir des signatures NF525.</summary>
    public static class Crypte
    {
        /// <summary>
        /// Le code clé imprimé sur le document : les 3e, 7e, 13e et 19e caractères de sa signature (base64url). Une signature vide
        /// (document non signé) donne un code vide.
        /// </summary>
        public static string CodeCleDebit(string Signature)
        {
            if (string.IsNullOrEmpty(Signature)) return "";
            StringBuilder Code = new StringBuilder();
            foreach (int Position in new[] { 3, 7, 13, 19 })
                if (Signature.Length >= Position) Code.Append(Signature[Position - 1]);
            return Code.ToString();
        }
    }
}
