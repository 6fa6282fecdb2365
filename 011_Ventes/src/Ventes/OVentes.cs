using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Listes;
using VegaControl;
using LienSGBDM;
using DesignProgress;
using logger;
using LoadResources;
using ImpressionDirect.Afficheur;
using piu_ChangePrices;
using ralrifen_Ventes;
using Ventes.HtmlFormat;
using H = Ventes.HtmlFormat;
using AvForm;
using AvControl;
using RepMetier.MsgLog;

namespace Ventes
{
    // Plugin Ventes
    // Interface entre la liste de valeur et Ofenvte (la boîte de dialogue)
    public partial class OVentesNF525 : AvSaisie.Lieur.IOVentesNF525
    {
        public string FinTransaction = "FT";

        private HTMLVendeur _HTMLVendeur = new H.HTMLVendeur();
        private HTMLClient _HTMLClient = new H.HTMLClient(true);
        private HTMLCodeDebit _HTMLCodeDebit = new H.HTMLCodeDebit();
        private HTMLCarte _HTMLCarte = new H.HTMLCarte();
        private HTMLAlerte _HTMLAlerte = new H.HTMLAlerte();
        private HTMLReglement _HTMLReglement = new H.HTMLReglement();
        private HTMLBons _HTMLBons = new H.HTMLBons();
        private readonly object _Mutex = new Object();

        private ImageList _ImageList = new ImageList();
        private BStyle _bErr = new BStyle();
        private BStyle _bOk = new BStyle();

        Dictionary<string, int> _DicStock = new Dictionary<string, int>();
        private string _No_Vendeur = "";
        private string _VendeurName = "";
        internal EditBoxQte _EditBoxQte = new EditBoxQte();

        /// <summary>
        /// Stays at 1 until InitNewDebit sets it from CalculMaxDebit.
        /// </summary>
        private Int64 _MaxNDebit = 1;

