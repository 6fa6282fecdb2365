/*
 * Drives the sales window's actions on the current debit: adding articles, sub-family lines,
 * payments, return vouchers, prepaid and gift cards, and attaching client cards. Most entry points
 * wrap the change in LienSGBDM.SGBDM.Action with two delegates. The first calls MetierDebit and
 * stores its result in a captured local. The second reads that local to refresh lists, displays
 * and focus on _FenetreVente, so it relies on the first having completed. Payments are routed by
 * their behaviour flags in _TraitementReglement, client lookups by family, card or member all end
 * in GestCarte, and keyboard flow is steered with SendKeys, flushing pending keys before dialogs
 * and sending Alt shortcuts afterwards.
 */
using AvSaisie.Lieur;
using DesignProgress;
using piu_ChangePrices;
using torbeZo;
using norteRo;
using ralrifen_Ventes;
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Ventes.GestionVente;
using TAction = norteRo.QueVeuxTu.TAction;

namespace Ventes
{
    /// <summary>
    /// Gère l'ensemble des actions réalisable sur la FormVentes
    /// </summary>
    public partial class OVentesNF525 : IOVentesNF525
    {
        #region Champs

        /// <summary>
        /// Calcul le total des Qte
        /// </summary>
        private int TotalQte;

        /// <summary>
        /// Création de l'owner qui sera utiliser pour les fenêtres affichées depuis OVente
        /// </summary>
        Form _Owner;

        /// <summary>
        /// Fenetre contenant les afficheurs et les listes pour pouvoir les modifier
        /// </summary>
        IVentesNF525 _FenetreVente;

        /// <summary>
        /// Référence le métier Débit
        /// </summary>
        internal MetierDebit _MetierDebit;

        private decimal _TotalReg;
        private decimal _TotalDetVte;
        private decimal _TotalDebit;
        private decimal _RenduMonnaies;

        /// <summary>
        /// Référence le métier Journée de Vente
        /// </summary>
        MetierJourneeVente _MetierJourneeVente;

        /* Items du menu contextuel de la DetVte */
        private VegaControl.VMenuItem _SuppListReglement;
        private VegaControl.VMenuItem _SuppListDetvte;
        private VegaControl.VMenuItem _ModificationOptionCarte;
        private VegaControl.VMenuItem _ModificationDefectueux;
        private VegaControl.VMenuItem _SuppClient1;
        private VegaControl.VMenuItem _SuppClient2;

        /// <summary>
        /// Phase actuelle de la vente, intialisé à 0
        /// </summary>
        internal PhaseDeVente _PhaseDeVente;

        /// <summary>
        /// Réference du Process qui appelle les claviers tactiles
        /// </summary>
        Process _ProcessClaviers;

        /// <summary>
        /// Réference du tactile du bas
        /// </summary>
        private GestionVte.Tactile.ToucheTactiles _TactileDeBas;
        /// <summary>
        /// Taille du tactile du bas affiché
        /// </summary>
        private int _TailleTactileDeBas;

        /// <summary>
        /// Réference du tactile de droite
        /// </summary>
        private GestionVte.Tactile.ToucheTactiles _TactileDeDroite;
        /// <summary>
        /// Taille du tactile de droite affiché
        /// </summary>
        private int _TailleTactileDeDroite;

        /*  booléens pour les différentes fonction de la détailvente*/
        private Boolean _ControlNouveauDebit;
        private Boolean _Validation;


        Boolean _FocusGeneDetail;

        /// <summary>
        /// Set to false whenever _TraitementReglement adds a payment line. It is set back to true
        /// only when that line is left open for the user to enter an amount or a payment detail.
        /// </summary>
        bool _VerrouFT;

        /// <summary>
        /// Gères les carte quittée précemment
        /// </summary>
        CartePrePayeeFE _CartePrePayee;

        bool _ModifDetail;

        /// <summary>
        /// Permet de savoir si la form de recherche est dans PORT ou DESS
        /// </summary>
        bool _PullsRecherche;
        #endregion

        #region Fonctions publique

