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

        /// <summary>
        /// Un numéro interne (numéro de séquence &lt;&lt; 14 | NUR) écrit pour les journaux et les documents NF525 : « NUR-séquence »,
        /// le NUR sur 4 chiffres et la séquence sur 9 au moins : (1234 &lt;&lt; 14) | 3 → « 0003-000001234 ».
        /// </summary>
        public static string FormatNF525DocumentNoInterne(long No_Interne)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:0000}-{1:000000000}", No_Interne & 0x3FFF, No_Interne >> 14);
        }

        /// <summary>
        /// Le numéro d'un ticket (ligvte) ou d'une ligne de grand total imprimé et cherché en caisse : le NUR sur 4 chiffres suivi
        /// de la séquence sur 9 chiffres au moins, sans séparateur (un code barre numérique) : (1234 &lt;&lt; 14) | 3 → « 0003000001234 ».
        /// </summary>
        public static string FormatNF525DocumentTicket(long No_Interne)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:0000}{1:000000000}", No_Interne & 0x3FFF, No_Interne >> 14);
        }

        /// <summary>
        /// Le numéro interne d'un numéro de ticket (FormatNF525DocumentTicket ou FormatNF525DocumentNoInterne ; espaces, tirets et
        /// points ignorés) ; null si ce n'en est pas un.
        /// </summary>
        public static long? FormatTicketNF525Document(string Ticket)
        {
            if (Ticket == null) return null;
            StringBuilder Chiffres = new StringBuilder();
            foreach (char c in Ticket.Trim())
            {
                if (c >= '0' && c <= '9') Chiffres.Append(c);
                else if (c != ' ' && c != '-' && c != '.') return null;
            }
            if (Chiffres.Length < 5 || Chiffres.Length > 22) return null;
            long Nur = long.Parse(Chiffres.ToString(0, 4), CultureInfo.InvariantCulture);
            long Sequence;
            if (Nur > 0x3FFF || !long.TryParse(Chiffres.ToString(4, Chiffres.Length - 4), NumberStyles.None, CultureInfo.InvariantCulture, out Sequence)
                || Sequence <= 0 || Sequence > (long.MaxValue >> 14))
                return null;
            return (Sequence << 14) | Nur;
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
