using System.Collections.Generic;
using System.ComponentModel;
using TemplateObjet;

namespace Listes
{
    /// <summary>
    /// Une liste d'objets en mémoire : à chaque génération, une ligne par objet de Liste (que ControleLigneParLigne n'écarte
    /// pas), remplie par l'écran dans AppelLigneParLigne ; la référence de la ligne est l'objet lui-même.
    /// </summary>
    public class BrowseMem<T> : ListeAvecBouton
    {
        public delegate void PAppelLigneParLigne(List<T> Liste, T DonneeDansListe, BListViewItem Ligne);
        public delegate void PControleLigneParLigne(List<T> Liste, T DonneeDansListe, ref bool Affiche);

        List<T> _Liste = new List<T>();

        /// <summary>Remplit les cases de la ligne d'un objet.</summary>
        public event PAppelLigneParLigne AppelLigneParLigne;

        /// <summary>Dit si la ligne d'un objet est montrée (un filtre).</summary>
        public event PControleLigneParLigne ControleLigneParLigne;

        /// <summary>Les objets de la liste.</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public List<T> Liste
        {
            get { return _Liste; }
            set { _Liste = value ?? new List<T>(); }
        }

        /// <summary>(Re)remplit la ligne Ligne de l'objet DonneeDansListe (après une modification de l'objet).</summary>
        public void OnAppelLigneParLigne(List<T> Liste, T DonneeDansListe, BListViewItem Ligne)
        {
            Ligne.Case(Columns.Count).donnee = DonneeDansListe;
            if (AppelLigneParLigne != null) AppelLigneParLigne(Liste, DonneeDansListe, Ligne);
            Invalidate();
        }

        protected override BListViewItemCollection ConstruireLignes(ProgressTraitment Traitment)
        {
            BListViewItemCollection lignes = new BListViewItemCollection();
            foreach (T objet in new List<T>(_Liste))
            {
                bool affiche = true;
                if (ControleLigneParLigne != null) ControleLigneParLigne(_Liste, objet, ref affiche);
                if (!affiche) continue;
                BListViewItem ligne = new BListViewItem(Columns.Count + 1);
                ligne.data[Columns.Count].donnee = objet;
                if (AppelLigneParLigne != null) AppelLigneParLigne(_Liste, objet, ligne);
                lignes.Add(ligne);
            }
            return lignes;
        }
    }
}