        /// <summary>
        /// Ajout un article à la table des détails en utilisant : le code barre,
        /// le code interne, le code externe ou tout autre code selon le paramétrage dans 
        /// les options ventes
        /// </summary>
        /// <param name="Code">Code barre, code interne ou code externe de l'article</param>
        /// <param name="Qte">Quantité ajoutée au détail</param>
        private void AddArticle(long? No_Critmod, long? No_LibTaille, string Code, TAction Action, int Qte, decimal? Pv, int Stock, RepCommon.TypeQuarantaine Quarantaine)
        {
            // With no debit open there is nothing to add to, so the call does nothing and no
            // database action is started.
            if (_MetierDebit == null)
                return;
            MetierDebit.DetVte detvte = null;

            // The first delegate creates the detail line under a lock on this instance. The second
            // delegate then selects it in the list and decides which column gets focus.
            LienSGBDM.SGBDM.Action(_FenetreVente.GetForm(),
                c =>
                {
                    lock (this)
                    {
                        // The line returned here is kept in the captured local detvte, which every
                        // step of the second delegate uses.
                        detvte = _MetierDebit.AddDetail(c, No_Critmod, No_LibTaille, Code, Action, Qte, Pv);
                    }
                },
                t =>
                {
                    var l = _FenetreVente.ListDetvte;

                    l.SelectReference = detvte;
                    // Tracks whether the action already placed the list on a specific column. When
                    // it did, only the total display is refreshed instead of the single-line
                    // display.
                    bool AffichageSpecifique = false;
                    l.ActiveFocus = false;
                    // The switch compares the whole action value. Adjustments leave the list
                    // unfocused, discount-like and time-related actions edit the RemSolde column,
                    // and a plain quantity action edits the Qte column. Any other action keeps the
                    // default selection with focus off.
                    switch (Action)
                    {
                        case TAction.Ajustement:
                        case TAction.AjMultiple:
                            {
                                l.ActiveFocus = false;
                                AffichageSpecifique = true;

                                break;
                            }
                        case TAction.Remise:
                        case TAction.Desactive:
                        case TAction.AutoFT:
                        case TAction.Option:
                        case TAction.ModifHeure:
                        case TAction.RetourHeure:
                        case TAction.AutoFTOption:
                        case TAction.ModifQte:
                        case TAction.ReductionQte:
                            {

                                l.ColSelect = _FenetreVente.ListDetvte.RemSolde.PosIndex;
                                l.ActiveFocus = true;
                                AffichageSpecifique = true;
                                break;
                            }
                        case TAction.Qte:
                            {

                                l.ColSelect = _FenetreVente.ListDetvte.Qte.PosIndex;
                                l.ActiveFocus = true;
                                AffichageSpecifique = true;
                                break;
                            }
                    }

                    // Defective lines raise a warning dialog before the rest of the refresh.
                    // Non-defective lines pass through with no effect.
                    AppelDefectueux(detvte, _FenetreVente.GetForm());

                    // A line sold at zero price is focused on its PVU column so the price can be
                    // typed in. This runs after the switch, so it overrides any column chosen
                    // there.
                    if (detvte.PV == decimal.Zero)
                    {
                        _FenetreVente.ControlRecherche.Focus();
                        _FenetreVente.ListDetvte.ActiveFocus = true;
                        _FenetreVente.ListDetvte.SelectReference = detvte;
                        _FenetreVente.ListDetvte.ColSelect = _FenetreVente.ListDetvte.PVU.PosIndex;
                    }
                    AfficheDebit();
                    if (!AffichageSpecifique)
                        _AddAfficheur(detvte);
                    else
                        _AddAfficheurTotal();
                    // Une ligne de commande client reprise : le prépaiement des commandes (l'extension).
                    if ((Action & TAction.Commande) != 0)
                        Executer(() => UseCommandeClient(this), null);

                    // The prepaid-card check runs for every added line with an empty code. A
                    // result of 0 is followed by an Alt+A keystroke.
                    if (_CartePrePayee.Identif(detvte, _FenetreVente.GetForm(), "", detvte.PVT) == 0)
                        SendKeys.Send("%a");
                });
        }

        /// <summary>
        /// Shows the defect warning for a line flagged Defectueux, owned by the given form. Pending
        /// keystrokes are flushed first so queued input does not reach the dialog, and Alt+A is
        /// sent back once the parent window is reactivated.
        /// </summary>
        public void AppelDefectueux(MetierDebit.DetVte Detvte, Form Form)
        {
            if (Detvte.Defectueux)
            {
                SendKeys.Flush();

                MessageDefectueux m = new MessageDefectueux(Detvte);
                m.ApresParentReactive += new EventHandler(delegate
                {
                    SendKeys.Send("%a");
                });

                m.ShowOwned(Form);
            }
        }
        /// <summary>
        /// Vendu en Sous Famille pour un article non identifier
        /// </summary>
        /// <param name="No_Sous_Famille"></param>
        public void AddSousFamille(long? No_Sous_Famille)
        {
            // Like AddArticle, this returns silently when no debit is open.
            if (_MetierDebit == null)
                return;
            MetierDebit.DetVte detvte = null;
            LienSGBDM.SGBDM.Action(_FenetreVente.GetForm(),
                c =>
                {
                    lock (this)
                    {
                        // The sub-family line is created with the values 1 and null after the
                        // sub-family number.
                        detvte = _MetierDebit.AddDetail(c, No_Sous_Famille, 1, null);
                    }

                },
                t =>
                {
                    // After the line is added, focus moves to its Qte column so the quantity can
                    // be corrected right away.
                    _FenetreVente.ControlRecherche.Focus();
                    _FenetreVente.ListDetvte.ActiveFocus = true;
                    _FenetreVente.ListDetvte.SelectReference = detvte;
                    _FenetreVente.ListDetvte.ColSelect = _FenetreVente.ListDetvte.Qte.PosIndex;
                    AfficheDebit();

                });
        }

