/*
 * Handles editing of payment lines in the sale window and maps its keyboard shortcuts to sale
 * actions. The payment-list handlers read the ModReg object behind each row. They push edited
 * values into it, then refresh the row cells, the running total (_ReCalculTotalReg) and the
 * customer display. ActionKey gates almost every shortcut on _PhaseDeVente, so an action runs
 * either during a sale (Vente) or when no sale is open (Aucun). Several paths end payment entry by
 * sending Alt+A with SendKeys, the same combination ActionKey maps to focusing the search control
 * during a sale.
 */
#region include

using System;
using System.Collections.Generic;

using System.Windows.Forms;

using RepGestionBase;
using TemplateObjet.API;
using TemplateObjet;
using Listes;

using piu_ChangePrices;
using RepMetier.MsgLog;
using VegaControl;
using AvControl;
using IOLicence;

using ralrifen_Ventes;
using AvSaisie.Lieur;

using LienSGBDM;
using TemplateRecord;
using RepCommon;
using Clients;
using AvForm;

using Templates;
using LoadResources;
using System.Windows.Forms.VisualStyles;


using System.Timers;
using ProtConcert;
using OptionVente = ProtConcert.OptionTPE.OptionTpe;
using GestionVteBis.Cartepaiement;
using GestionVteBis.Reservation;
using norteRo;
using torbeZo;
using Parametre;
using Ventes.GestionVente;
using sydaZo;
using AvSaisie;
using Ventes.Statistiques;
#endregion

namespace Ventes
{
    public partial class OVentesNF525 : IOVentesNF525
    {
        #region GetReglement

        /// <summary>
        /// Recomputes TotalReg from the current debit's payment lines and, when Affiche is true
        /// (the default), writes StringTotal() into the window's TotalDebit display. The payment
        /// handlers call it after each amount change so the shown total follows the list.
        /// </summary>
        private void _ReCalculTotalReg(bool Affiche = true)
        {
            // With no debit object there are no payment lines, so the total is forced to zero
            // instead of calling into a null reference.
            if (_MetierDebit == null)
            {
                this.TotalReg = 0;
            }
            else
            {
                this.TotalReg = _MetierDebit.GetTotalReg();
            }
            // Passing false updates TotalReg without refreshing the window text.
            if (Affiche)
            {
                this._FenetreVente.TotalDebit = StringTotal();
            }
        }
        #endregion

