using System;
using System.Windows.Forms;
using AvForm;
using AvTextBox;
using GestionVte.Tactile;
using VegaControl;

namespace Ventes
{
    /// <summary>
    /// La fenêtre de vente vue par son contrôleur (OVentesNF525) : ses zones de saisie (numéro de débit, caissier, recherche, note),
    /// ses deux listes (détail, règlements), ses afficheurs (total, information, photos), ses claviers tactiles et le mode
    /// d'impression du ticket choisi.
    /// </summary>
    public interface IVentesNF525
    {
        /// <summary>La fenêtre elle-même.</summary>
        VForm GetForm();
        /// <summary>Relie la fenêtre à son contrôleur (les liens du panneau d'information l'appellent).</summary>
        void SetOVentes(OVentesNF525 OVentes);
        /// <summary>Le titre (la journée : date, magasin, caisse).</summary>
        string Titre { set; }

        /// <summary>La saisie des codes (articles, règlements, actions, « FT »).</summary>
        VTextBox ControlRecherche { get; }
        string ValeurRecherche { get; set; }
        /// <summary>Sélectionne le texte de la recherche et lui donne le clavier.</summary>
        void SelectAllRecherche();

        /// <summary>Le numéro du débit (code « caisse-numéro »).</summary>
        VTextBox ControlNDebit { get; }
        /// <summary>Le numéro du débit : (numéro << 14) | caisse.</summary>
        long ValeurNDebit { get; set; }
        /// <summary>Ouvre la liste des débits en attente.</summary>
        Button RechercheParListeDebit { get; }

        /// <summary>Le caissier (recherche parmi les vendeurs).</summary>
        AvRechFile ControlCaissier { get; }
        /// <summary>Le numéro du vendeur choisi comme caissier ("" : aucun).</summary>
        string ValeurCaissier { get; set; }

        /// <summary>Le message du débit.</summary>
        VTextBox ControlNote { get; }
        string Note { get; set; }

        BDetailVente ListDetvte { get; }
        BReglementVente ListReglement { get; }

        /// <summary>L'afficheur du total (reste à payer, ou rendu du débit précédent).</summary>
        string TotalDebit { set; }
        /// <summary>La page d'information de la vente (HTML).</summary>
        string InfoHtml { set; }

        /// <summary>La fenêtre passe dans la phase donnée (zones actives, consigne).</summary>
        void ChangementDePhase(PhaseDeVente Phase);
        /// <summary>Un nouveau débit est prêt sous ce numéro.</summary>
        void InitNewDebit(long MaxNDebit);

        /// <summary>Les photos du produit choisi (null si la fenêtre n'en montre pas).</summary>
        Diaporama Diaporama { get; }
        /// <summary>Vrai si la fenêtre montre les photos des produits.</summary>
        bool Photo { get; }

        SplitContainer SplitContainerBas { get; }
        SplitContainer SplitContainerDroite { get; }
        PanneauTactile TactileBas { get; }
        PanneauTactile TactileDroite { get; }

        /// <summary>Impression en fin de vente : 0 aucune, 1 ticket, 2 facture (ticket sans client), 3 ticket et ticket sans prix, 4 ticket et duplicata.</summary>
        int Ticket { get; }

        /// <summary>Une touche reçue par la fenêtre ; Traiter vrai si elle est consommée.</summary>
        event EventHandler<EventArgProcessCmdKey> EventProcessCmdKey;
    }
}