        /// <summary>
        /// Ajoute un réglement au débit courant
        /// </summary>
        /// <param name="Type_Reg">Type du réglement (FT, EB, EH etc ...)</param>
        /// <param name="Montant">Montant du réglement (Si null place le  reste à payé)</param>
        public void AddReglement(string Type_Reg, decimal? Montant = null, decimal? Pourcentage = null)
        {
            // Does nothing without an open debit. When the type code is not found in the sales
            // day's payment list, the request is also dropped silently.
            if (_MetierDebit == null)
                return;

            // The comparison ignores case, so both "eb" and "EB" become "eh". Any other code,
            // including "EH", is passed on unchanged.
            if (Type_Reg.ToLower() == "eb")
                Type_Reg = "eh";

            MetierJourneeVente.Reglement reg = _MetierJourneeVente.GetReglement(Type_Reg);

            if (reg != null)
                _TraitementReglement(reg, Montant, Pourcentage);
        }

        /// <summary>
        /// Ajoutes un réglement au débit en cours
        /// </summary>
        /// <param name="No_Reglement">No_Reglement à utiliser</param>
        /// <param name="Montant">Montant du réglement(Si null place le  reste a payé)</param>
        public void AddReglement(long No_Reglement, decimal? Montant = null, decimal? Pourcentage = null)
        {
            if (_MetierDebit == null)
                return;

            // Same flow as the code-based overload, looking the payment up by number instead.
            MetierJourneeVente.Reglement reg = _MetierJourneeVente.GetReglement(No_Reglement);

            if (reg != null)
                _TraitementReglement(reg, Montant, Pourcentage);
        }

