namespace RepCommon
{
    /// <summary>Formats d'affichage des fiches, choisis par paramètre (gardés en entier dans PreParamsComportement).</summary>
    public static class Formats
    {
        /// <summary>Affichage d'un magasin.</summary>
        public enum TypeMagasin
        {
            /// <summary>Son nom.</summary>
            Libelle = 0,
            /// <summary>Son code puis son nom.</summary>
            CodeLibelle = 1,
        }

        /// <summary>Affichage d'un client.</summary>
        public enum TypeMembre { NomPrenom = 0 }

        /// <summary>Affichage d'un modèle.</summary>
        public enum TypeModele { ModeleCoupe = 0 }

        /// <summary>Affichage des critères (niveaux de déclinaison).</summary>
        public enum TypeCritere { Intitule1 = 0 }

        /// <summary>Affichage d'un vendeur.</summary>
        public enum TypeVendeur { intitule = 0 }

        /// <summary>Affichage d'un numéro de téléphone.</summary>
        public enum TypePhone { Default = 0 }

        /// <summary>Affichage des jours de la semaine.</summary>
        public enum TypeJourSemaine { Jours = 0 }
    }

    public static partial class FormatDate
    {
        /// <summary>Jours de la semaine en bits (1 &lt;&lt; DayOfWeek) : jours d'ouverture d'un magasin (magasin.jourouverture).</summary>
        [System.Flags]
        public enum JourBase
        {
            Vide = 0,
            Dimanche = 1 << 0,
            Lundi = 1 << 1,
            Mardi = 1 << 2,
            Mercredi = 1 << 3,
            Jeudi = 1 << 4,
            Vendredi = 1 << 5,
            Samedi = 1 << 6,
        }
    }
}