        #region Action Reglement
        /// <summary>
        /// Runs when a cell edit in the payment list is confirmed. It branches on the column:
        /// Montant (amount) or DonneeReg (extra payment data). Setting e.Valide to false rejects
        /// the edit.
        /// </summary>
        private void ListReglement_ValideEdit(object sender, EventArgsEdit e)
        {
            BReglementVente Liste = _FenetreVente.ListReglement;
            // Each row's reference object is its MetierDebit.ModReg payment line; the handler
            // works on that object and then refreshes the row from it.
            MetierDebit.ModReg mreg = Liste.GetChampDeReference(e.Ligne) as MetierDebit.ModReg;
            BColumnHeader Col = Liste.Columns[e.Colonne];
            // The amount branch always returns at its end, so the DonneeReg branch below never
            // runs for an amount edit.
            if (Col == _FenetreVente.ListReglement.Montant)
            {
                // The cell editor's own validation runs first; if it fails, the edit is refused
                // and nothing is written to the payment line.
                if (!Liste.ControlSaisies[_FenetreVente.ListReglement.Montant.TypeSaisie].OnValidating())
                {
                    e.Valide = false;
                }
                else
                {
                    object NouvMt = Liste.ControlSaisies[_FenetreVente.ListReglement.Montant.TypeSaisie].Donnee;
                    // Numeric input is applied to the payment line; any other input is only
                    // checked against the Abandon keyword further down.
                    if (FormatString.IsNumeric(NouvMt.ToString()))
                    {
                        decimal mt = Convert.ToDecimal(NouvMt);
                        // After SetMontant, the row cell and the editor are rewritten from mreg.Rg
                        // rather than from the typed value, so they show whatever amount the
                        // payment line holds after SetMontant.
                        mreg.SetMontant(mt);
                        // Change to give back is recalculated from the debit every time an amount
                        // changes.
                        _RenduMonnaies = _MetierDebit.GetRenduMonnaies();
                        Liste.Items[e.Ligne].data[_FenetreVente.ListReglement.Montant.Index].donnee = mreg.Rg;
                        Liste.ControlSaisies[_FenetreVente.ListReglement.Montant.TypeSaisie].Donnee = mreg.Rg ;
                        // The DonneeReg cell is refreshed as well, taking mreg.DataReg as it
                        // stands after the amount change.
                        Liste.Items[e.Ligne].data[_FenetreVente.ListReglement.DonneeReg.Index].donnee = mreg.DataReg;

                        Liste.Invalidate();
                        // The list is invalidated first, then the total is recomputed and
                        // redisplayed.
                        _ReCalculTotalReg(true);
                        // Card payments go to the payment terminal only when the amount is zero or
                        // more, the terminal option is active, and GetLigVteExterieur reports
                        // false for the debit. The terminal also needs the user to leave the cell
                        // with Tab.
                        if ((mreg.TypeReglement == TypeReglement.CarteBancaire)
                            && (mreg.Rg >= 0)
                            && (OptionVente.Actif)
                            && (!_MetierDebit.GetLigVteExterieur()))

                        {
                            // Requiring TabPress means that confirming the cell by other means
                            // does not start a terminal transaction.
                            if (Liste.TabPress)
                            {
                                // The terminal call is logged with the current user name, the
                                // write right and the user's profile number.
                                ContexteFrontEnd Contexte = new ContexteFrontEnd(new DesignProgress.Traitment());
                                UMsgLogCSTRights log = new UMsgLogCSTRights(logger.ULog.AppLog, Contexte.UserParams.Username, CSTRights.Ecriture, Contexte.UserParams.No_Profil);
                                // The terminal receives the amount, the till number of the sales
                                // day, the option currency code, a newly created port and the
                                // owning form. Run starts the exchange, and the lambda is the
                                // status callback.
                                new ProtConcert.Tpe(mreg.Rg, (int)_MetierJourneeVente.GetEntVteCaisse(), OptionVente.CodeMonnaie, OptionVente.TpePort.CreatePort(), _FenetreVente.GetForm(), (s1, eTPE) =>
                                {
                                    // On TpeRidere or TpePaye, the communication window closes and
                                    // the line is locked with ActiveVerrouTPE, which makes
                                    // ListReglement_CanEditLine refuse later edits. Totals are
                                    // then recomputed, focus moves to search, and
                                    // _ControleFT(true) is called.
                                    if ((eTPE.CodeTpe == StatTpe.TpeRidere) || (eTPE.CodeTpe == StatTpe.TpePaye))
                                    {
                                        ((CommunicationTpe)s1).CloseFrom();
                                        mreg.ActiveVerrouTPE();
                        
                                        _ReCalculTotalReg(true);
                                        _FenetreVente.ControlRecherche.Focus();
                                        _ControleFT(true);

                                    }
                                    else
                                    {
                                        // For any other terminal status, focus goes back to the
                                        // payment list so the user can change the amount or the
                                        // payment type.
                                        _FenetreVente.ListReglement.Focus();
                                        _FenetreVente.ListReglement.Invalidate();
                                    }

                                }, log).Run();


                            }
                        }
                        else if (((mreg.TypeReglement == TypeReglement.AvoirClients) && (mreg.Rg >= 0))
                                || ((mreg.TypeReglement == TypeReglement.BonDAdvance) && (mreg.Rg >= 0)))
                        {
                            // Customer credit notes and advance vouchers with an amount of zero or
                            // more redisplay the debit and recompute totals before checking
                            // whether entry can end.
                            AfficheDebit();
                            _ReCalculTotalReg(true);

                            // Payment entry ends only when _TotalDebit is zero or positive; a
                            // negative value leaves the user in the payment list.
                            if (_TotalDebit >= 0)
                            {
                                // _VerrouFT is cleared and the pending edit cancelled before focus
                                // leaves, so no edit stays open in the list.
                                _VerrouFT = false;
                                _FenetreVente.ListReglement.AnnuleSaisie();
                                _FenetreVente.ControlRecherche.Focus();
                                // "%a" is Alt+A in SendKeys notation, which ActionKey handles
                                // during a sale by focusing the search control.
                                SendKeys.Send("%a");

                            }
                        }
                        else if ((e.Ligne == _FenetreVente.ListReglement.Items.Count - 1) && Liste.TabPress)
                        {
                            // For the remaining types, pressing Tab on the last row ends payment
                            // entry the same way. For example, with three rows, e.Ligne 2 equals
                            // Count - 1 and triggers it.
                            _VerrouFT = false;
                            _FenetreVente.ControlRecherche.Focus();
                            SendKeys.Send("%a");
                        }
                   }

                    else
                    {
                        // Input matching Abandon after upper-casing resets the editor and deletes
                        // the payment line through SuppressionReglement. The edit is rejected and
                        // the handler returns before the customer display is refreshed.
                        if (NouvMt.ToString().ToUpper() == Abandon)
                        {
                            (Liste.ControlSaisies[_FenetreVente.ListReglement.Montant.TypeSaisie] as iDefaut).Defaut();
                            SuppressionReglement();
                            e.Valide = false;
                            return;
                        }
                    }

                    // The customer display is refreshed for numeric input and for any non-numeric
                    // input that is not the Abandon keyword.
                    _AddAfficheurTotal();
                }
                return;
            }


            // The data editor returns an object array: Data[0] holds the entered value and Data[1]
            // the line's ComportementReglement flags.
            if (Col == _FenetreVente.ListReglement.DonneeReg)
            {
                if (Liste.ControlSaisies[_FenetreVente.ListReglement.DonneeReg.TypeSaisie].OnValidating())
                {
                    object[] Data = (object[])Liste.ControlSaisies[_FenetreVente.ListReglement.DonneeReg.TypeSaisie].Donnee;
                    // Same Abandon handling as the amount column, except that e.Valide is left
                    // untouched here.
                    if (Data[0].ToString().ToUpper() == Abandon)
                    {
                        (Liste.ControlSaisies[_FenetreVente.ListReglement.DonneeReg.TypeSaisie] as iDefaut).Defaut();
                        SuppressionReglement();
                        return;
                    }
                    // Each flag below is tested on its own, so an entry with several behaviour
                    // flags goes through every matching block.
                    ComportementReglement comp = (ComportementReglement)(Data[1]);

                    if ((comp & ComportementReglement.Echeance) == ComportementReglement.Echeance)
                    {
                        // For deferred payments, Data[0] is cast straight to DateTime and stored
                        // as the due date; any other value type would throw here.
                        mreg.Date_Dif = (DateTime)Data[0];
                    }

                    if ((comp & ComportementReglement.TauxFlottant) == ComportementReglement.TauxFlottant)
                    {
                        // Floating-rate and floating-tax-refund lines both pass Data[0], converted
                        // to decimal, to SetDevise.
                        mreg.SetDevise(Convert.ToDecimal(Data[0]));
                    }

                    if ((comp & ComportementReglement.DetaxeFlottant) == ComportementReglement.DetaxeFlottant)
                    {
                        mreg.SetDevise(Convert.ToDecimal(Data[0]));
                    }

                    // For a discount line that is not automatic, Data[0] is the percentage, and
                    // the list is regenerated with GeneListeNonThread after SetP100Remise.
                    if ((mreg.IsRemise) && (!mreg.IsRemiseAuto))
                    {
                        mreg.SetP100Remise(Convert.ToDecimal(Data[0]));
                        Liste.GeneListeNonThread();
                    }
                    // A label entry is stored on the sale line through SetLigVteLibelle and also
                    // shown as the window's Note.
                    if ((comp & ComportementReglement.Libelle) == ComportementReglement.Libelle)
                    {
                        _MetierDebit.SetLigVteLibelle((string)Data[0]);
                        _FenetreVente.Note = (string)Data[0];
                    }
                    //  Numero Carte Client Payer en carte
                    if ((comp & ComportementReglement.CarteClient) == ComportementReglement.CarteClient)
                    {
                        // The card barcode is trimmed and its leading zeros dropped, so " 0001234
                        // " becomes "1234". A blank or all-zero entry becomes empty and the branch
                        // simply returns.
                        string sCodeBarreCarte = ((string)Data[0]).Trim().TrimStart(new char[] { '0' });
                        if (sCodeBarreCarte != "")
                        {
                            // Only codes that pass both Ean13 checks are looked up; others raise
                            // an error message box and leave the user in the cell.
                            if (Ean13.Numeric(sCodeBarreCarte) && Ean13.VerificationKey(sCodeBarreCarte) )
                            {
                                // SGBDM.Action runs RechercheCPCarte with the connection it
                                // supplies, then the completion lambda. The lambda moves editing
                                // to the amount cell unless a card is being created. If the card
                                // carries a member number and IsCarte reports false, it switches
                                // the sale's client to that member.
                                SGBDM.Action(_FenetreVente.GetForm(), c => mreg.RechercheCPCarte(c, sCodeBarreCarte, null),
                                                 t => {
                                                     if (!mreg.IsCreationCPCarte)
                                                         Liste.EditCase(e.Ligne, _FenetreVente.ListReglement.Montant.PosIndex);
                                                     if (mreg.MetierCPCarte.GetCPCarteNoMembre() != null && !_MetierDebit.IsCarte())
                                                         ChangeClient(mreg.MetierCPCarte.GetCPCarteNoMembre());
                                                 });
                            }
                            else
                            {
                                MessageBox.Show(_FenetreVente.GetForm(), LoadPack.Translate(@"Le code de la carte est incorrecte.
Pour sortie de ce champ de saisie taper ""ab""."),                                   
                       LoadPack.Translate("Erreur de saisie"),
                        MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            }
                        }
                        // The card branch always returns here, so the Tab-on-last-row logic below
                        // never runs for card entries.
                        return;
                    }

                    // Tab on the last row decides whether payment entry ends, depending on the
                    // line's behaviour flags and the sale options.
                    if ((e.Ligne == _FenetreVente.ListReglement.Items.Count - 1) && Liste.TabPress)
                    {
                        // For a floating-rate line, entry ends only when the TauxFlottant option
                        // is off; with the option on, the user stays on the line.
                        if ((mreg.ComportementReglement & ComportementReglement.TauxFlottant) == ComportementReglement.TauxFlottant)
                        {
                            if (!piu_ChangePrices.ParamVente.OptionVente.TauxFlottant)
                            {
                                SendKeys.Send("%a");
                                Liste.GeneListeNonThread();
                            }
                        }
                        else if (mreg.TypeReglement == TypeReglement.Change)
                        {
                            // Exchange lines follow the same rule with the DetaxeFlottant option.
                            if (!piu_ChangePrices.ParamVente.OptionVente.DetaxeFlottant)
                            {
                                SendKeys.Send("%a");
                                Liste.GeneListeNonThread();
                            }
                        }
                        else if ((mreg.ComportementReglement & ComportementReglement.Devise_Debit) == ComportementReglement.Devise_Debit)
                        {
                            // Lines flagged Devise_Debit always end entry and regenerate the list.
                            SendKeys.Send("%a");
                            Liste.GeneListeNonThread();
                        }
                        else
                        {
                            // Any other line only has its total recomputed; focus stays in the
                            // list.
                            _ReCalculTotalReg(true);
                        }
                        // In this column the customer display is refreshed only on this
                        // Tab-on-last-row path.
                        _AddAfficheurTotal();
                        return;
                    }
                }
                else
                {
                    // A failed editor validation rejects the data-column edit.
                    e.Valide = false;
                }
            }
        }

        /// <summary>
        /// Runs when a cell is selected for editing and redirects editing to the other column when
        /// the chosen one has nothing to enter for that payment line.
        /// </summary>
        private void ListReglement_SelectEdit(object sender, EventArgsEdit e)
        {
            BReglementVente Liste = _FenetreVente.ListReglement;
            BColumnHeader Col = Liste.Columns[e.Colonne];
            MetierDebit.ModReg mreg = Liste.GetChampDeReference(e.Ligne) as MetierDebit.ModReg;
            if (Col == _FenetreVente.ListReglement.DonneeReg)
            {
                // The data column is skipped in favour of the amount column unless the line is
                // SaisieAuto, TauxFlottant or of type AnonymatMag.
                if (((mreg.ComportementReglement & ComportementReglement.SaisieAuto) != ComportementReglement.SaisieAuto) &&
                    ((mreg.ComportementReglement & ComportementReglement.TauxFlottant) != ComportementReglement.TauxFlottant) &&
                    (mreg.TypeReglement != TypeReglement.AnonymatMag))
                {
                    Liste.EditCase(e.Ligne, _FenetreVente.ListReglement.Montant.PosIndex);
                    return;
                }

            }

            // From the amount column, editing jumps to the data column only for label lines whose
            // amount is typed in. Computed types (EcartEuro, EcartDevise, CessationPaiement_Frais,
            // Remise, BonCadeau_Crédit) and EnvoiePar lines stay where they are.
            if (Col == _FenetreVente.ListReglement.Montant)
            {
                ComportementReglement comp = mreg.ComportementReglement;
                if ((mreg.TypeReglement != TypeReglement.EcartEuro)
                    && (mreg.TypeReglement != TypeReglement.EcartDevise)
                    && (mreg.TypeReglement != TypeReglement.CessationPaiement_Frais)

                    && (mreg.TypeReglement != TypeReglement.Remise)
                    && (mreg.TypeReglement != TypeReglement.BonCadeau_Crédit)
                    && (!(comp.HasFlag((ComportementReglement.EnvoiePar)))))
                {
                    // This passes when the line is not floating-rate or the TauxFlottant option is
                    // off.
                    if ((!((comp & ComportementReglement.TauxFlottant) == ComportementReglement.TauxFlottant))
                        || (!(piu_ChangePrices.ParamVente.OptionVente.TauxFlottant)))
                    {
                        // This passes when the line lacks Devise_Debit or the DetaxeFlottant
                        // option is off; only then does the Libelle flag decide the jump.
                        if (((comp & ComportementReglement.Devise_Debit) == 0)
                            || (!(piu_ChangePrices.ParamVente.OptionVente.DetaxeFlottant)))
                        {
                            if ((comp & ComportementReglement.Libelle) == ComportementReglement.Libelle)
                            {
                                Liste.EditCase(e.Ligne, _FenetreVente.ListReglement.DonneeReg.PosIndex);
                                return;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Détermine si la ligne de règlement sélectionnée peut être éditée
        /// </summary>
        private void ListReglement_CanEditLine(object sender, EventArgsEdit e)
        {
            // Decides whether a payment row may be edited; every refusal sets e.Valide to false,
            // including when the list has no valid selection.
            BReglementVente Liste = _FenetreVente.ListReglement;
            if (Liste.SelectValide())
            {
                MetierDebit.ModReg mreg = Liste.GetChampDeReference(e.Ligne) as MetierDebit.ModReg;
                ComportementReglement comp = mreg.ComportementReglement;


                // EnvoiePar lines and terminal-locked lines are refused, unless the line is
                // Devise_Debit and the DetaxeFlottant option is on. The return skips the remaining
                // checks.
                if (((comp & ComportementReglement.EnvoiePar) == ComportementReglement.EnvoiePar) || (mreg.IsVerrouTPE))
                {
                    if (((comp & ComportementReglement.Devise_Debit) == 0) || (!piu_ChangePrices.ParamVente.OptionVente.DetaxeFlottant))
                        e.Valide = false;
                    return;
                }
                else if ((mreg.TypeReglement == TypeReglement.EcartEuro)
                    || (mreg.TypeReglement == TypeReglement.EcartDevise)
                    || (mreg.TypeReglement == TypeReglement.CessationPaiement_Frais)
                    || (mreg.TypeReglement == TypeReglement.Remise)
                    || (mreg.TypeReglement == TypeReglement.BonCadeau_Crédit))

                {
                    // Computed payment types stay editable except when the line is a return
                    // voucher (IsBonRetour).
                    if (mreg.IsBonRetour)
                    {
                        e.Valide = false;
                    }
                    return;
                }
                else if ((mreg.TypeReglement == TypeReglement.AnonymatMag) 
                    && mreg.IsCreationCPCarte && mreg.MetierCPCarte!=null)
                {
                    // An AnonymatMag line whose card is being created and already has a
                    // MetierCPCarte is refused.
                    e.Valide = false;
                    return;
                }
            }
            else
            {
                e.Valide = false;
            }
        }

        #endregion

        #region Action Touche de function
        /// <summary>
        ///  Traite les touches de fonction de la fenêtre de vente
        /// </summary>
        /// <param name="Key">la touche clavier enfoncer</param>
        /// <returns>true Si la requette a été traitée</returns>
        public bool ActionKey(Keys Key)
        {
            // Key carries its modifier bits, and each shortcut also accepts the Shift variant.
            // Handled keys return true; a key pressed in the wrong phase reaches break and the
            // final false, leaving it to the caller.
            switch (Key)
            {
                // Alt+A is also the combination sent by the payment handlers to leave the payment
                // list.
                case Keys.A | Keys.Alt:
                case Keys.A | Keys.Alt | Keys.Shift:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        _FenetreVente.ControlRecherche.Focus();
                        return true;
                    }
                    break;

                case Keys.C | Keys.Control:
                case Keys.C | Keys.Control | Keys.Shift:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        // Ctrl+C creates a new card and then refreshes the HTML information panel.
                        _NouvelleCarte();
                        InformationHtml();
                        return true;
                    }
                    break;
                case Keys.D | Keys.Control:
                case Keys.D | Keys.Control | Keys.Shift:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        // Ctrl+D needs a selected sale line, but the key is reported as handled
                        // even when none is selected.
                        if (_FenetreVente.ListDetvte.SelectValide())
                        {
                            MetierDebit.DetVte detVte = (MetierDebit.DetVte)_FenetreVente.ListDetvte.GetChampDeReference(_FenetreVente.ListDetvte.Selected);
                            AppelDefectueux(detVte, _FenetreVente.GetForm());
                        }

                        return true;
                    }
                    break;
                case Keys.M | Keys.Alt:
                case Keys.M | Keys.Shift | Keys.Alt:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        _FenetreVente.ListDetvte.Focus();
                        return true;
                    }
                    break;
                case Keys.N | Keys.Control:
                case Keys.N | Keys.Control | Keys.Shift:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        // Ctrl+N deletes a payment line through SuppressionReglement.
                        SuppressionReglement();
                        return true;
                    }
                    break;
                case Keys.P | Keys.Control:
                case Keys.P | Keys.Control | Keys.Shift:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        if (_FenetreVente.ListDetvte.SelectValide())
                        {
                            MetierDebit.DetVte detVte = (MetierDebit.DetVte)_FenetreVente.ListDetvte.GetChampDeReference(_FenetreVente.ListDetvte.Selected);
                            // Ctrl+P opens the card information window only for sale lines
                            // carrying prepaid-card data, passing the sales day date.
                            if (detVte.DonneeCartePrePayer != null)
                            {
                                // SendKeys.Flush processes pending messages so queued keystrokes
                                // are handled before the owned window opens.
                                SendKeys.Flush();
                                AddInfoCarteNF525 Fen = new AddInfoCarteNF525(detVte.DonneeCartePrePayer.MetierCPCarte, _MetierJourneeVente.GetEntVteDateVte());
                                // When the window hands control back, focus returns to the search
                                // control and the parent form's focus hold is released.
                                Fen.ApresParentReactive += (s, e) =>
                                {
                                    _FenetreVente.ControlRecherche.Focus();
                                    ((VForm)s).UnholdFormParentFocus();
                                };
                                Fen.ShowOwned(_FenetreVente.GetForm());
                            }
                        }
                        return true;
                    }
                    break;
                case Keys.R | Keys.Alt:
                case Keys.R | Keys.Alt | Keys.Shift:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        // Alt+R moves focus to the payment list.
                        _FenetreVente.ListReglement.Focus();
                        return true;
                    }
                    break;
                case Keys.S | Keys.Control:
                case Keys.S | Keys.Control | Keys.Shift:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        // Ctrl+S deletes a sale line through SuppressionDetVte.
                        SuppressionDetVte();
                        return true;
                    }
                    break;
                case Keys.V | Keys.Alt:
                case Keys.V | Keys.Alt | Keys.Shift:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        // Alt+V edits the seller of the selected line. With no selection but at
                        // least one line, it selects the first row first; with an empty list it
                        // falls through to false.
                        if (_FenetreVente.ListDetvte.SelectValide())
                        {
                            _SelectVendeur();
                            return true;
                        }
                        else if (_FenetreVente.ListDetvte.Items.Count > 0)
                        {
                            _FenetreVente.ListDetvte.Selected = 0;
                            _SelectVendeur();
                            return true;
                        }
                    }
                    break;
                case Keys.F2:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        SendKeys.Flush();
                        // F2 opens the payment help; on OK and still during a sale, its trimmed
                        // result replaces the search text, which is then selected.
                        GestionVente.AideReglement Fen = new GestionVente.AideReglement();
                        Fen.ApresParentReactive += delegate (object sender, EventArgs e)
                        {
                            if ((((GestionVente.AideReglement)sender).DialogResult == DialogResult.OK) && (_PhaseDeVente == PhaseDeVente.Vente))
                            {
                                _FenetreVente.ValeurRecherche = ((GestionVente.AideReglement)sender).Ret.Trim();
                                _FenetreVente.SelectAllRecherche();
                            }
                        };
                        Fen.ShowOwned(_FenetreVente.GetForm());
                        return true;
                    }
                    break;
                case Keys.F3:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        // With F3, if the debit has a member, the user chooses Yes to create a
                        // member in the same client family or No to create a client. Otherwise a
                        // client is created.
                        IBrowseRecordFormTemplate ltp = null;
                        if (_MetierDebit.IsMembre())
                        {
                            if (MessageBox.Show(_FenetreVente.GetForm(), LoadPack.Translate(@"Voulez-vous créer un nouveau membre au client déjà sélectionné [Oui] ou créer un nouveau client [Non]?"),
                                                         LoadPack.Translate("Que voulez-vous créer?"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                            {
                                ltp = new MembreModif();
                                // The family id is passed with ?. so a missing family gives a null
                                // browse context instead of an exception.
                                ltp.SetBrowseContext(_MetierDebit.MetierCarteClient.GetCarteClientFamilleClient()?.ToString());
                            }
                            else
                            {
                                ltp = new ClientsModif();
                            }

                        }
                        else
                        {
                            ltp = new ClientsModif();
                        }

                        SendKeys.Flush();
                        VForm Fen = ltp.CreateRecordWindow(_FenetreVente.GetForm());
                        Fen.Owner = _FenetreVente.GetForm();
                        // Only a validated record switches the sale's client, using the record's
                        // active reference converted to Int64.
                        Fen.ApresParentReactive += (sender, e) =>
                        {
                            IBrowseRecordFormTemplate obj = ((IBrowseRecordFormTemplateContainer)sender).GetContain();

                            if (obj.GetIfRecordValidated())
                            {
                                ChangeClient(Convert.ToInt64(obj.GetActiveReference()));

                            }
                        };
                        // LoadData is called only after the handler is wired, so the window's
                        // return is always observed.
                        ltp.LoadData("", false);
                        return true;
                    }
                    break;
                case Keys.F4:
                    // F4 opens the record of the sale's current member. Unlike F3, the client is
                    // switched on return without checking whether the record was validated.
                    if ((_PhaseDeVente == PhaseDeVente.Vente) && _MetierDebit.IsMembre())
                    {
                        ClientsModif ltp = new ClientsModif();
                        VForm Fen = ((IBrowseRecordFormTemplate)ltp).CreateRecordWindow(_FenetreVente.GetForm());
                        Fen.Owner = _FenetreVente.GetForm();
                        Fen.ApresParentReactive += (sender, e) =>
                        {
                            IBrowseRecordFormTemplate obj = ((IBrowseRecordFormTemplateContainer)sender).GetContain();
                            ChangeClient(Convert.ToInt64(obj.GetActiveReference()));

                        };
                        ((IBrowseRecordFormTemplate)ltp).LoadData(_MetierDebit.MetierCarteClient.GetCarteClientNoMembre()?.ToString(), false);
                        return true;
                    }
                    break;
                case Keys.F5:
                    {
                        // F5 has no phase check and works whether or not a sale is open. The
                        // member number is passed only when the debit has a member, otherwise an
                        // empty string.
                        SendKeys.Flush();
                        string NoCarteClient = "";
                        if (_MetierDebit.IsMembre())
                        {
                            NoCarteClient = _MetierDebit.MetierCarteClient.GetCarteClientNoMembre().ToString();
                        }
                        ListeReservation Liste = new ListeReservation(_MetierJourneeVente.GetEntVteNoMagasin().ToString(), NoCarteClient, _MetierJourneeVente.GetEntVteDateVte());
                        Liste.ApresParentReactive += delegate (object sender, EventArgs e)
                        {
                            if (((ListeReservation)sender).DialogResult == DialogResult.OK)
                            {
                                _FenetreVente.ValeurRecherche = ((ListeReservation)sender).Ret;
                            }
                        };
                        // Selecting a reservation looks up its barcode, taken from the first
                        // selected row, through the product search service on a background task.
                        Liste.OnSelect += (source, e) =>
                        {
                            Dictionary<string, string> dic = new Dictionary<string, string>();
                            dic.Add("codebarre", ((ListeReservation.ConteneurReservation)e.Rows[0]).CodeBarre);
                            DesignProgress.Traitment t = new DesignProgress.Traitment();
                            t.TraitmentProc += (s, v) =>
                            {
                                s.ContextReturnData = Concert.Ventes.VentesServicesPublics.RechercheProduitCodeBarre(new ContexteFrontEnd(s), dic);
                            };
                            // On error nothing happens. Otherwise the first catalogue entry's
                            // product and version are activated in the active control, provided
                            // that control implements ISelection and the search returned at least
                            // one entry.
                            t.TraitmentComplete += (DesignProgress.Traitment s, Exception err, ref bool pris) =>
                            {
                                if (err != null) return;
                                List<sydaZo.Catalogue.ProdVersion> catalogue = s.ContextReturnData as List<sydaZo.Catalogue.ProdVersion>;
                                ISelection sele = _FenetreVente.GetForm().GetActiveControl() as ISelection;
                                if (sele != null && catalogue != null && catalogue.Count > 0)
                                    sele.ActiveProduit(catalogue[0].idProduct, catalogue[0].idVersion);
                            };
                            t.BeginExecute(_FenetreVente.GetForm());
                        };
                        Liste.ShowOwned(_FenetreVente.GetForm());
                        return true;
                    }
                case Keys.F5 | Keys.Control:
                    // Les commandes clients reprises dans la vente (l'extension remplace le code standard).
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        SendKeys.Flush();
                        // Executer runs BeforeCommandeClient with this window object as its
                        // argument.
                        Executer(() => BeforeCommandeClient(this), null);
                        return true;
                    }
                    break;
                case Keys.F6:
                    // F6 opens the client help with or without a sale, but the returned client is
                    // applied only during a sale and only when the result is not empty.
                    if (_PhaseDeVente == PhaseDeVente.Aucun || _PhaseDeVente == PhaseDeVente.Vente)
                    {
                        SendKeys.Flush();
                        GestionVente.AideClientNF525 Fen = new GestionVente.AideClientNF525(_MetierDebit, _PhaseDeVente);
                        Fen.ApresParentReactive += delegate (object sender, EventArgs e)
                        {
                            if (((VForm)sender).DialogResult == DialogResult.OK && ((GestionVente.AideClientNF525)sender).Ret != "" && _PhaseDeVente == PhaseDeVente.Vente)
                            {
                                _FenetreVente.ControlRecherche.Focus();
                                ChangeClient(Convert.ToInt64(((GestionVente.AideClientNF525)sender).Ret));
                            }
                        };
                        Fen.ShowOwned(_FenetreVente.GetForm());
                        return true;
                    }
                    break;
                case Keys.F7:
                    if (_PhaseDeVente == PhaseDeVente.Aucun || _PhaseDeVente == PhaseDeVente.Vente)
                    {
                        SendKeys.Flush();
                        // The article help is configured from four sale option flags, the sales
                        // day date, the currency number and the store number.
                        bool ag = ParamVente.OptionVente.ListeDesMagasin;
                        bool cmd = ParamVente.OptionVente.LigneCommande;
                        bool date = ParamVente.OptionVente.LigneDateCommande;
                        bool vte = ParamVente.OptionVente.LigneVente;
                        DateTime dtdebit = _MetierJourneeVente.GetEntVteDateVte();
                        // GetNoMonnaies is converted with ?. so a missing currency gives null
                        // instead of an exception.
                        string nomoid = _MetierJourneeVente.GetNoMonnaies()?.ToString();
                        GestionVteBis.AideArticle Fen = new GestionVteBis.AideArticle(ag
                                                          , cmd
                                                          , date
                                                          , vte
                                                          , dtdebit
                                                          , nomoid
                                                          , _MetierJourneeVente.GetEntVteNoMagasin().ToString()
                                                        );
                        Fen.ApresParentReactive += delegate (object sender, EventArgs e)
                        {
                            if (((VForm)sender).DialogResult == DialogResult.OK && _PhaseDeVente == PhaseDeVente.Vente)
                            {
                                // Unlike F2, the article result is appended to the current search
                                // text rather than replacing it.
                                _FenetreVente.ValeurRecherche += ((GestionVteBis.AideArticle)sender).Ret.Trim();
                                _FenetreVente.SelectAllRecherche();
                            }
                        };
                        Fen.ShowOwned(_FenetreVente.GetForm());
                        return true;
                    }
                    break;
                case Keys.F8:
                    if (_PhaseDeVente == PhaseDeVente.Aucun)
                    {
                        // F8 opens the till utilities only when no sale is open.
                        new GestionVente.UtilitaireCaisseNF525(_MetierJourneeVente).ShowOwned(_FenetreVente.GetForm());
                        return true;
                    }
                    break;
                case Keys.F8 | Keys.Control:
                    // Ctrl+F8 has no phase check; the utilities are loaded with the day's date,
                    // store and till before being shown.
                    UtilitairesNF525 UtilitairesNF525 = new UtilitairesNF525();
                    UtilitairesNF525.DataContextChange(_MetierJourneeVente.GetEntVteDateVte(), _MetierJourneeVente.GetEntVteNoMagasin().ToString(), _MetierJourneeVente.GetEntVteCaisse());
                    UtilitairesNF525.ShowOwned(_FenetreVente.GetForm());
                    return true;
                case Keys.F9:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        // F9 puts the current sale on hold through DebitEnAttente.
                        DebitEnAttente();
                        return true;
                    }
                    break;
                case Keys.F9 | Keys.Control:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        // Ctrl+F9 calls AddGroupeEdit on the current debit.
                        _MetierDebit.AddGroupeEdit();
                        return true;
                    }
                    break;
                case Keys.F11:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        // F11 cancels the current sale with Sortie set to false.
                        AnnulationDebit(Sortie: false);
                        return true;
                    }
                    break;

                case Keys.F12:
                    if (_PhaseDeVente == PhaseDeVente.Aucun)
                    {
                        // F12 runs the end-of-day closing directly when the debit is null or
                        // empty. Otherwise it first asks VBVerrouNext for the sell and end-of-day
                        // access rights and runs the same closing in the authorised callback.
                        if (_MetierDebit == null || _MetierDebit.IsVide())
                        {
                            SendKeys.Flush();
                            FinJourneeNF525 Fen = new FinJourneeNF525();
                            Fen.Run(_FenetreVente.GetForm(), _MetierJourneeVente);

                        }
                        else
                        {
                            VBVerrouNext.Autorisation(new ContexteFrontEnd(new DesignProgress.Traitment()), CSTRights.Vendre, CSTRights.Vendre_AccesFinDeJournée,
                                                       _FenetreVente.GetForm(), (UMsgLogCSTRights)_MetierJourneeVente.GetUMsgLogEntVte(),
                                                       () =>
                                                       {
                                                           SendKeys.Flush();
                                                           FinJourneeNF525 Fen = new FinJourneeNF525();
                                                           Fen.Run(_FenetreVente.GetForm(), _MetierJourneeVente);
                                                       });
                        }
                        return true;
                    }
                    break;
                case Keys.F12 | Keys.Control:
                    if (_PhaseDeVente == PhaseDeVente.Aucun)
                    {
                        // Ctrl+F12 starts the bank deposit step of the end-of-day closing, again
                        // only when no sale is open.
                        SendKeys.Flush();
                        FinJourneeNF525 Fen = new FinJourneeNF525();
                        Fen.RemiseEnBanque(_FenetreVente.GetForm(), _MetierJourneeVente);
                        return true;
                    }
                    break;
            }
            // Unlisted keys and keys pressed in the wrong phase return false.
            return false;
        }

        /// <summary>
        /// Focuses the sale-line list and opens the seller cell of the selected row for editing;
        /// callers make sure Selected points to a valid row first.
        /// </summary>
        private void _SelectVendeur()
        {
            _FenetreVente.ListDetvte.Focus();
            _FenetreVente.ListDetvte.EditCase(_FenetreVente.ListDetvte.Selected, _FenetreVente.ListDetvte.Vendeur.PosIndex);

        }
        #endregion
    }
}