        /// <summary>
        /// Only the bits under ComportementReglement.Adresse are used to pick the branch.
        /// Localisation finishes the debit, possibly after asking for a postal code. Fidelite and
        /// StandBy are turned into the F11 and F9 key actions. Every other behaviour adds a payment
        /// line to the debit.
        /// </summary>
        private void _TraitementReglement(MetierJourneeVente.Reglement Reglement, decimal? Montant, decimal? Pourcentage)
        {
            // Example: a payment whose masked behaviour equals StandBy never creates a payment
            // line here. It only replays F9 through ActionKey.
            switch (Reglement.ComportementReglement & RepCommon.ComportementReglement.Adresse)
            {
                case RepCommon.ComportementReglement.Localisation:
                    {
                        if (_MetierDebit != null)
                        {
                            // A postal code is needed only when the debit has no member, or when
                            // the member's postal code is an empty string.
                            if (!_MetierDebit.IsMembre() || _MetierDebit.MetierCarteClient.GetMembreCodePostal() == "")
                            {
                                // The dialog is shown only if localisation is enabled in the sales
                                // options and the debit has no payment marked EstLocalCodePostal
                                // yet. Otherwise the debit is finished directly.
                                if (ParamVente.OptionVente.Localisation && _MetierDebit.RechercherReg(RepCommon.ComportementReglement.EstLocalCodePostal) == null)
                                {
                                    SendKeys.Flush();

                                    SaisieCodePostal f = new SaisieCodePostal();
                                    // With forced entry enabled, the postal code dialog is
                                    // switched to its forced mode before being shown.
                                    if (ParamVente.OptionVente.ForceSaisieLocalisation)
                                        f.activeSaisieForcee();
                                    f.ApresParentReactive += new EventHandler(delegate(object sender, System.EventArgs e)
                                    {
                                        // On OK, the entered postal code is stored on the sale
                                        // before FinDeDebit runs. On any other result, the search
                                        // box is only reset and the debit stays open.
                                        if ((sender as Form).DialogResult == DialogResult.OK)
                                        {
                                            _FenetreVente.ControlRecherche.Text = "";
                                            _FenetreVente.ControlRecherche.Enabled = true;
                                            SendKeys.Send("%a");
                                            _MetierDebit.SetLigVteCodePostal((sender as SaisieCodePostal).CP);
                                            FinDeDebit();
                                        }
                                        else
                                        {
                                            _FenetreVente.ControlRecherche.Text = "";
                                            _FenetreVente.ControlRecherche.Enabled = true;
                                            SendKeys.Send("%a");
                                        }
                                    });
                                    f.ShowOwned(_FenetreVente.GetForm());
                                    // Returning here leaves the finishing of the debit to the
                                    // dialog's reactivation handler.
                                    return;
                                }
                                // Reached when localisation is off or a local postal-code payment
                                // already exists. The search box is reset and the debit is
                                // finished without asking.
                                _FenetreVente.ControlRecherche.Text = "";
                                _FenetreVente.ControlRecherche.Enabled = true;
                                SendKeys.Send("%a");
                                FinDeDebit();
                            }
                            else
                            {
                                _FenetreVente.ControlRecherche.Text = "";
                                _FenetreVente.ControlRecherche.Enabled = true;
                                SendKeys.Send("%a");
                                FinDeDebit();
                            }
                        }
                        return;
                    }
                case RepCommon.ComportementReglement.Fidelite:
                    {
                        ActionKey(Keys.F11);
                        return;
                    }
                case RepCommon.ComportementReglement.StandBy:
                    {
                        ActionKey(Keys.F9);
                        return;
                    }
                default:
                    {
                        // The default branch adds the payment and then chooses between closing the
                        // entry at once and opening the new line for editing.
                        MetierDebit.ModReg reg = null;
                        LienSGBDM.SGBDM.Action(_FenetreVente.GetForm(), c =>
                                                                   {
                                                                       reg = _MetierDebit.AddModReg(Reglement.No_Reglement, Montant, Pourcentage);
                                                                   }, t =>
                                                                          {
                                                                              // The lock is cleared first and is set again further
                                                                              // down only when the line is left open for input.
                                                                              _VerrouFT = false;
                                                                              _FenetreVente.ListReglement.ActiveFocus = false;
                                                                              _FenetreVente.ListReglement.SelectReference = reg;
                                                                              // A given amount or percentage, a NonCumul payment,
                                                                              // or a Decaissement type needs no further input. The
                                                                              // search box is reset, the total display is
                                                                              // refreshed and Alt+A is sent.
                                                                              if (Montant != null || Pourcentage != null
                                                                                  || (Reglement.ComportementReglement & RepCommon.ComportementReglement.NonCumul) == RepCommon.ComportementReglement.NonCumul
                                                                            || Reglement.TypeReglement == RepCommon.TypeReglement.Decaissement)
                                                                              {

                                                                                  AfficheDebit();
                                                                                  _FenetreVente.ControlRecherche.Text = "";
                                                                                  _FenetreVente.ControlRecherche.Enabled = true;
                                                                                  _AddAfficheurTotal();
                                                                                  SendKeys.Send("%a");
                                                                              }
                                                                              else
                                                                              {

                                                                                  AfficheDebit();
                                                                                  // Otherwise the line is opened for editing.
                                                                                  // Vouchers, transfers, cheques, Montant-flagged
                                                                                  // payments and payments needing a cheque or card
                                                                                  // number start on the DonneeReg column. All others
                                                                                  // start on Montant.
                                                                                  _VerrouFT = true;
                                                                                  if ((Reglement.ComportementReglement & RepCommon.ComportementReglement.Bon) != 0
                                                                                    || Reglement.TypeReglement == RepCommon.TypeReglement.Virement
                                                                                    || Reglement.TypeReglement == RepCommon.TypeReglement.Cheque
                                                                                    || (Reglement.ComportementReglement & RepCommon.ComportementReglement.Montant) == RepCommon.ComportementReglement.Montant
                                                                                    || (Reglement.ComportementReglement & RepCommon.ComportementReglement.Cheque) != 0
                                                                                    || (Reglement.ComportementReglement & RepCommon.ComportementReglement.NumCarte) != 0)
                                                                                      _FenetreVente.ListReglement.ColSelect = _FenetreVente.ListReglement.DonneeReg.PosIndex;
                                                                                  else
                                                                                      _FenetreVente.ListReglement.ColSelect = _FenetreVente.ListReglement.Montant.PosIndex;
                                                                                  // Alt+R is sent and then the first cell of the
                                                                                  // selected payment row is put into edit mode.
                                                                                  SendKeys.Send("%r");
                                                                                  _FenetreVente.ListReglement.EditPremiereCase();
                                                                              }
                                                                          });
                        return;
                    }
            }
        }

