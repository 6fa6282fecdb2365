using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AvForm;
using DesignProgress;
using LienSGBDM;
using LoadResources;
using logger;
using ralrifen_Ventes;
using torbeZo;

namespace Ventes
{
    /// <summary>
    /// Les membres de OVentesNF525 que les autres parties appellent et qu'aucun fichier ne tenait : l'enregistrement signé d'un débit
    /// fini (FinDeDebitAutorise), la fin d'une recherche de code (_RechercheTerminer), le retrait du client (_NouvelleCarte()),
    /// l'erreur d'une édition (OnReportError), l'ouverture d'un ticket en lecture depuis un lien (OuvrirDebit), le filtre des
    /// règlements affichés, le débit trouvé par la recherche des débits en attente d'un vendeur (NoDebit).
    /// </summary>
    public partial class OVentesNF525
    {
        /// <summary>Le débit trouvé par la recherche des débits en attente d'un vendeur (_DebitEnAttenteVendeur).</summary>
        private long? NoDebit;

        /// <summary>
        /// Le débit est fini et ses droits accordés : il est enregistré (lignes, détails, règlements, signature NF525 chaînée au
        /// ticket précédent : MetierDebit.Sauvegarde), relu tel qu'écrit, puis imprimé (QueueQMF1Print), qui ouvre un nouveau débit.
        /// Le rendu de monnaie est retenu avant l'écriture (qui l'ajoute en règlement) pour l'affichage du précédent rendu.
        /// En cas d'erreur le débit reste à l'écran et l'erreur est montrée sur la recherche.
        /// </summary>
        private void FinDeDebitAutorise(MetierDebit metierdebit, MetierDebit metierdebitold, bool isclone)
        {
            if (metierdebit == null)
                return;
            MetierDebit enregistre = null;
            _VerrouFT = true;
            _RenduMonnaies = metierdebit.GetRenduMonnaies();
            SGBDM.Action(_FenetreVente.GetForm(), c =>
            {
                metierdebit.Sauvegarde(c);
                long? no_ligvte = metierdebit.GetLigVteNoLigVte();
                if (no_ligvte == null)
                    throw new UEG_Exception((int)ErrorType.DEVMessage, LoadPack.Translate("Le débit enregistré n'a pas de numéro"));
                enregistre = MetierDebit.LoadLigVte(c, no_ligvte.Value, true, true);
                c.Logs.Info(LoadPack.StringFormat("Ticket {0} enregistré ({1} article(s), {2:n2})", enregistre.GetCodeTicket(),
                    enregistre.GetTotalQte(), enregistre.GetTotalDetail()));
            }, t =>
            {
                _VerrouFT = false;
                QueueQMF1Print(enregistre, metierdebitold, isclone);
            }, (t, erreur) =>
            {
                _VerrouFT = false;
                UEG_Exception ueg = erreur as UEG_Exception;
                ULog.AppLog.Error(erreur, LoadPack.Translate("Enregistrement du débit"));
                new VCtrlHotSpot(_FenetreVente.ControlRecherche, ueg != null ? ueg.UError : new UEG_Error((int)ErrorType.DEVMessage, new object[] { erreur.Message }));
                _FenetreVente.ControlRecherche.Enabled = true;
                _FenetreVente.ControlRecherche.Focus();
                return true;
            });
        }

        /// <summary>
        /// Fin de la recherche d'un code tapé dans la vente (QueVeuxTuTA.Rechercher) : en cas d'erreur de la recherche, l'erreur est
        /// montrée sur la zone de recherche, qui est rendue à la saisie ; sinon le résultat est traité (SE_EvProgressTerminer).
        /// </summary>
        private void _RechercheTerminer(Traitment Source, Exception Error, ref bool ExceptionHandled)
        {
            if (Error != null)
            {
                ExceptionHandled = true;
                if (Source != null) Source.CloseProgressWindow();
                UEG_Exception ueg = Error as UEG_Exception;
                new VCtrlHotSpot(_FenetreVente.ControlRecherche, ueg != null ? ueg.UError : new UEG_Error((int)ErrorType.DEVMessage, new object[] { Error.Message }));
                _FenetreVente.ControlRecherche.Enabled = true;
                _FenetreVente.ControlRecherche.Focus();
                return;
            }
            SE_EvProgressTerminer(Source, Error, ref ExceptionHandled);
        }

        /// <summary>Retire le client (la carte) du débit en cours (Ctrl+C).</summary>
        private void _NouvelleCarte()
        {
            _NouvelleCarte((MetierCarteClient)null);
        }

        /// <summary>Erreur d'une édition lancée après la vente (facture en mode ticket 2) : elle est montrée, la vente est déjà enregistrée.</summary>
        private bool OnReportError(Exception Erreur)
        {
            ULog.AppLog.Error(Erreur, LoadPack.Translate("Impression de la facture du débit"));
            MessageBox.Show(_FenetreVente != null ? (IWin32Window)_FenetreVente.GetForm() : null,
                LoadPack.StringFormat("La facture n'a pas pu être imprimée : {0}", Erreur.Message), LoadPack.Translate("Impression"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return true;
        }

        /// <summary>Les règlements montrés dans la liste : pas ceux retirés du débit ni le rendu de monnaie (il est dans le total).</summary>
        private void ListReglement_ControleLigneParLigne(List<MetierDebit.ModReg> Liste, MetierDebit.ModReg DonneeDansListe, ref bool Affiche)
        {
            Affiche = DonneeDansListe != null && !DonneeDansListe.IsRendu;
        }

        /// <summary>Ouvre un ticket en lecture seule (lien d'un code de ticket dans une liste : AvSaisie.Lieur.LieurDebit).</summary>
        public override void OuvrirDebit(Form Fenetre, long No_LigVte)
        {
            MetierJourneeVente journeeVente = null;
            SGBDM.Action(Fenetre, c =>
            {
                journeeVente = MetierJourneeVente.LoadLigVte(c, No_LigVte, false, false);
            }, t =>
            {
                if (journeeVente == null || journeeVente.IsCreation())
                    new VCtrlHotSpot(Fenetre, 150995086);
                else
                    PluginRun(Fenetre, journeeVente, null, No_LigVte, false, "");
            });
        }
    }
}