        public OVentesNF525()
        {

            // Construction fails when no default sale tax is set, before any image or style is
            // built.
            if (ParamVente.OptionVente.TaxeVenteDefaut == "") 
            {
                throw new UEG_Exception(150994989, new object[] { LoadPack.Translate("la taxe par défaut") });
            }

            //////////////ICON//////////
            _ImageList.ColorDepth = ColorDepth.Depth32Bit;
            _ImageList.ImageSize = new Size(32, 32);
            _ImageList.TransparentColor = Color.Transparent;
            // The order of these two images fixes the indexes: 0 is MiseJourOK, used by _bOk, and
            // 1 is MiseJourErr, used by _bErr. Adding an image before them shifts both styles.
            _ImageList.Images.Add(LoadPack.Images("MiseJourOK"));
            _ImageList.Images.Add(LoadPack.Images("MiseJourErr"));

            // Table de style BListe
            _bErr.BackColor = System.Drawing.Color.White;
            _bErr.CadreColor = System.Drawing.Color.Black;
            _bErr.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            _bErr.ForeColor = System.Drawing.SystemColors.ControlText;
            _bErr.IconPackImg = null;
            _bErr.IconSize = 32;
            _bErr.ImageIndex = 1;
            _bErr.SelectBackColor = System.Drawing.SystemColors.Highlight;
            _bErr.SelectFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            _bErr.SelectForeColor = System.Drawing.SystemColors.ControlText;
            // Table de style BListe
            _bOk.BackColor = System.Drawing.Color.White;
            _bOk.CadreColor = System.Drawing.Color.Black;
            _bOk.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            _bOk.ForeColor = System.Drawing.SystemColors.ControlText;
            _bOk.IconPackImg = null;
            _bOk.IconSize = 32;
            _bOk.ImageIndex = 0;
            _bOk.SelectBackColor = System.Drawing.SystemColors.Highlight;
            _bOk.SelectFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            _bOk.SelectForeColor = System.Drawing.SystemColors.ControlText;
        }
        private void ControlRecherche_PressTabKey(object sender, VTextBox.EventArgTab e)
        {
            if (_FenetreVente.ValeurRecherche != "")
            {
                e.Cancel = true;
                // The text is copied and the field cleared before Add runs.
                string Saisie = _FenetreVente.ValeurRecherche;
                _FenetreVente.ValeurRecherche = "";
                Add(Saisie, (Control)sender);  // Saisie simulée dans la recherche de l'article
            }
            else
            {
                ((BListView)_FenetreVente.ListDetvte).ColSelect = (_FenetreVente.ListDetvte.Qte.PosIndex);//Qte ; //Selectionner la première case editable au lieu de la cellule a gauche
            }
            // Pending keystrokes are processed before the handler returns.
            SendKeys.Flush();
        }
        private void ControlNDebit_PressTabKey(object sender, VTextBox.EventArgTab e)
        {
            // The Tab is always consumed here. Text of at least two characters starting with "*#"
            // goes to the article search. The length test keeps Substring(0, 2) from throwing on a
            // one-character entry.
            e.Cancel = true;
            // ajout d'un test sur les 2 premiers car pour ne pas y entrer en cas de saisie simple du n° de débit
            if (((Control)_FenetreVente.ControlNDebit).Text.Length > 1 && ((Control)_FenetreVente.ControlNDebit).Text.Substring(0,2) == "*#")
            {
                e.Cancel = true;
                string Saisie = ((Control)_FenetreVente.ControlNDebit).Text;
                ((Control)_FenetreVente.ControlNDebit).Text = "";
                Add(Saisie, (Control)sender);  // Saisie simulée dans la recherche de l'article
                return;
            }
            else if (_FenetreVente.ControlNDebit.OnValidating())
            {
                Int64 demande = _FenetreVente.ValeurNDebit;

                // The debit number is split at bit 14 into a low part (mask 16383 = 2^14 - 1) and
                // the part above it. For example, 32771 = 2 * 16384 + 3 gives 3 in the low part
                // and 2 in the high part. A different low part, or a high part below the current
                // maximum, loads an existing debit.
                Int64 demCaisse = _MaxNDebit & 16383L;
                Int64 demNumero = demande & 16383L;
                Int64 demTotCaisse = _MaxNDebit >> 14;
                Int64 demTotNumero = demande >> 14;

                // si c'est un autre poste de caisse ou une demande d'un numero debit different du maxnDebit
                if (demTotNumero < demTotCaisse || demCaisse != demNumero)
                {
                    _Demande(demande, _FenetreVente.ControlNDebit);
                    _ControlNouveauDebit = false;
                }
                // si le numero debit est superieur alors c'est un nouveau debit
                else if (demTotNumero > demTotCaisse)
                {
                    // A high part above the current maximum with the same low part starts a fresh
                    // debit instead of a lookup.
                    InitNewDebit();
                }
                else
                {
                    // Only an exact match with _MaxNDebit gets here. The sale starts on the number
                    // already prepared, and the flag records that a new debit is under way.
                    _ControlNouveauDebit = true;
                    if (ParamVente.OptionVente.AutoCaissier)
                    {
                        if (ParamVente.OptionVente.No_Caissier == "" ||
                            ParamVente.OptionVente.No_Caissier == null)
                        {
                            // With AutoCaissier and no cashier number set, the error is logged and
                            // the window stays on the debit number.
                            ULog.AppLog.Error(new UEG_Exception(33554612, new object[0]));
                        }
                        else
                        {
                            DebutDeLaVente(Convert.ToInt64(ParamVente.OptionVente.No_Caissier));
                        }
                    }
                    else
                    {
                        _FenetreVente.ControlCaissier.Enabled = true;
                        _FenetreVente.ValeurCaissier = "";
                        _PhaseDeVente = PhaseDeVente.CodeCassier;
                        _FenetreVente.ChangementDePhase(_PhaseDeVente);
                        ((Control)_FenetreVente.ControlCaissier).Focus();
                        _FenetreVente.TotalDebit = StringTotal();
                        // With AutoVendeur, the seller number is preselected in the cashier
                        // control and _PullsRecherche is set.
                        if (ParamVente.OptionVente.AutoVendeur)
                        {
                            _FenetreVente.ControlCaissier.Choix = _No_Vendeur;
                            _PullsRecherche = true;
                        }
                    }
                }
            }
            else
            {
                _ControlNouveauDebit = false;
                // A debit number that fails validation is looked up as 0.
                Int64 demande = 0;
                _Demande(demande, _FenetreVente.ControlNDebit);
            }
            SendKeys.Flush();
        }
        private void _Demande(Int64 Demande, Control Control)
        {
            MetierDebit metierdebit = null;
            // The completion callback reads the metierdebit set by the loading callback. A null
            // result keeps the current debit and only resets the field.
            SGBDM.Action(_FenetreVente.GetForm(), (ContexteFrontEnd c) =>
            {
                metierdebit = _MetierJourneeVente.LoadNDebit(c, Demande);
            }, (DesignProgress.Traitment t) =>
            {
                //si le debit existe
                if (metierdebit != null)
                {

                    _MetierDebit = metierdebit;
                    // Pending customer-display entries are dropped whenever the displayed debit
                    // changes.
                    if (GestionAfficheur.AfficheurEnCours.QueueVente.Count > 0)
                    {
                        GestionAfficheur.AfficheurEnCours.QueueVente.Clear();
                    }
                    ((Control)_FenetreVente.ControlNDebit).Enabled = true;
                    AfficheDebit();

                }
                // Whether or not the debit was found, the field returns to the current maximum and
                // regains focus.
                _FenetreVente.ValeurNDebit = _MaxNDebit;
                ((Control)_FenetreVente.ControlNDebit).Focus();
            });
        }
        /// <summary>
        /// Three modes, tested in this order. With No_LigVte, an existing line is loaded; Clone
        /// makes a copy and switches to the copy's sales day. Otherwise, with No_Caissier, the sale
        /// starts at once for that cashier. Otherwise the window waits for a debit number.
        /// No_Caissier is ignored whenever No_LigVte is given.
        /// </summary>
        public void InitNewDebit(long? No_Caissier = null, long? No_LigVte = null, bool Clone = false, string Libelle = "", Control Control = null)
        {
            _ControlNouveauDebit = false;

            Int64 max = 0;
            MetierDebit md = null;
            SGBDM.Action(_FenetreVente.GetForm(), (ContexteFrontEnd c) =>
            {
                if (No_LigVte != null)
                {
                    md = _MetierJourneeVente.LoadCloneDebit(c, No_LigVte.Value, Clone, Libelle);
                    if (Clone)
                        _MetierJourneeVente = md.MetierJourneeVente;
                }
                // The maximum is computed after the possible switch above, so after a clone it
                // belongs to the clone's sales day.
                max = _MetierJourneeVente.CalculMaxDebit(c);
            }, (DesignProgress.Traitment t) =>
            {
                _MaxNDebit = max;
                _MetierDebit = null;
                if (GestionAfficheur.AfficheurEnCours.QueueVente.Count > 0)
                {
                    GestionAfficheur.AfficheurEnCours.QueueVente.Clear();
                }
                ((Control)_FenetreVente.ControlRecherche).Enabled = false;
                _FenetreVente.ControlCaissier.Enabled = false;

                _FenetreVente.ControlCaissier.ResetObject();
                ((BListView)_FenetreVente.ListDetvte).Items.Clear();
                ((BListView)_FenetreVente.ListReglement).Items.Clear();
                _FenetreVente.ValeurNDebit = _MaxNDebit;
                _FenetreVente.ValeurCaissier = "";
                _FenetreVente.InitNewDebit(_MaxNDebit);


                ((BListView)_FenetreVente.ListDetvte).SaisieBox = false;
                ((BListView)_FenetreVente.ListReglement).SaisieBox = false;
                _PhaseDeVente = PhaseDeVente.EnAttente;
                if (_FenetreVente.Diaporama != null)
                    _FenetreVente.Diaporama.NoDiaporama = 0;
                GestionAfficheur.AfficheurEnCours.ModeVente = false;

                // The keyboard change handler is run for each new debit.
                ParamVente_ChangementDeClavier(_FenetreVente.GetForm(), EventArgs.Empty);

                _FenetreVente.TotalDebit = StringTotal();


                //initialisation saisie vente ?
                if (No_LigVte != null)
                {
                    if (Clone)
                    {
                        ActiveSaisieVente(md);
                        // Returning here skips the phase change and AfficheDebit at the end of
                        // this callback. ActiveSaisieVente already sets the Vente phase and shows
                        // the debit.
                        return;
                    }
                    else
                    {
                        _MetierDebit = md;
                        ((Control)_FenetreVente.ControlNDebit).Focus();
                    }
                }
                else if (No_Caissier != null)
                {
                    ((Control)_FenetreVente.ControlNDebit).Enabled = false;
                    _FenetreVente.RechercheParListeDebit.Enabled = false; 
                    DebutDeLaVente(No_Caissier.Value);
                }
                else
                {
                    ((Control)_FenetreVente.ControlNDebit).Enabled = true;
                    _FenetreVente.RechercheParListeDebit.Enabled = true; 
                    ((Control)_FenetreVente.ControlNDebit).Focus();
                    if (ParamVente.OptionVente.ValiderLeCodeDebit)
                    {
                        // With ValiderLeCodeDebit, the Tab goes to the focused debit field, so the
                        // proposed number passes through ControlNDebit_PressTabKey without user
                        // input.
                        SendKeys.Send("{Tab}");
                    }
                }


                _FenetreVente.ChangementDePhase(_PhaseDeVente);
                AfficheDebit();
            }, (Traitment t, Exception ee) =>
            {
                // Returning true marks the error as handled. Only error 0x0010000A3 whose title
                // contains "MetierJourneeVente : 7", and only when a Control was passed, is
                // handled: a hotspot message is attached to that control and the window closes.
                // Every other error returns false.
                UEG_Exception e = ee as UEG_Exception;
                if (e != null && e.UError.HexaNoErr == "0x0010000A3" && e.UError.Titre.Contains("MetierJourneeVente : 7") && Control != null)
                {
                    new VCtrlHotSpot(Control, 150995081);
                    _FenetreVente.GetForm().Close();
                    return true;
                }
                return false;
            });
        }

