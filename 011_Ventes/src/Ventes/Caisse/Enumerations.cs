using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Ventes
{
    /// <summary>Phase de la saisie d'un débit dans la fenêtre de vente.</summary>
    public enum PhaseDeVente
    {
        /// <summary>Fenêtre en construction : aucun débit initialisé</summary>
        Initialisation = 0,
        /// <summary>Attente d'un numéro de débit (aucune vente en cours)</summary>
        EnAttente = 1,
        /// <summary>Aucune vente en cours : les utilitaires et la fin de journée sont permis (même phase que l'attente du numéro de débit)</summary>
        Aucun = EnAttente,
        /// <summary>Attente du code du caissier qui ouvre la vente</summary>
        CodeCassier = 2,
        /// <summary>Vente en cours de saisie</summary>
        Vente = 3
    }

    /// <summary>Article défectueux (choix de la colonne « Défectueux » du détail).</summary>
    public enum CarteDefaut
    {
        [Description("Non")]
        Non = 0,
        [Description("Oui")]
        Oui = 1
    }

    /// <summary>Un éditeur de case de la fenêtre de vente qui sait revenir à sa valeur par défaut (après « AB »).</summary>
    public interface iDefaut
    {
        void Defaut();
    }

    /// <summary>Touche reçue par la fenêtre de vente (ProcessCmdKey) ; Traiter vrai si l'action l'a consommée.</summary>
    public class EventArgProcessCmdKey : EventArgs
    {
        public readonly Keys Keys;
        public bool Traiter;

        public EventArgProcessCmdKey(Keys Keys)
        {
            this.Keys = Keys;
        }
    }
}

namespace Ventes.GestionVente
{
    /// <summary>Actions de l'utilitaire de caisse (F8) ; "Ventes.GestionVente.ActionF8, Ventes" est le type énuméré de sa liste.</summary>
    public enum ActionF8
    {
        [Description("Réimpression du ticket")]
        Ticket = 0,
        [Description("Réimpression du ticket sans les prix")]
        SansPVTicket = 1,
        [Description("Facturette")]
        Facturette = 2,
        [Description("Facture")]
        Facture = 3,
        [Description("Bon de réception client")]
        BonReception = 4,
        [Description("Ouverture du tiroir-caisse")]
        Tiroir = 5
    }
}
