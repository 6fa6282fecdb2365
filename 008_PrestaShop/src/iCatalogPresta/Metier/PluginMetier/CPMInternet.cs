/*
 * Turns free text into a lowercase, hyphen-separated slug for the business plugins that derive
 * from PMInternet. SmartURLize works in three passes: it decomposes and strips accents, turns
 * every non-alphanumeric character into a hyphen, then collapses runs of hyphens and trims one
 * from each end.
 */
using RepGestionBase;
using RepMetier;
using static RepMetier.CMetier;
using RepGestionBase.Replication;
using System.Globalization;
using System;
using System.Text;

namespace sydaZo.PluginMetier
{
    public abstract class PMInternet : RepMetier.PluginMetier
    {
        public PMInternet(string Alias)
            : base(Alias)
        {
        }

        /// <summary>
        /// Null is treated as empty, so null or "" both yield "". Worked example: "Été  Pull!"
        /// becomes "ete--pull-", then "ete-pull-", then "ete-pull".
        /// </summary>
        protected string SmartURLize(string Propo)
        {
            //Strip out diacritical marks from Propo
            if (Propo == null)
                Propo = "";

            StringBuilder sb = new StringBuilder();
            string s1 = Propo.Normalize(NormalizationForm.FormD).ToLower().Trim();
            for (int i = 0; i < s1.Length; i++)
            {
                char c = s1[i];

                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    if (c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9')
                        sb.Append(c);
                    else
                        sb.Append('-');
                }
            }

            //hyphen can't be doubled, can't end word.
            int l1;
            // Repeats until the length stops changing, because a single Replace pass leaves runs
            // such as "---" only partly collapsed.
            do
            {
                l1 = sb.Length;
                sb.Replace("--", "-");
            }
            while (sb.Length != l1);

            string s = sb.ToString();
            if (s.StartsWith("-"))
                s = s.Substring(1);
            if (s.EndsWith("-"))
                s = s.Substring(0, s.Length - 1);

            return s;
        }
    }
}