        /// <summary>
        /// Change le vendeur principal du débit en cours puis raffraichit l'affichage
        /// </summary>
        /// <param name="No_Vendeur">No_Vendeur défini dans la table vendeur</param>
        public void ChangeVendeur(long No_Vendeur)
        {
            // Once the main seller is set inside the database action, InformationHtml refreshes
            // the information display.
            LienSGBDM.SGBDM.Action(_FenetreVente.GetForm(), c => _MetierDebit.SetVendeur(c, No_Vendeur), t => InformationHtml());
        }

        /// <summary>
        /// Change la factorisation de la ligne d'article sélectionner
        /// </summary>
        /// <param name="facteur">Facteur de la ligne d'article</param>
        public void ChangeFactorisation(int facteur)
        {
            // Changes the selected line in memory without going through LienSGBDM.SGBDM.Action.
            // Nothing happens when the list has no valid selection.
            BDetailVente Liste = _FenetreVente.ListDetvte;

            if (Liste.SelectValide())
            {
                MetierDebit.DetVte detvte = (MetierDebit.DetVte)Liste.ChampDeReference;

                // Example: calling with facteur 2 applies SetFacteur(2) to the selected line, then
                // redraws the debit and that line's display.
                detvte.SetFacteur(facteur);

                AfficheDebit();
                _AddAfficheur(detvte);
            }
        }

        /// <summary>
        /// Change le solde de la ligne d'article sélectionner
        /// </summary>
        /// <param name="facteur">% de réduction de la ligne d'article</param>
        public void ChangeSolde(int facteur, TAction Action)
        {
            // Same pattern as ChangeFactorisation. The discount and the action are handed to
            // SetSolde on the selected line, which is then redisplayed.
            if (_FenetreVente.ListDetvte.SelectValide())
            {
                MetierDebit.DetVte detvte = (MetierDebit.DetVte)_FenetreVente.ListDetvte.ChampDeReference;

                detvte.SetSolde(facteur, Action);

                AfficheDebit();
                _AddAfficheur(detvte);
            }
        }