        public void DebutDeLaVente(Int64 No_Caissier)
        {
            SendKeys.Flush();
            MetierDebit metierdebit = null;
            SGBDM.Action(_FenetreVente.GetForm(), (ContexteFrontEnd c) =>
            {
                metierdebit = _MetierJourneeVente.CreateDebit(c, No_Caissier);
            }, (DesignProgress.Traitment t) =>
            {
                ActiveSaisieVente(metierdebit);
            });
        }

        /// <summary>
        /// Switches the window to sale entry for the given debit. Search and note are enabled, the
        /// cashier is disabled, both lists become editable, and the change amount is reset to 0
        /// before display.
        /// </summary>
        private void ActiveSaisieVente(MetierDebit MetierDebit)
        {
            _MetierDebit = MetierDebit;
            if (GestionAfficheur.AfficheurEnCours.QueueVente.Count > 0)
            {
                GestionAfficheur.AfficheurEnCours.QueueVente.Clear();
            }
            //si il n'y a pas d'entete creer il ne faut pas saisir de client ou de debut de vente
            ((Control)_FenetreVente.ControlRecherche).Enabled = true;
            _FenetreVente.ControlCaissier.Enabled = false;
            ((Control)_FenetreVente.ControlNote).Enabled = true;

            _FenetreVente.ValeurRecherche = "";
            ((Control)_FenetreVente.ControlRecherche).Focus();

            ((BListView)_FenetreVente.ListDetvte).SaisieBox = true;
            ((BListView)_FenetreVente.ListReglement).SaisieBox = true;
            _RenduMonnaies = 0M;

            AfficheDebit();

            _PhaseDeVente = PhaseDeVente.Vente;
            _FenetreVente.ChangementDePhase(_PhaseDeVente);
            // Alt+A is sent only once the Vente phase is in place.
            SendKeys.Send("%a");
        }
        /// <summary>
        /// Resumes a debit, whether already numbered or still in creation.
        /// </summary>
        private void _RepriseDebit(MetierDebit MetierDebit)
        {
            if (GestionAfficheur.AfficheurEnCours.QueueVente.Count > 0)
            {
                GestionAfficheur.AfficheurEnCours.QueueVente.Clear();
            }
            SGBDM.Action(_FenetreVente.GetForm(), (ContexteFrontEnd c) =>
            {
                _MetierJourneeVente.RepriseDebit(c, MetierDebit);
            }, (DesignProgress.Traitment t) =>
            {
                // The debit field is updated only for a debit that is not in creation.
                if (!MetierDebit.IsCreation())
                    _FenetreVente.ValeurNDebit = MetierDebit.GetLigVteNDebit().Value;
                ((Control)_FenetreVente.ControlRecherche).Enabled = true;
                _FenetreVente.ControlCaissier.Enabled = false;
                ((Control)_FenetreVente.ControlNDebit).Enabled = false;
                _FenetreVente.RechercheParListeDebit.Enabled = false;

                _FenetreVente.ValeurRecherche = "";
                ((Control)_FenetreVente.ControlRecherche).Focus();

                _PhaseDeVente = PhaseDeVente.Vente;
                ((BListView)_FenetreVente.ListDetvte).SaisieBox = true;
                ((BListView)_FenetreVente.ListReglement).SaisieBox = true;

                _FenetreVente.ChangementDePhase(_PhaseDeVente);
                _MetierDebit = MetierDebit;

                AfficheDebit();
                // For a debit in creation, the stored "DonneeVente" is cleared and the total is
                // pushed to the customer display.
                if (_MetierDebit.IsCreation())
                {
                    // Suppression des variables de recupération (pour le total à renseigner sur les codeBar)
                    _MetierDebit.SetVariableLocal("DonneeVente", null);
                    _AddAfficheurTotal();
                }
            });
        }

