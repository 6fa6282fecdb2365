// Stand-ins for the cash drawer (its opening is written, with the time and the user, to <folder>/tiroir) and the cheque printer
// (the cheque's fields — amount in figures and in words, payee, town, date — are written to <folder>/cheque).
using System;
using System.Globalization;
using System.Text;
using LoadResources;
using RepGestionBase;

namespace Port
{
    /// <summary>Ce que l'imprimante de chèques remplit.</summary>
    public class OptionCheque
    {
        public DateTime Date = DateTime.Today;
        public decimal Montant;
        /// <summary>Bénéficiaire (l'ordre du chèque)</summary>
        public string OrdreCheque = "";
        public string Ville = "";
    }

    /// <summary>Tiroir-caisse.</summary>
    public class PortTiroir : PortPeripherique
    {
        public PortTiroir() : base("tiroir") { }

        /// <summary>Envoie l'ordre d'ouverture du tiroir.</summary>
        public void OpenTiroir(ContexteMetier Contexte)
        {
            string qui = Contexte != null && Contexte.UserParams != null ? Contexte.UserParams.Username : "";
            string chemin = Ecrire("ouverture", string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss} ouverture du tiroir ({1})\n", DateTime.Now, qui));
            if (chemin != null && Contexte != null)
                Contexte.Logs.Info(LoadPack.StringFormat("Ouverture du tiroir-caisse : {0}", chemin));
        }
    }

    /// <summary>Imprimante de chèques.</summary>
    public class PortCheque : PortPeripherique
    {
        public PortCheque() : base("cheque") { }

        public void PrintCheque(ContexteMetier Contexte, OptionCheque Cheque)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Format(CultureInfo.GetCultureInfo("fr-FR"), "Montant : {0:n2}", Cheque.Montant));
            sb.AppendLine("En lettres : " + MontantEnLettres.Euros(Cheque.Montant));
            sb.AppendLine("À l'ordre de : " + Cheque.OrdreCheque);
            sb.AppendLine("À : " + Cheque.Ville);
            sb.AppendLine(string.Format(CultureInfo.GetCultureInfo("fr-FR"), "Le : {0:d}", Cheque.Date));
            string chemin = Ecrire("cheque", sb.ToString());
            if (chemin != null && Contexte != null)
                Contexte.Logs.Info(LoadPack.StringFormat("Chèque imprimé : {0}", chemin));
        }
    }

    /// <summary>Écriture d'un montant en toutes lettres (français), pour les chèques.</summary>
    public static class MontantEnLettres
    {
        private static readonly string[] _Unites = { "zéro", "un", "deux", "trois", "quatre", "cinq", "six", "sept", "huit", "neuf", "dix",
            "onze", "douze", "treize", "quatorze", "quinze", "seize", "dix-sept", "dix-huit", "dix-neuf" };
        private static readonly string[] _Dizaines = { "", "dix", "vingt", "trente", "quarante", "cinquante", "soixante", "soixante", "quatre-vingt", "quatre-vingt" };

        /// <summary>« cent vingt-trois euros et quarante-cinq centimes »</summary>
        public static string Euros(decimal Montant)
        {
            Montant = Math.Round(Math.Abs(Montant), 2, MidpointRounding.AwayFromZero);
            long euros = (long)Math.Truncate(Montant);
            int centimes = (int)((Montant - euros) * 100m);
            string t = Nombre(euros) + (euros > 1 ? " euros" : " euro");
            if (euros >= 1000000 && euros % 1000000 == 0) t = Nombre(euros) + " d'euros";
            if (centimes > 0)
                t += " et " + Nombre(centimes) + (centimes > 1 ? " centimes" : " centime");
            return t;
        }

        /// <summary>Un entier en lettres (orthographe traditionnelle).</summary>
        public static string Nombre(long n)
        {
            if (n < 0) return "moins " + Nombre(-n);
            if (n < 1000) return Centaines((int)n, true);
            var parts = new StringBuilder();
            long milliards = n / 1000000000, millions = (n / 1000000) % 1000, milliers = (n / 1000) % 1000;
            int reste = (int)(n % 1000);
            if (milliards > 0) parts.Append(Nombre(milliards) + (milliards > 1 ? " milliards " : " milliard "));
            if (millions > 0) parts.Append(Centaines((int)millions, false) + (millions > 1 ? " millions " : " million "));
            if (milliers > 0) parts.Append(milliers == 1 ? "mille " : Centaines((int)milliers, false) + " mille ");
            if (reste > 0) parts.Append(Centaines(reste, true));
            return parts.ToString().Trim();
        }

        private static string Centaines(int n, bool final)
        {
            int c = n / 100, r = n % 100;
            string t = "";
            if (c > 0)
            {
                t = c == 1 ? "cent" : _Unites[c] + " cent";
                if (c > 1 && r == 0 && final) t += "s";
                if (r == 0) return t;
                t += " ";
            }
            return t + Dizaines(r, final);
        }

        private static string Dizaines(int n, bool final)
        {
            if (n < 20) return _Unites[n];
            int d = n / 10, u = n % 10;
            if (d == 7 || d == 9)
            {
                int s = 10 + u;
                return _Dizaines[d] + (d == 7 && u == 1 ? " et " : "-") + _Unites[s];
            }
            if (u == 0) return _Dizaines[d] + (d == 8 && final ? "s" : "");
            if (u == 1 && d != 8) return _Dizaines[d] + " et un";
            return _Dizaines[d] + "-" + _Unites[u];
        }
    }
}