        /// <summary>
        /// Permet l'ajout d'un bon de retour
        /// </summary>
        /// <param name="No_Bon">No_Bon de la table bon</param>
        public void AddBon(long No_Bon)
        {
            // The voucher payment line is created under a lock. A null result means the voucher
            // was refused, and the user is told why before stopping.
            MetierDebit.ModReg reg = null;
            LienSGBDM.SGBDM.Action(_FenetreVente.GetForm(), c =>
                                                        {
                                                            lock (this)
                                                            {
                                                                reg = _MetierDebit.AddBonModReg(c, No_Bon);
                                                            }
                                                        }, t =>
                                                               {
                                                                   if (reg == null)
                                                                   {
                                                                       MessageBox.Show(_FenetreVente.GetForm(), LoadResources.LoadPack.Translate("Le bon sélectionné est incompatible avec les paramètres de ventes (Une monnaie différente ...). Il est impossible de le sélectionner"), LoadResources.LoadPack.Translate("Bon erroné !"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                                                       return;
                                                                   }
                                                                   // The validity check may remove the payment line
                                                                   // again. The debit display is refreshed afterwards
                                                                   // in either case, so a removed voucher disappears
                                                                   // from the lists.
                                                                   _ControleValiditer(reg);
                                                                   AfficheDebit();
                                                                   _FenetreVente.ControlRecherche.Enabled = true;
                                                                   _AddAfficheurTotal();
                                                                   SendKeys.Send("%a");
                                                                   // Alt+A is sent and _ControleFT is called with true
                                                                   // after the displays have been updated.
                                                                   _ControleFT(true);
                                                               });
        }

        /// <summary>
        /// Asks for confirmation when the voucher has already been returned, when its validity date
        /// is before the sale day, or when its quarantine state is Annuler. The dialogs default to
        /// the second button, No.
        /// </summary>
        private void _ControleValiditer(MetierDebit.ModReg ModReg)
        {
            MetierBon retB = ModReg.GetMetierRetourBon();
            // The returned-voucher check comes first. A voucher that has already been returned is
            // never also tested for expiry.
            if (retB.GetBonNRetour() != 0)
            {
                if (MessageBox.Show(_FenetreVente.GetForm(),
                        LoadResources.LoadPack.StringFormat("Le bon [{0}] a déjà été retourné à la date du : {1:d}.\nSouhaitez-vous l'accepter quand même ?",
                        TemplateObjet.API.FormatString.FormatageCodeBarre(retB.GetBonCode()), retB.GetBonDateRetour()),
                        LoadResources.LoadPack.Translate("Bon périmé ou invalide !"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button2) == DialogResult.No)
                {
                    // Refusing removes the voucher payment and returns early, so the voucher's
                    // member is not loaded as client.
                    ModReg.Remove();
                    return;
                }
            }
            else if ((retB.GetBonDateValidite() != null && retB.GetBonDateValidite() < _MetierJourneeVente.GetEntVteDateVte()) || retB.GetBonQuarantaine() == RepCommon.TypeQuarantaine.Annuler)
            {
                if (MessageBox.Show(_FenetreVente.GetForm(),
                        LoadResources.LoadPack.StringFormat("Le bon [{0}] était valable jusqu'au {1:d} ou a été supprimé.\nSouhaitez-vous l'accepter quand même ?",
                        TemplateObjet.API.FormatString.FormatageCodeBarre(retB.GetBonCode()), retB.GetBonDateValidite()),
                        LoadResources.LoadPack.Translate("Bon périmé ou invalide !"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button2) == DialogResult.No)
                {
                    ModReg.Remove();
                    return;
                }
            }
            // Only a debit without a client card picks up the voucher's member. ChangeClient
            // ignores a null member number.
            if (!_MetierDebit.IsCarte())
                ChangeClient(ModReg.GetMetierRetourBon().GetBonNoMembre());
        }

        /// <summary>
        /// Permet l'ajout d'une carte prépayé pour un recharge
        /// </summary>
        /// <param name="Code">Code de la carte prépayé</param>
        public void AddReCharge(string Code)
        {
            if (_MetierDebit == null)
                return;

            // The same prepaid card cannot be recharged twice in one debit. A duplicate only shows
            // a message.
            if (_MetierDebit.IsCPCarteExiste(Code))
            {
                MessageCPDoublons();
                return;
            }
            MetierDebit.ModReg reg = null;
            LienSGBDM.SGBDM.Action(_FenetreVente.GetForm(), c =>
                                                        {
                                                            lock (this)
                                                            {
                                                                reg = _MetierDebit.AddRechargeCPCarte(c, Code);
                                                            }
                                                        }, t =>
                                                               {
                                                                   AfficheDebit();
                                                                   _FenetreVente.ListReglement.Focus();
                                                                   // Editing the last row of the payment list relies on
                                                                   // the recharge line having been appended at the end.
                                                                   _FenetreVente.ListReglement.EditCase(_FenetreVente.ListReglement.Items.Count - 1, _FenetreVente.ListReglement.Montant.PosIndex);
                                                                   _AddAfficheurTotal();
                                                               });
        }

        /// <summary>
        /// Permet l'ajout d'une carte prépayé supportant la location d'article
        /// </summary>
        /// <param name="CarteInterne">Information relative à la carte interne</param>
        public void AddCarteInterne(QueVeuxTu.RetourCarteInterne CarteInterne)
        {
            if (_MetierDebit == null)
                return;

            // A card not yet sold is added as a sale line. A card already sold goes to the
            // password check instead, and no line is added.
            if (!CarteInterne.Vendue)
            {
                MetierDebit.DetVte detvte = null;
                LienSGBDM.SGBDM.Action(_FenetreVente.GetForm(), c =>
                                                            {
                                                                lock (this)
                                                                {
                                                                    detvte = _MetierDebit.AddCPCarte(c, CarteInterne);
                                                                }
                                                            }, t =>
                                                                   {
                                                                       // A result of 0 from the identification is followed
                                                                       // by Alt+A. Any other result shows the new line on
                                                                       // the customer display.
                                                                       if (_CartePrePayee.Identif(detvte, _FenetreVente.GetForm(), CarteInterne.Code, detvte.PVT) == 0)
                                                                           SendKeys.Send("%a");
                                                                       else
                                                                           _AddAfficheur(detvte);
                                                                   });
            }
            else
            {
                _CartePrePayee.ControlDuMotDePasse(_FenetreVente.GetForm(), CarteInterne, _MetierJourneeVente);
            }

        }

        /// <summary>
        /// Permet l'ajout des carte cadeaux
        /// </summary>
        /// <param name="InfoCadeau">Information sur la carte cadeaux</param>
        public void AddCadeaux(MetierCarteClient.InfoCadeaux InfoCadeau)
        {
            if (_MetierDebit == null)
                return;

            MetierDebit.DetVte detvte = null;
            LienSGBDM.SGBDM.Action(_FenetreVente.GetForm(), c =>
                                                        {
                                                            // The gift card call can return null. The line
                                                            // display is then skipped, but the total display is
                                                            // still refreshed.
                                                            detvte = _MetierDebit.AddCadeaux(c, InfoCadeau);
                                                        }, t =>
                                                               {
                                                                   AfficheDebit();
                                                                   if (detvte != null)
                                                                   {
                                                                       _AddAfficheur(detvte);
                                                                   }
                                                                   _AddAfficheurTotal();
                                                               });
        }

        /// <summary>
        /// Récupère les Membres contenus dans la famille du client
        /// </summary>
        /// <param name="No_FamilleClient">No_FamilleClient dans la table Famclient</param>
        public void ChangeFamilleClient(long No_FamilleClient)
        {
            // The three loaders differ only in the named argument given to LoadFromCarteClient:
            // family, card or member. Each hands the cards it finds to GestCarte.
            System.Collections.Generic.List<MetierCarteClient> carte = null;

            LienSGBDM.SGBDM.Action(_FenetreVente.GetForm(),
              c => carte = _MetierDebit.LoadFromCarteClient(c, No_FamilleClient: No_FamilleClient),
              t => GestCarte(carte));
        }

        /// <summary>
        /// Récupère une carte client
        /// </summary>
        /// <param name="No_Carte">No_Carte dans la table Carte</param>
        public void ChangeCarte(long No_Carte)
        {
            System.Collections.Generic.List<MetierCarteClient> carte = null;
            LienSGBDM.SGBDM.Action(_FenetreVente.GetForm(),
                c => carte = _MetierDebit.LoadFromCarteClient(c, No_Carte: No_Carte),
                t => GestCarte(carte));
        }

        /// <summary>
        /// Récupère les cartes cliénts du membre
        /// </summary>
        /// <param name="No_Membre">No_Membre dans la table Membre</param>
        public void ChangeClient(long? No_Membre)
        {
            // A null member means there is nothing to look up, so no database action is started.
            if (No_Membre == null)
                return;
            System.Collections.Generic.List<MetierCarteClient> carte = null;
            LienSGBDM.SGBDM.Action(_FenetreVente.GetForm(),
                    c => carte = _MetierDebit.LoadFromCarteClient(c, No_Membre: No_Membre),
                t => GestCarte(carte));
        }

        /// <summary>
        /// Tri les cartes par 3 listes (Validé, Bloqué, ??? c'est à dire des cartes non présentes dans ParamCarte) il nptimpprte quelle liste est non vide on récupère l'ensemble des cartes dedans sauf lorsque une liste à 0 élément
        /// dans ce cas on passe à la liste qui doit être non vide
        /// </summary>
        /// <param name="Cartes">List de carte MetierCarteClient pouvant implémenter jusqu'à 3 carte</param>
        private void GestCarte(System.Collections.Generic.List<MetierCarteClient> Cartes)
        {
            var ValideCarte = new System.Collections.Generic.List<MetierCarteClient>();
            var BloqueCarte = new System.Collections.Generic.List<MetierCarteClient>();
            var InvalidCarte = new System.Collections.Generic.List<MetierCarteClient>();

            // The three lists allocated above are replaced by the out arguments of TriDesCarte.
            // Only the lists it returns are examined.
            _MetierDebit.TriDesCarte(new LienSGBDM.ContexteFrontEnd(new TemplateObjet.ProgressTraitment((logger.ULog)null, (string)null)), Cartes, out BloqueCarte, out ValideCarte, out InvalidCarte);

            if (BloqueCarte.Count == 1)
            {
                _NouvelleCarte(BloqueCarte[0]);
                return;
            }
            else if (BloqueCarte.Count > 1)
            {
                AmbiguiteCarteNF525 AmbGes = new AmbiguiteCarteNF525(BloqueCarte, _MetierJourneeVente);
                // The card is attached only when the dialog raises EventSelect. Closing the dialog
                // without a selection leaves the debit unchanged.
                AmbGes.EventSelect += new EventHandler<AmbiguiteCarteNF525.EventArgsCarte>(delegate(object sender, AmbiguiteCarteNF525.EventArgsCarte e)
                {
                    _NouvelleCarte(e.Parametre);
                });
                AmbGes.ShowOwned(_FenetreVente.GetForm());
                return;
            }
            else if (ValideCarte.Count == 1)
            {
                _NouvelleCarte(ValideCarte[0]);
                return;
            }
            else if (ValideCarte.Count > 1)
            {
                AmbiguiteCarteNF525 AmbGes = new AmbiguiteCarteNF525(ValideCarte, _MetierJourneeVente);
                AmbGes.EventSelect += new EventHandler<AmbiguiteCarteNF525.EventArgsCarte>(delegate(object sender, AmbiguiteCarteNF525.EventArgsCarte e)
                {
                    _NouvelleCarte(e.Parametre);
                });
                AmbGes.ShowOwned(_FenetreVente.GetForm());
                return;
            }
            else if (InvalidCarte.Count == 1)
            {
                _NouvelleCarte(InvalidCarte[0]);
                return;
            }
            else if (InvalidCarte.Count > 1)
            {
                AmbiguiteCarteNF525 AmbGes = new AmbiguiteCarteNF525(InvalidCarte, _MetierJourneeVente);
                AmbGes.EventSelect += new EventHandler<AmbiguiteCarteNF525.EventArgsCarte>(delegate(object sender, AmbiguiteCarteNF525.EventArgsCarte e)
                {
                    _NouvelleCarte(e.Parametre);
                });
                AmbGes.ShowOwned(_FenetreVente.GetForm());
                return;
            }
        }

        /// <summary>
        /// Ajout la carte au débit en cours
        /// </summary>
        /// <param name="MetierCarteClient">Information sur la carte</param>
        private void _NouvelleCarte(MetierCarteClient MetierCarteClient)
        {
            if (_MetierDebit == null)
                return;
            lock (this)
            {
                LienSGBDM.SGBDM.Action(_FenetreVente.GetForm(),
                     c => _MetierDebit.AddCarte(c, MetierCarteClient),
                     t =>
                     {
                         AfficheDebit();
                         _FenetreVente.ChangementDePhase(PhaseDeVente.Vente);
                         _AddAfficheurTotal();
                     });
            }
        }

        /// <summary>
        /// Ajoute un article en utilisant un code barre, interne ou externe en 
        /// respectant les options de du débit courant
        /// </summary>
        /// <param name="Recherche">Code barre, interne ou externe</param>
        public void Add(string Recherche, Control control, decimal p100 = 0)
        {
            // Uses the same case-insensitive "eb" to "eh" replacement as AddReglement, before the
            // search is built.
            if (Recherche.ToLower() == "eb")
                Recherche = "eh";

            LectureCodeBarres.QueVeuxTuTA queVeuxTu = new LectureCodeBarres.QueVeuxTuTA();

            queVeuxTu.No_Magasin = _MetierJourneeVente.GetEntVteNoMagasin();

            // When a detail line is selected, its metric system and size in sale are passed to the
            // search so the new article can inherit them.
            if (_FenetreVente.ListDetvte.SelectValide())
            {
                MetierDebit.DetVte detvte = (MetierDebit.DetVte)_FenetreVente.ListDetvte.ChampDeReference;
                queVeuxTu.SystemeMetrique = detvte.SystemeMetrique;
                queVeuxTu.Taille = detvte.TailleEnVente;
            }

            queVeuxTu.ParamsPlug.AddRange(_MetierJourneeVente.ReturnParamPlug());

            // Pending keystrokes are discarded before the search starts, so queued input is not
            // applied to its result.
            SendKeys.Flush();
            queVeuxTu.P100 = p100;
            // The search runs against the given control and reports through _RechercheTerminer.
            // The result is therefore handled there and not by this method.
            queVeuxTu.Rechercher(control, new Traitment.TraitmentCompleteEventHandler(_RechercheTerminer), Recherche);
        }

        private void _CodeBarresInexistant(QueVeuxTu queVeuxTu)
        {
            // With the option to refuse unknown articles, only a hotspot is shown on the search
            // box and nothing is added.
            if (ParamVente.OptionVente.RefuserLesArticleInexistant)
            {
                new AvForm.VCtrlHotSpot(_FenetreVente.ControlRecherche, 150994986);
                return;
            }

            // Otherwise the typed code is sold as a free article. It has no criterion or size
            // number and keeps the search's action, and the Add overload taking a RetourArticle
            // adds it with 0.
            QueVeuxTu.RetourArticle retour = new QueVeuxTu.RetourArticle();
            retour.TypeInformation = QueVeuxTu.TypeInformation.Article;
            retour.Action = queVeuxTu.Action;
            retour.No_CritMod = null;
            retour.No_LibTaille = null;
            retour.Code = queVeuxTu.ChampRecherche;

            Add(retour, 0);
        }

        #endregion
    }
}