        #region Traitement du Menu

        /// <summary>
        /// Menu state follows the selection and the phase. Row deletion needs a valid selection
        /// during Vente, and client removal needs a card debit during Vente. The two modification
        /// entries follow the selected line's flags.
        /// </summary>
        private void MBrowse_PopupListDetvte(object sender, EventArgs e)
        {
            if (((BListView)_FenetreVente.ListDetvte).SelectValide() && _PhaseDeVente == PhaseDeVente.Vente)
            {
                ((MenuItem)_SuppListDetvte).Enabled = true;
            }
            else
            {
                ((MenuItem)_SuppListDetvte).Enabled = false;
            }
            // The null test comes first so IsCarte is never called without a debit.
            if (_MetierDebit == null || (_MetierDebit.IsCarte() == false) || _PhaseDeVente != PhaseDeVente.Vente)
            {
                ((MenuItem)_SuppClient1).Enabled = false;
            }
            else
            {
                ((MenuItem)_SuppClient1).Enabled = true;
            }
            if (((BListView)_FenetreVente.ListDetvte).SelectValide())
            {
                MetierDebit.DetVte d =
                    (MetierDebit.DetVte)((BListView)_FenetreVente.ListDetvte).GetChampDeReference(
                        ((BListView)_FenetreVente.ListDetvte).Selected);

                ((MenuItem)_ModificationOptionCarte).Enabled = d.IsDonneeCarteInterne;
                ((MenuItem)_ModificationDefectueux).Enabled = d.Defectueux;
            }
            else
            {
                ((MenuItem)_ModificationOptionCarte).Enabled = false;
                ((MenuItem)_ModificationDefectueux).Enabled = false;
            }
        }

