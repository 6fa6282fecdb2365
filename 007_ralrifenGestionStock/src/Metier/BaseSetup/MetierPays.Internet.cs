using System.Text.RegularExpressions;
using RepGestionBase;

namespace ralrifen_Systeme
{
    public partial class MetierPays
    {
        /// <summary>La province (ou l'état) du pays.</summary>
        public string GetPaysProvince() { return _Pays["province"] as string ?? ""; }

        /// <summary>Le code ISO 3166 à deux lettres, en minuscules (fr, be…) : le pays de codeiso (« fr-FR »), comme pays.iso_3166a2.</summary>
        public string GetPaysCodeISO3166a2() { return Regex.Replace((_Pays["codeiso"] as string ?? "").Trim(), "^.*-", "").ToLowerInvariant(); }

        /// <summary>L'expression régulière des numéros de ligne fixe du pays ("" si elle n'est pas renseignée).</summary>
        public string GetPaysRegexTel1() { return _Pays["regex_tel1"] as string ?? ""; }

        /// <summary>L'expression régulière des numéros de mobile du pays ("" si elle n'est pas renseignée).</summary>
        public string GetPaysRegexPortable() { return _Pays["regex_portable"] as string ?? ""; }

        /// <summary>Vrai si le numéro (sans espaces, points ni tirets) est un mobile du pays.</summary>
        public bool EstUnPortable(ContexteMetier Contexte, string Telephone)
        {
            string Regle = GetPaysRegexPortable();
            if (string.IsNullOrWhiteSpace(Telephone) || Regle == "") return false;
            return Regex.IsMatch(Telephone.Replace(" ", "").Replace(".", "").Replace("-", ""), Regle);
        }

        /// <summary>Le premier mobile du pays parmi les numéros, sinon le premier numéro renseigné ("" s'il n'y en a pas).</summary>
        public string ObtenirNumeroPortableDePreferenceParmi(ContexteMetier Contexte, string[] Telephones)
        {
            string Premier = "";
            foreach (string t in Telephones ?? new string[0])
            {
                if (string.IsNullOrWhiteSpace(t)) continue;
                if (EstUnPortable(Contexte, t)) return t.Trim();
                if (Premier == "") Premier = t.Trim();
            }
            return Premier;
        }
    }
}
