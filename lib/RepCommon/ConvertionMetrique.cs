using System;
using System.Globalization;

namespace RepCommon
{
    /// <summary>
    /// Comment un modèle se vend (modele.unite) : à la pièce, ou à la mesure. Les tailles de vente et d'achat du modèle
    /// (modele.tailleenvente, tailleenachat) sont gardées en unités de base : mm (longueur), mm² (surface), mm³ (volume),
    /// g (poids), ml (contenance).
    /// </summary>
    public enum SystemeMetrique
    {
        /// <summary>0 : à la pièce (non métrique).</summary>
        None = 0, NonDefinis = None, U = None, Pied = None,
        Longueur = 1,
        Surface = 2,
        Volume = 3,
        /// <summary>Au poids.</summary>
        Taille = 4,
        Contenance = 5,
    }

    /// <summary>Unité de longueur (la surface et le volume en sont le carré et le cube).</summary>
    public enum UniteMettre { None = 0, MM = 1, CM = 2 }

    /// <summary>Unité de poids.</summary>
    public enum UnitePoid { None = 0, g = 1 }

    /// <summary>Unité de contenance.</summary>
    public enum UniteVolume { None = 0, ML = 1 }

    /// <summary>Conversions des mesures des modèles vendus à la mesure ; une instance porte les unités choisies par l'utilisateur.</summary>
    public class ConvertionMetrique
    {
        public UniteMettre UniteMettre { get; set; }
        public UnitePoid UnitePoid { get; set; }
        public UniteVolume UniteVolume { get; set; }

        static decimal Facteur(UniteMettre unite)
        {
            return unite == UniteMettre.CM ? 10M : 1M;
        }

        /// <summary>La valeur donnée dans l'unité, en unités de base entières : mm (Dimension 1), mm² (2) ou mm³ (3).</summary>
        public static int NormalisationValeur(decimal Valeur, UniteMettre Unite, byte Dimension)
        {
            decimal facteur = 1M;
            for (int i = 0; i < Dimension; i++) facteur *= Facteur(Unite);
            return (int)Math.Round(Valeur * facteur, MidpointRounding.AwayFromZero);
        }

        /// <summary>Le poids donné dans l'unité, en grammes entiers.</summary>
        public static int NormalisationValeur(decimal Valeur, UnitePoid Unite)
        {
            return (int)Math.Round(Valeur, MidpointRounding.AwayFromZero);
        }

        /// <summary>La contenance donnée dans l'unité, en millilitres entiers.</summary>
        public static int NormalisationValeur(decimal Valeur, UniteVolume Unite)
        {
            return (int)Math.Round(Valeur, MidpointRounding.AwayFromZero);
        }

        /// <summary>Une valeur rapportée à la mesure De, rapportée à la mesure Vers (Valeur × Vers / De) ; De nul : inchangée.</summary>
        public static decimal Convert(decimal Valeur, int De, int Vers)
        {
            if (De == 0) return Valeur;
            return Valeur * Vers / De;
        }

        /// <summary>
        /// La mesure (en unités de base) à laquelle le prix de vente est affiché : le mètre, le m², le m³, le kg, le litre ;
        /// à la pièce, la taille de vente elle-même.
        /// </summary>
        public static int BasePv(SystemeMetrique Systeme, int TailleEnVente)
        {
            switch (Systeme)
            {
                case SystemeMetrique.Longueur: return 1000;
                case SystemeMetrique.Surface: return 1000000;
                case SystemeMetrique.Volume: return 1000000000;
                case SystemeMetrique.Taille: return 1000;
                case SystemeMetrique.Contenance: return 1000;
                default: return TailleEnVente;
            }
        }

        /// <summary>
        /// Le texte d'une quantité de Quantite fois la mesure Taille (en unités de base), dans l'unité d'affichage du système
        /// (m, m², m³, kg, l) ; à la pièce, la quantité seule.
        /// </summary>
        public static string AfficheQte(SystemeMetrique Systeme, decimal Quantite, int Taille)
        {
            string unite;
            decimal total = Quantite * Taille;
            switch (Systeme)
            {
                case SystemeMetrique.Longueur: unite = "m"; break;
                case SystemeMetrique.Surface: unite = "m²"; break;
                case SystemeMetrique.Volume: unite = "m³"; break;
                case SystemeMetrique.Taille: unite = "kg"; break;
                case SystemeMetrique.Contenance: unite = "l"; break;
                default: return Quantite.ToString("0.###", CultureInfo.CurrentCulture);
            }
            total = total / BasePv(Systeme, Taille);
            return total.ToString("0.###", CultureInfo.CurrentCulture) + " " + unite;
        }
    }
}
