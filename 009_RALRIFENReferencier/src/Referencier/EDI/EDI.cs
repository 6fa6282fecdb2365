using System.Collections.Generic;
using System.Text;
using mellaNia.EDI.Block;

namespace mellaNia.EDI
{
    /// <summary>
    /// Un segment EDIFACT : son étiquette et ses éléments de données, écrits avec les caractères de service de l'UNA
    /// (« ETIQ+élément+composant:composant' »). Un élément est un texte, ou un composite (tableau de composants) ; les éléments et
    /// composants vides de la fin ne s'écrivent pas, les caractères de service des valeurs sont précédés du caractère d'échappement.
    /// </summary>
    public abstract class WriteEDI
    {
        protected readonly UNA UNA;

        protected WriteEDI(UNA UNA)
        {
            this.UNA = UNA;
        }

        /// <summary>L'étiquette du segment (« BGM »).</summary>
        public abstract string Etiquette { get; }

        /// <summary>Les éléments du segment, dans l'ordre : texte, ou tableau des composants d'un composite.</summary>
        protected abstract object[] Elements();

        /// <summary>Le nombre de segments qu'écrit ToEDI (un segment simple : 1 ; un groupe : ses segments).</summary>
        public virtual int NombreDeSegments { get { return 1; } }

        /// <summary>Le segment écrit (terminé par son terminateur).</summary>
        public virtual string ToEDI()
        {
            object[] Valeurs = Elements();
            List<string> Textes = new List<string>();
            foreach (object Valeur in Valeurs)
            {
                string[] Composants = Valeur as string[];
                if (Composants == null) Textes.Add(UNA.Echapper(Valeur as string));
                else
                {
                    List<string> Parties = new List<string>();
                    foreach (string c in Composants) Parties.Add(UNA.Echapper(c));
                    Textes.Add(Joindre(Parties, UNA.SeparateurDeComposants));
                }
            }
            string Corps = Joindre(Textes, UNA.SeparateurDElements);
            return Etiquette + (Corps == "" ? "" : UNA.SeparateurDElements + Corps) + UNA.TerminateurDeSegment;
        }

        /// <summary>Les parties jointes par le séparateur, sans les parties vides de la fin.</summary>
        static string Joindre(List<string> Parties, char Separateur)
        {
            int Fin = Parties.Count;
            while (Fin > 0 && string.IsNullOrEmpty(Parties[Fin - 1])) Fin--;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < Fin; i++)
            {
                if (i > 0) sb.Append(Separateur);
                sb.Append(Parties[i]);
            }
            return sb.ToString();
        }
    }
}
