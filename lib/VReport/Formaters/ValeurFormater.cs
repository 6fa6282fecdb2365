using System;
using System.Globalization;

namespace VReport.Formaters
{
    /// <summary>Le texte d'une valeur de graphique selon le format de sa série.</summary>
    public static class ValeurFormater
    {
        /// <summary>La valeur dans le format (format .NET standard ou personnalisé ; vide : deux décimales au plus).</summary>
        public static string Texte(decimal Valeur, string Format)
        {
            if (string.IsNullOrEmpty(Format)) return Valeur.ToString("0.##", CultureInfo.CurrentCulture);
            try
            {
                return Valeur.ToString(Format, CultureInfo.CurrentCulture);
            }
            catch (FormatException)
            {
                return Valeur.ToString("0.##", CultureInfo.CurrentCulture);
            }
        }

        /// <summary>Un pas de graduation « rond » (1, 2, 2,5 ou 5 × 10^n) pour couvrir Etendue en environ Nb graduations.</summary>
        public static decimal Pas(decimal Etendue, int Nb)
        {
            if (Etendue <= 0 || Nb <= 0) return 1;
            double brut = (double)Etendue / Nb;
            double puissance = Math.Pow(10, Math.Floor(Math.Log10(brut)));
            double r = brut / puissance;
            double pas = r <= 1 ? 1 : r <= 2 ? 2 : r <= 2.5 ? 2.5 : r <= 5 ? 5 : 10;
            return (decimal)(pas * puissance);
        }
    }
}