        /// <summary>
        /// Plugin pour permettre a Ventes de s'incorporer dans un autre Plugin
        /// </summary>
        /// <param name="Liste">Peut être null (null= Appel Ventes Standard)</param>
        public void PluginRun(Form Form, MetierJourneeVente MetierJourneeVente,  ListeAvecBouton Liste = null, long? No_LigVte = null, bool clone = false, string libelle = "")
        {
            // The sales-day state is read once, with a new context, before any branch.
            _Owner = Form;
            _MetierJourneeVente = MetierJourneeVente;
            var etat = MetierJourneeVente.IsAutoriseSaisie(new ContexteFrontEnd(new DesignProgress.Traitment()));
            // Reopening an existing line without cloning skips every state check.
            if (No_LigVte != null && clone == false)
            {
                _Run(Form, Liste, No_LigVte, clone, "");
            }
            else if (No_LigVte != null && clone)
            {
                // Annuler et modifier : seulement dans une journée qui reçoit encore des ventes (une journée terminée, archivée ou
                // d'un autre poste refuse) ; celle d'un autre jour, magasin ou caisse après confirmation.
                switch (etat)
                {
                    case MetierJourneeVente.EtatVente.Archivé:
                        System.Windows.Forms.MessageBox.Show(Form,
                                                 LoadPack.Translate("Les ventes clôturées ne peuvent être modifiées"),
                                                 LoadPack.Translate("Attention"),
                                                 MessageBoxButtons.OK,
                                                 MessageBoxIcon.Hand);
                        return;
                    case MetierJourneeVente.EtatVente.Cloturé:
                        System.Windows.Forms.MessageBox.Show(Form,
                                                 LoadPack.Translate("La vente est clôturée"),
                                                 LoadPack.Translate("Attention"),
                                                 MessageBoxButtons.OK,
                                                 MessageBoxIcon.Asterisk);
                        return;
                    case MetierJourneeVente.EtatVente.Encours:
                        // The question defaults to No; anything but Yes cancels the clone.
                        if (System.Windows.Forms.MessageBox.Show(Form,
                                                 LoadPack.Translate("Le magasin, la caisse ou la date de la journée de ventes ne correspond pas au poste ou à la date d'aujourd'hui.\nVoulez-vous continuer ?"),
                                                 LoadPack.Translate("Attention"),
                                                 MessageBoxButtons.YesNo,
                                                 MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                            return;
                        break;
                    case MetierJourneeVente.EtatVente.MauvaisPosteDeSaisie:
                        System.Windows.Forms.MessageBox.Show(Form,
                                                 LoadPack.Translate("Ce n'est pas le poste de saisie de la vente"),
                                                 LoadPack.Translate("Attention"),
                                                 MessageBoxButtons.OK,
                                                 MessageBoxIcon.Asterisk);
                        return;
                    default:
                        break;
                }
                _Run(Form, Liste, No_LigVte, clone, libelle);
            }
            else
            {
                // For a standalone call (Liste null), a refusal closes the window. Inside a list
                // the window stays open.
                switch (etat)
                {
                    case MetierJourneeVente.EtatVente.Archivé:
                        System.Windows.Forms.MessageBox.Show(Form,
                                             LoadPack.Translate("Les ventes clôturées ne peuvent être modifiées"),
                                             LoadPack.Translate("Attention"),
                                             MessageBoxButtons.OK,
                                             MessageBoxIcon.Hand);
                        if (Liste == null) Form.Close();
                        break;
                     case MetierJourneeVente.EtatVente.Cloturé:
                        System.Windows.Forms.MessageBox.Show(Form,
                                             LoadPack.Translate("La vente est terminée, elle ne peut être modifiée"),
                                             LoadPack.Translate("Attention"),
                                             MessageBoxButtons.OK,
                                             MessageBoxIcon.Hand);
                        if (Liste == null) Form.Close();
                        break;
                     case MetierJourneeVente.EtatVente.MauvaisPosteDeSaisie:
                        System.Windows.Forms.MessageBox.Show(Form,
                                             LoadPack.Translate("Seul le poste qui a crée la vente peut la modifier"),
                                             LoadPack.Translate("Attention"),
                                             MessageBoxButtons.OK,
                                             MessageBoxIcon.Hand);
                        if (Liste == null) Form.Close();
                        break;
                     case MetierJourneeVente.EtatVente.Encours:
                        {
                            // With a Keycode profile, a sales day from another store is refused.
                            // The break leaves the window open even when Liste is null.
                            if (SGBDM.Replicateur.CurrentUser.ProfilToken == IOLicence.TokenKind.Keycode)
                            {
                                //si on est pas sur le back office
                                if (Parametre.CurrentUser.Params.No_Magasin != MetierJourneeVente.GetEntVteNoMagasin().ToString())
                                {
                                    System.Windows.Forms.MessageBox.Show(Form,
                                                             LoadPack.Translate("Un poste caisse ne peut pas modifier une journée de ventes d'un autre magasin"),
                                                             LoadPack.Translate("Attention"),
                                                             MessageBoxButtons.OK,
                                                             MessageBoxIcon.Hand);
                                    break;
                                }
                            }
                            // The confirmation defaults to No. On Yes, the VenteElectroniqueSaisie
                            // right is checked: the first callback runs the sale and the second
                            // closes the window whatever Liste is.
                            if (System.Windows.Forms.MessageBox.Show(Form,
                                                 LoadPack.Translate("Le magasin, la caisse ou la date de la journée de ventes ne correspond pas au poste ou à la date d'aujourd'hui.\nVoulez-vous continuer ?"),
                                                 LoadPack.Translate("Attention"),
                                                 MessageBoxButtons.YesNo,
                                                 MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                            {
                                VBVerrouNext.Autorisation(
                                    new ContexteFrontEnd(new DesignProgress.Traitment()),
                                    IOLicence.CSTRights.VenteElectronique,
                                    IOLicence.CSTRights.VenteElectroniqueSaisie,
                                    Form,
                                    (UMsgLogCSTRights)MetierJourneeVente.GetUMsgLogEntVte(),
                                    () =>
                                    {
                                        _Run(Form, Liste, null);
                                    }, () =>
                                    {
                                        Form.Close();
                                    });
                            }
                            else if (Liste == null)
                            {
                                Form.Close();
                            }
                            break;
                        }
                     case MetierJourneeVente.EtatVente.Ok:
                        // Only a day in the Ok state runs without any message.
                        _Run(Form, Liste, null);
                        break;
                    default:
                        break;
                }
            }
         }
        #endregion
    }

}
