/*
 * Routes search results into the current debit, resumes pending debits, validates and closes a
 * debit, feeds the customer display, builds the information HTML panel, keeps running totals and
 * lays out the touch keyboards. Nearly every method works on the shared _MetierDebit and
 * _FenetreVente, and most end by calling AfficheDebit to redraw both lists, the totals and the
 * information panel. Database work goes through SGBDM.Action: the first delegate queries with a
 * Context and fills captured locals, which the second delegate then applies to the window. For the
 * customer display, _AddAfficheur queues an item line and then _AddAfficheurTotal, which caches
 * the last total in the debit's "DonneeVente" local variable.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using LienSGBDM;
using AvControl;
using static norteRo.QueVeuxTu;
using piu_ChangePrices;
using RepCommon;
using AvForm;
using ralrifen_Ventes;
using torbeZo;
using DesignProgress;
using logger;
using IOLicence;
using System.Diagnostics;
using GestionVte.Tactile;
using TemplateObjet;
using ImpressionDirect.Afficheur;
using LoadResources;
using RepGestionSQL;
using RepMetier.MsgLog;
using GestionVte;
using Listes;
using AvTextBox;
using AvSaisie.Lieur;

namespace Ventes
{
    public partial class OVentesNF525 : IOVentesNF525
    {
        #region Add aux listes

        /// <summary>
        /// Dispatches on Params.TypeInformation and casts Params to the matching result subtype, so
        /// a mismatched runtime type throws InvalidCastException. Types with no case are ignored.
        /// p100 only affects articles.
        /// </summary>
        private void Add(RetourRecherche Params, decimal p100 = 0)
        {

            switch (Params.TypeInformation)
            {
                case TypeInformation.Article:
                    var Retour = (RetourArticle)Params;
                    // Any nonzero p100, positive or negative, adds the article as TAction.Offerts
                    // instead of its own action. The quantity is always 1.
                    if (p100 != 0)
                        AddArticle(Retour.No_CritMod, Retour.No_LibTaille, Retour.Code, TAction.Offerts, 1, null, Retour.Stock, Retour.Quarantaine);
                    else
                        AddArticle(Retour.No_CritMod, Retour.No_LibTaille, Retour.Code, Retour.Action, 1, null, Retour.Stock, Retour.Quarantaine);
                    break;
                case TypeInformation.SousFamille:
                    var RetourSousFamille = (RetourSousFamille)Params;
                    AddSousFamille(RetourSousFamille.No_Sous_Famille);
                    break;
                case TypeInformation.Bon:
                    var RetourBon = (RetourBon)Params;
                    AddBon(Convert.ToInt64(RetourBon.No_Bon));
                    break;
                case TypeInformation.CarteInterne:
                    var p = (RetourCarteInterne)Params;
                    AddCarteInterne(p);
                    break;
                case TypeInformation.Client:
                    var RetourClient = (RetourClient)Params;

                    // A member number takes priority. The card number is used only when No_Membre
                    // is null.
                    if (RetourClient.No_Membre != null)
                        ChangeClient((long)RetourClient.No_Membre);
                    else
                        ChangeCarte(Convert.ToInt64(RetourClient.No_Carte));

                    break;
                case TypeInformation.Reglement:
                    var RetourReglement = (RetourReglement)Params;
                    AddReglement(Convert.ToInt64(RetourReglement.No_Reglement), null, null);
                    break;
                case TypeInformation.Vendeur:
                    var RetourVendeur = (RetourVendeur)Params;
                    ChangeVendeur(Convert.ToInt64(RetourVendeur.No_Vendeur));
                    break;
                case TypeInformation.Action:
                    var RetourAction = (RetourAction)Params;

                    // For action results, the action value decides which further subtype the same
                    // Params object is cast to.
                    switch (RetourAction.Action)
                    {
                        case TAction.Avoirs:
                        case TAction.FondDeCaisse:
                        case TAction.Especes:
                        case TAction.VentesQteNormal:
                        case TAction.ARembourserCarteClient:
                            var RetourFacteur = (RetourMultiplicateur)Params;
                            ChangeSolde(RetourFacteur.Facteur, RetourAction.Action);
                            break;
                        case TAction.AchatArticle:
                            var RetourFacteurAchat = (RetourMultiplicateur)Params;
                            ChangeFactorisation(RetourFacteurAchat.Facteur);
                            break;
                        case TAction.EspecesAuto:
                        case TAction.VentesQteAuto:
                            var RetourRegAuto = (RetourRegAuto)Params;
                            // A zero amount or zero percentage is passed as null, so zero means
                            // "not given" rather than a zero-value payment.
                            AddReglement(RetourRegAuto.CodeReglement, RetourRegAuto.Montant == 0 ? (decimal?)null : RetourRegAuto.Montant, RetourRegAuto.Pourcentage == 0 ? (decimal?)null : RetourRegAuto.Pourcentage);
                            break;
                        case TAction.ReimprimeDebit:
                            var RetourReimprimeDebit = (RetourCommandeCaisse)Params;
                            // Declared outside the lambdas so rows read by the database delegate
                            // reach the UI delegate.
                            System.Collections.IEnumerable tab = null;

                            SGBDM.Action((Form)_FenetreVente.GetForm(), Context =>
                            {
                                // The order code is escaped with EchappeSql. LIKE is used without
                                // wildcards, so only matching codes are returned, up to case and
                                // collation rules.
                                tab = LienSGBDM.BuildThread.ListString(Context, "SELECT ligvte.no_ligvte FROM  ttvente " +
                                                                                            "JOIN journeevente on ttvente.no_journeevente  = journeevente.no_journeevente " +
                                                                                            "JOIN ligvte on ligvte.no_ttvente = ttvente.no_ttvente " +
                                                                                            "WHERE no_commande LIKE '" + EchappeSql(RetourReimprimeDebit.CodeCommande) + "'");
                            },
                            t =>
                            {
                                // For each row returned, the found sale line is opened together
                                // with the current one and the debit is redrawn. Nothing happens
                                // when no debit is loaded or it has no line number yet.
                                if (tab != null)
                                    foreach (string NoLigVte in tab)
                                    {
                                        if (_MetierDebit != null)
                                        {
                                            if (_MetierDebit.GetLigVteNoLigVte() != null)
                                            {
                                                long? LigVteEnCours = _MetierDebit.GetLigVteNoLigVte();
                                                Int64 Numdebit = Convert.ToInt64(NoLigVte);
                                                this.InitNewDebit(LigVteEnCours, new long?(Numdebit));
                                                this.AfficheDebit();
                                            }
                                        }
                                    }
                            }
                            );

                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Doubles backslashes and single quotes so the value can sit inside a single-quoted SQL
        /// literal. For example, l'été becomes l''été and a\b becomes a\\b. Null stays null.
        /// </summary>
        private static string EchappeSql(string valeur)
        {
            return valeur == null ? null : valeur.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Starting from a name, code or first-name prefix, walks the pending debits of one seller
        /// and reloads the window on the last one found. Does nothing without a current debit.
        /// </summary>
        private void _DebitEnAttenteVendeur(string nom)
        {
            if (_MetierDebit != null)
            {
                long cpt = 0;
                long? no_vendeur = null;
                MetierDebit metierdebit = null;

                SGBDM.Action(_FenetreVente.GetForm(), Context =>
                     {
                         var enCours = _MetierDebit.GetLigVteNoLigVte();

                         if (enCours != null)
                         {
                             long? trouve;
                             // Reset so that when no row matches, InitNewDebit receives null.
                             NoDebit = null;
                             do
                             {
                                 // Only lines under the current pending-debit index with status 0
                                 // or NULL and et_detail 0 are candidates.
                                 var requete = "SELECT no_ligvte, 0 as no_vendeur FROM ligvte WHERE no_ind_deb LIKE '" + _MetierDebit.GetLigVteDebitEnAttente() + "' AND (statut = 0 OR statut IS NULL) AND et_detail LIKE 0 ";

                                 // The first pass filters by name prefix. Once a row is found,
                                 // later passes filter by that row's seller number instead.
                                 if (no_vendeur != null)
                                     requete += " AND ligvte.no_vendeur LIKE '" + no_vendeur + "' ";
                                 else
                                     requete += " AND (nom_vendeur LIKE '" + EchappeSql(nom) + "%' OR prenom_vendeur LIKE '" + EchappeSql(nom) + "%' OR code_vendeur LIKE '" + EchappeSql(nom) + "%')";

                                 requete += " GROUP BY ligvte.no_ligvte";
                                 // Ascending order keeps the LIMIT offsets stable from one pass to
                                 // the next.
                                 requete += " ORDER BY no_indexligvte ASC";

                                 // cpt is the negated offset of the next row. For a seller with
                                 // rows A, B and C, the passes read offset 0 (A), 1 (B), 2 (C) and
                                 // 3 (none), so NoDebit ends as C.
                                 if (cpt == 0)
                                 {
                                     requete += " LIMIT 0,1";
                                 }
                                 else if (cpt < 0)
                                 {
                                     requete += " LIMIT " + (-cpt) + ",1";
                                 }
                                 else
                                 {
                                     requete += " LIMIT " + (3 + cpt) + ",1";
                                 }

                                 trouve = Context.SQL_SelectValue(requete);

                                 if (trouve != null)
                                 {
                                     NoDebit = trouve;
                                     // Loading the found line gives its seller, which narrows
                                     // every later pass.
                                     metierdebit = new MetierDebit(Context.CommandContext(), NoDebit);
                                     no_vendeur = metierdebit.GetVendeur().No_Vendeur;
                                     cpt--;
                                 }
                             }
                             while (trouve != null);

                             ((SGBDM)Context).ForceRefresh = true;
                         }
                     }, delegate
                     {
                         // Runs whether or not anything was found, and redraws with the last
                         // NoDebit.
                         InitNewDebit(_MetierDebit.GetLigVteNoLigVte(), NoDebit);
                         AfficheDebit();
                     });
            }
        }

        /// <summary>
        /// Closes the current debit in stages, stopping at the first stage that fails: data check,
        /// customer requirement, invoice-card rule, then a rights prompt. Returns at once when
        /// there is no debit.
        /// </summary>
        private void FinDeDebit()
        {
            if (_MetierDebit == null)
            {
                return;
            }
            _FenetreVente.ControlRecherche.Text = "";
            // SendKeys.Flush processes the pending window messages so queued keystrokes land
            // before the check.
            System.Windows.Forms.SendKeys.Flush();
            // CheckData returns false when the debit is invalid. For each error it reports, the
            // callback shows a hotspot on the search box with that error's own message number.
            if (!_MetierDebit.CheckData(new LienSGBDM.ContexteFrontEnd(new ProgressTraitment(null, null)), delegate (object sender, RepMetier.CMetier.CheckDataEventArgs e)
            {
                switch (e.Erreur)
                {
                    case MetierDebit.CErrorCommon.AucunVendeur:
                        new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150994968);
                        break;
                    case MetierDebit.CErrorDebit.No_Marque1:
                        new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150995067);
                        break;
                    case MetierDebit.CErrorDebit.No_Marque2:
                        new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150995068);
                        break;
                    case MetierDebit.CErrorDebit.No_Civilite:
                        new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150995069);
                        break;
                    case MetierDebit.CErrorDebit.TotalDebitNul:
                        new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150995070);
                        break;
                    case MetierDebit.CErrorDebit.AucunArticle:
                        new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150995071);
                        break;
                    case MetierDebit.CErrorDebit.TotalDebitNegatif:
                        new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150995072);
                        break;
                    case MetierDebit.CErrorDebit.TotalNonSolde:
                        new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150995073);
                        break;
                    case MetierDebit.CErrorDebit.AchatDansReglement:
                        new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150995074);
                        break;
                    case MetierDebit.CErrorDebit.ReglementAvecCarte:
                        new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150995075);
                        break;
                    case MetierDebit.CErrorDebit.AucunReglementAuto:
                        new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150995082);
                        break;
                    case MetierDebit.CErrorDebit.ReglementInterne:
                        new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150995085);
                        break;
                    case MetierDebit.CErrorDebit.DebitVide:
                    case MetierDebit.CErrorDebit.BonCadeauRembourseEspece:
                    case MetierDebit.CErrorDebit.ReglementDeCommandeNonZerothis:
                        // These three errors show the debit's own description text wrapped in a
                        // UEG_Error rather than a fixed message.
                        new VCtrlHotSpot(_FenetreVente.ControlRecherche, new UEG_Error(16777399, _MetierDebit.DescriptionError(e.Erreur)));
                        break;
                    case MetierDebit.CErrorDebit.Aucun:

                        new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150995092);

                        break;
                }
            }))
            {
                return;
            }
            bool isService = false;
            // isService becomes true only if at least one service line has Suivi set. The loop
            // stops at the first such line.
            foreach (MetierDebit.DetVte detVte in _MetierDebit.GetDetVtes())
            {
                if (detVte.IsService())
                {
                    if (detVte.GetMetierTicketService().InfoService.Suivi)
                    {
                        isService = true;
                        break;
                    }
                }
            }
            var modreg = _MetierDebit.RechercherReg(RepCommon.ComportementReglement.SansClient, null);

            // A customer is required when the option is set or a tracked service is present. A
            // card debit, or one holding a payment found with the SansClient behaviour, is exempt.
            // Otherwise the debit stops with a message.
            if ((ParamVente.OptionVente.ForceLaSaisieDUnClient || isService) && !_MetierDebit.IsCarte() && modreg == null)
            {
                new VCtrlHotSpot(_FenetreVente.ControlRecherche, new UEG_Error(150995057));
                return;
            }

            // When the window's Ticket value is 2, a member debit whose card is not an invoicing
            // card is refused.
            if (_FenetreVente.Ticket == 2 && _MetierDebit.IsMembre() && !_MetierDebit.MetierCarteClient.IsFacture())
            {
                new VCtrlHotSpot(_FenetreVente.ControlRecherche, new UEG_Error(150995083));
                return;
            }

            // The authorisation delegate receives these captured locals rather than reading
            // _MetierDebit when it runs.
            var metierdebit = _MetierDebit;
            var metierdebitold = _MetierDebit;
            List<QDroit> Droits = _MetierDebit.GetDroit();
            var isclone = _MetierDebit.IsClone;

            // The first delegate runs when the rights in Droits are granted, the second when they
            // are refused.
            AvControl.VBVerrouNext.Autorisation(new LienSGBDM.ContexteFrontEnd(new DesignProgress.Traitment()),
               Droits,
           _FenetreVente.GetForm(),
           _MetierJourneeVente.GetUMsgLogEntVte(),
           delegate
           {
               FinDeDebitAutorise(metierdebit, metierdebitold, isclone);
           },
           delegate
           {

               // On refusal, a debit that already has a line number is dropped and a blank debit
               // is shown.
               if (_MetierDebit != null)
               {
                   var LigVteEnCours = _MetierDebit.GetLigVteNoLigVte();
                   if (LigVteEnCours != null)
                   {
                       InitNewDebit(null, null);
                       AfficheDebit();
                   }
               }
           });
        }


        #endregion

        #region Afficheur
        /// <summary>
        /// Queues one item line for the customer display, then a total line. Only runs when
        /// _IsAfficheur allows it.
        /// </summary>
        private void _AddAfficheur(ralrifen_Ventes.MetierDebit.DetVte DetVte)
        {
            if (_IsAfficheur())
            {
                GestionAfficheur.AfficheurEnCours.ModeVente = true;

                var donnee = new DonneeVente();
                donnee.Qte = DetVte.QT_Vte;

                donnee.Symbole = _MetierJourneeVente.GetSymboleMonnaire();

                donnee.Prix = DetVte.PVS;
                donnee.PrixTotal = DetVte.PVT;

                donnee.Text = DetVte.FormatDescriptifAfficheur();

                GestionAfficheur.AfficheurEnCours.QueueVente.Enqueue(donnee);

                // Clearing the cached total makes _AddAfficheurTotal always queue a fresh total
                // after an item line.
                _MetierDebit.SetVariableLocal("DonneeVente", null);



                _AddAfficheurTotal();
            }
        }

        /// <summary>
        /// Queues the debit total and the remaining amount, skipping the queue when both match the
        /// last total sent. For example, total 50 and paid 20 gives rest 30. A second call with the
        /// same figures queues nothing, and a further payment of 10 (rest 20) queues again.
        /// </summary>
        private void _AddAfficheurTotal()
        {
            if (_IsAfficheur())
            {
                var donnee = (DonneeVente)_MetierDebit.GetVariableLocal("DonneeVente");
                GestionAfficheur.AfficheurEnCours.ModeVente = true;

                var donneetotal = new DonneeVente();

                donneetotal.Total = true;

                donneetotal.Symbole = _MetierJourneeVente.GetSymboleMonnaire();

                var totaldebit = _MetierDebit.GetTotalDetail();
                donneetotal.PrixTotal = totaldebit;

                // The remainder is the detail total minus all payments, since GetTotalReg receives
                // null.
                donneetotal.RestTotal = totaldebit - _MetierDebit.GetTotalReg(null);

                donneetotal.Text = LoadPack.Translate("Total du debit");

                if (donnee == null || donnee.PrixTotal != donneetotal.PrixTotal || donnee.RestTotal != donneetotal.RestTotal)
                {
                    GestionAfficheur.AfficheurEnCours.QueueVente.Enqueue(donneetotal);
                }
                // Cached on the debit so the next call can compare against it.
                _MetierDebit.SetVariableLocal("DonneeVente", donneetotal);
            }
        }
        /// <summary>
        /// Returns false with no debit, an external line or a correction. Otherwise returns true
        /// only when a display port of a type other than Aucun is configured.
        /// </summary>
        private bool _IsAfficheur()
        {
            if (_MetierDebit == null || _MetierDebit.GetLigVteExterieur() || _MetierDebit.IsCorrection())
                return false;
            else
            {
                // Runs before the port test, so the queue is trimmed even when no display is
                // configured. Past 10 entries every pending entry is dropped, not only the oldest.
                if (GestionAfficheur.AfficheurEnCours.QueueVente.Count > 10)
                {
                    GestionAfficheur.AfficheurEnCours.QueueVente.Clear();
                }

                return (ImpressionDirect.ParamIDirect.OptionIDirect.PortAfficheur != null && ImpressionDirect.ParamIDirect.OptionIDirect.PortAfficheur.TypeDePort != ImpressionDirect.ParamIDirect.TypeDePortAfficheur.Aucun);
            }
        }


        #endregion


        #region RemiseEnFonction & ModifEMail

        /// <summary>
        /// Does nothing without a debit. Otherwise turns the debit's RF state off, then redraws the
        /// screen and the display total.
        /// </summary>
        public void RFDesactive()
        {
            if (_MetierDebit == null)
            {
                return;
            }
            _MetierDebit.RFDesactive();
            AfficheDebit();

            _AddAfficheurTotal();
        }

        /// <summary>
        /// Counterpart of RFDesactive, turning the RF state on with the same redraw steps.
        /// </summary>
        public void RFActive()
        {
            if (_MetierDebit == null)
            {
                return;
            }
            _MetierDebit.RFActive();
            AfficheDebit();

            _AddAfficheurTotal();
        }

        /// <summary>
        /// Only for member debits. Opens the client record in a window owned by the sale form and,
        /// once that window reactivates its parent, reloads the client from the record's active
        /// reference.
        /// </summary>
        public void ModificationEMail()
        {
            if (_MetierDebit.IsMembre())
            {
                var BrowseClient = new Clients.ClientsModif();
                var form = BrowseClient.CreateRecordWindow(_FenetreVente.GetForm());
                form.Owner = _FenetreVente.GetForm();
                // Attached before LoadData so the reload happens whenever the window closes back
                // to its parent.
                form.ApresParentReactive += delegate (object sender, EventArgs e)
                {
                    var template = ((IBrowseRecordFormTemplateContainer)sender).GetContain();
                    ChangeClient(Convert.ToInt64(template.GetActiveReference()));
                };
                // When the card has no member number, the null-conditional passes null to
                // LoadData.
                BrowseClient.LoadData(_MetierDebit.MetierCarteClient.GetCarteClientNoMembre()?.ToString(), false);
            }
        }

        #endregion

        #region Information


        /// <summary>
        /// Builds the information panel HTML from blocks, in a fixed order. An existing debit shows
        /// its code and cashier. A new debit shows the seller only when the seller code differs
        /// from the cashier's. Alerts, vouchers, member client, card and payments follow. With no
        /// window or no debit, the panel is emptied.
        /// </summary>
        internal void InformationHtml()
        {
            if (_FenetreVente != null && _MetierDebit != null)
            {
                HtmlFormat.MiniHtmlWriter mhw = new HtmlFormat.MiniHtmlWriter();
                mhw.Titre = "Information";
                if (!_MetierDebit.IsCreation())
                {
                    // .Value assumes a debit that is not being created has a number. It throws
                    // InvalidOperationException if that number is null.
                    mhw.Body.AddRange(_HTMLCodeDebit.Generation(_MetierDebit.GetLigVteNDebit().Value, _MetierDebit.GetLigVteDebitEnAttente()));
                    mhw.Body.AddRange(_HTMLVendeur.Generation(_MetierDebit.GetCaissier()));
                }
                else
                {
                    if (_MetierDebit.GetVendeur().Code_Vendeur != _MetierDebit.GetCaissier().Code_Vendeur)
                    {
                        mhw.Body.AddRange(_HTMLVendeur.Generation(_MetierDebit.GetVendeur()));
                    }
                }

                _HTMLAlerte.AddCSS(mhw.CSS);
                mhw.Body.AddRange(_HTMLAlerte.Generation(_MetierDebit));

                _HTMLBons.AddCSS(mhw.CSS);
                mhw.Body.AddRange(_HTMLBons.Generation(_MetierDebit));

                if (_MetierDebit.IsMembre())
                {
                    mhw.Body.AddRange(_HTMLClient.Generation(_MetierDebit.MetierCarteClient));
                }

                if (_MetierDebit.IsCarte())
                {
                    // The client block's CSS is added here, only for card debits.
                    _HTMLCarte.AddCSS(mhw.CSS);
                    _HTMLClient.AddCSS(mhw.CSS);
                    mhw.Body.AddRange(_HTMLCarte.Generation(_MetierDebit));
                }

                _HTMLReglement.AddCSS(mhw.CSS);
                mhw.Body.AddRange(_HTMLReglement.Generation(_MetierDebit));

                var Info = mhw.GenerationHtml();
                _FenetreVente.InfoHtml = Info;
            }
            else
            {
                _FenetreVente.InfoHtml = "";
            }
        }

        #endregion

        #region Total

        /// <summary>
        /// The setter recomputes TotalDebit under _Mutex. For example, a detail total of 120 with
        /// payments of 45 gives 75. The getter takes no lock.
        /// </summary>
        public decimal TotalReg
        {
            get
            {
                return _TotalReg;
            }
            set
            {
                lock (_Mutex)
                {
                    _TotalReg = value;
                    _TotalDebit = _TotalDetVte - _TotalReg;
                }
            }
        }

        /// <summary>
        /// Same rule as TotalReg: each write sets TotalDebit to detail minus payments.
        /// </summary>
        public decimal TotalDetVte
        {
            get
            {
                return _TotalDetVte;
            }
            set
            {
                lock (_Mutex)
                {
                    _TotalDetVte = value;
                    _TotalDebit = _TotalDetVte - _TotalReg;
                }
            }
        }

        /// <summary>
        /// Read-only. It changes only through the TotalReg and TotalDetVte setters.
        /// </summary>
        public decimal TotalDebit
        {
            get
            {
                return _TotalDebit;
            }
        }

        public decimal RenduMonnaies
        {
            get
            {
                return _RenduMonnaies;
            }
        }

        /// <summary>
        /// Outside the Vente phase with nonzero change due, shows the previous change with its sign
        /// flipped. Otherwise shows TotalDebit. Both use the user's decimal count as the n format:
        /// with 2 decimals, -5 change displays as 5.00 in the current culture's separators,
        /// followed by the currency symbol.
        /// </summary>
        public string StringTotal()
        {

            if (_PhaseDeVente != PhaseDeVente.Vente && RenduMonnaies != 0)
            {
                return string.Format("Précédent rendu :\n {0:n" + Parametre.CurrentUser.Params.Comportement.TailleDecimal + "} {1}", -RenduMonnaies, _MetierJourneeVente.GetSymboleMonnaire());
            }
            else
            {
                return string.Format("{0:n" + Parametre.CurrentUser.Params.Comportement.TailleDecimal + "} {1}", TotalDebit, _MetierJourneeVente.GetSymboleMonnaire());
            }
        }


        #endregion

        #region Liste

        /// <summary>
        /// Runs after the detail list is built. It resets the modified flag and moves focus to the
        /// search box once when _FocusGeneDetail asked for it.
        /// </summary>
        private void ListDetvte_ApresConstructionListe(object sender, EventBrowseArgs e)
        {
            CalculTotalDetail();//On le fais la pour prendre en compte les filtres
            _ModifDetail = false;
            if (_FocusGeneDetail)
            {
                _FenetreVente.ControlRecherche.Focus();
            }
            _FocusGeneDetail = false;
        }

        /// <summary>
        /// Rebuilding the payment list refreshes the total text.
        /// </summary>
        private void ListReglement_ApresConstructionListe(object sender, EventBrowseArgs e)
        {
            _FenetreVente.TotalDebit = StringTotal();
        }
        #endregion
        #region Afficheur de debit

        /// <summary>
        /// Redraws the whole debit under lock(this). With no debit, lists, note and totals are
        /// cleared, and setting both totals to 0 makes TotalDebit 0. Otherwise payments are
        /// recomputed and both lists, the note and the cashier are reloaded. Both lists are always
        /// regenerated synchronously and the information panel rebuilt.
        /// </summary>
        public void AfficheDebit()
        {
            lock (this)
            {
                if (_MetierDebit == null)
                {
                    _FenetreVente.ListDetvte.Liste.Clear();
                    _FenetreVente.ListReglement.Liste.Clear();
                    _FenetreVente.Note = "";

                    TotalDetVte = 0;
                    TotalReg = 0;
                    TotalQte = 0;
                }
                else
                {
                    // Runs before the lists are reloaded, so the lists and totals reflect the
                    // recomputed payments.
                    _ReCalculTotalReg(true);

                    var Caissier = _MetierDebit.GetCaissier();

                    _FenetreVente.ListDetvte.Liste = _MetierDebit.GetDetVtes();

                    _FenetreVente.ListReglement.Liste = _MetierDebit.GetModRegs(false, null);

                    _FenetreVente.Note = _MetierDebit.GetLigVteLibelle();
                    (_FenetreVente.ControlCaissier as AvRechFile).FixeValeur(Caissier.No_Vendeur.ToString(), RepCommon.ProcedureFormatage.NomVendeur(Parametre.CurrentUser.Params, null, Caissier.Code_Vendeur.ToString(), Caissier.Nom, Caissier.Prenom));
                }

                _FenetreVente.ListDetvte.GeneListeNonThread();
                _FenetreVente.ListReglement.GeneListeNonThread();

                InformationHtml();
            }
        }

        /// <summary>
        /// Only when photos are enabled. Shows the selected line's photo sequence in the slideshow
        /// when it differs from the current one. No selection, no sequence or an exception resets
        /// the slideshow to 0.
        /// </summary>
        public void LecturePhoto()
        {
            if (_FenetreVente.Photo)
            {
                if (_FenetreVente.ListDetvte.SelectValide())
                {
                    ralrifen_Ventes.MetierDebit.DetVte detvte = ((ralrifen_Ventes.MetierDebit.DetVte)_FenetreVente.ListDetvte.ChampDeReference);

                    if (detvte.GetNoSequencePhoto() != null)
                    {
                        try
                        {
                            long NoSequence = (long)detvte.GetNoSequencePhoto();
                            if (_FenetreVente.Diaporama != null && NoSequence != _FenetreVente.Diaporama.NoDiaporama)
                                _FenetreVente.Diaporama.NoDiaporama = NoSequence;
                            else if (_FenetreVente.Diaporama != null && NoSequence != _FenetreVente.Diaporama.NoDiaporama)
                                _FenetreVente.Diaporama.NoDiaporama = 0;
                        }
                        catch
                        {
                            if (_FenetreVente.Diaporama != null)
                                _FenetreVente.Diaporama.NoDiaporama = 0;
                        }
                    }
                    else
                    {
                        if (_FenetreVente.Diaporama != null)
                            _FenetreVente.Diaporama.NoDiaporama = 0;
                        return;
                    }
                }
                else
                {
                    if (_FenetreVente.Diaporama != null)
                        _FenetreVente.Diaporama.NoDiaporama = 0;
                }
            }
        }

        /// <summary>
        /// Shown when a prepaid card is entered twice in the same debit.
        /// </summary>
        public void MessageCPDoublons()
        {
            MessageBox.Show(_FenetreVente.GetForm(), LoadPack.Translate("La carte pré-payée est déjà utilisée dans ce débit"), LoadPack.Translate("Carte pré-payée ignorée"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        #endregion

        #region Clavier Tactile

        /// <summary>
        /// Starts osk.exe on the first call and restarts the same Process object once it has
        /// exited. While it runs, nothing happens. Failures are logged as a warning and not
        /// rethrown.
        /// </summary>
        public void OpenClavierTactile()
        {
            try
            {
                if (_ProcessClaviers == null)
                {
                    _ProcessClaviers = new Process();
                    _ProcessClaviers.StartInfo = new ProcessStartInfo();
                    _ProcessClaviers.StartInfo.FileName = "osk.exe";
                    _ProcessClaviers.StartInfo.WorkingDirectory = Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%");
                    _ProcessClaviers.Start();
                }
                else if (_ProcessClaviers.HasExited)
                {
                    _ProcessClaviers.Start();
                }
            }
            catch (Exception e)
            {
                ULog.AppLog.Warning(new UEG_Exception(e, 16777264));
            }
        }

        /// <summary>
        /// Collapses the panel of each disabled keyboard, then reads the XML layout of each enabled
        /// one from clavierstactile. In the UI delegate it stores the keys and size, or null, then
        /// rebuilds via Tactile.
        /// </summary>
        private void ParamVente_ChangementDeClavier(object sender, EventArgs e)
        {
            if (!ParamVente.OptionVente.TactileBas && _FenetreVente.SplitContainerBas != null)
                _FenetreVente.SplitContainerBas.Panel2Collapsed = true;

            if (!ParamVente.OptionVente.TactileDroite && _FenetreVente.SplitContainerDroite != null)
                _FenetreVente.SplitContainerDroite.Panel2Collapsed = true;

            ToucheTactilesXML tactileXMLBas = null;
            ToucheTactilesXML tactileXMLDroit = null;

            SGBDM.Action(_FenetreVente.GetForm(), Context =>
            {
                if (ParamVente.OptionVente.TactileBas)
                {
                    // The reader callback only runs when a row exists, so a missing layout leaves
                    // tactileXMLBas null and that keyboard is skipped.
                    Context.SQLReader(String.Format("SELECT donnees FROM clavierstactile WHERE no_clavierstactile = '{0}'", ParamVente.OptionVente.No_TactileBas), delegate (SQLReaderResult data)
                    {
                        tactileXMLBas = SerializableXml<ToucheTactilesXML>.LoadFromXML(data.DataReader.GetString(0));
                    });
                }

                if (ParamVente.OptionVente.TactileDroite)
                {
                    Context.SQLReader(String.Format("SELECT donnees FROM clavierstactile WHERE no_clavierstactile = '{0}'", ParamVente.OptionVente.No_TactileDroite), delegate (SQLReaderResult data)
                    {
                        tactileXMLDroit = SerializableXml<ToucheTactilesXML>.LoadFromXML(data.DataReader.GetString(0));
                    });
                }
            },
            delegate (Traitment t)
            {
                if (tactileXMLBas != null)
                {
                    _TactileDeBas = tactileXMLBas.GetToucheTactiles();
                    _TailleTactileDeBas = tactileXMLBas.Taille;
                }
                else
                {
                    _TactileDeBas = null;
                }

                if (tactileXMLDroit != null)
                {
                    _TactileDeDroite = tactileXMLDroit.GetToucheTactiles();
                    _TailleTactileDeDroite = tactileXMLDroit.Taille;
                }

                else
                {
                    _TactileDeDroite = null;
                }

                Tactile();
            });
        }

        /// <summary>
        /// niveau 0 rebuilds both keyboards, 1 only the right one, 2 only the bottom one. A
        /// keyboard is skipped when its container, control or key set is null.
        /// </summary>
        private void Tactile(int niveau = 0)
        {
            if (_FenetreVente.SplitContainerDroite != null && _FenetreVente.TactileDroite != null && _TactileDeDroite != null)
            {
                if (niveau == 0 || niveau == 1)
                {
                    _FenetreVente.TactileDroite.Build(_TactileDeDroite, _TailleTactileDeDroite, true);

                    // The splitter leaves exactly the keyboard's width on the right. For example,
                    // 1024 container width minus 300 keyboard minus 4 splitter minus 2 gives 718.
                    // A result of zero or less falls back to 10.
                    int SplitterPosition = _FenetreVente.SplitContainerDroite.Width - _FenetreVente.TactileDroite.Width - _FenetreVente.SplitContainerDroite.SplitterWidth - 2;
                    if (SplitterPosition <= 0)
                    {
                        SplitterPosition = 10;
                    }
                    _FenetreVente.SplitContainerDroite.SplitterDistance = SplitterPosition;
                    if (_FenetreVente.SplitContainerDroite.Panel2Collapsed)
                        _FenetreVente.SplitContainerDroite.Panel2Collapsed = false;
                }
            }

            if (_FenetreVente.SplitContainerBas != null && _FenetreVente.TactileBas != null && _TactileDeBas != null)
            {
                if (niveau == 0 || niveau == 2)
                {
                    _FenetreVente.TactileBas.Build(_TactileDeBas, _TailleTactileDeBas, false);
                    // Same rule vertically, using heights for the bottom keyboard.
                    int SplitterPosition = _FenetreVente.SplitContainerBas.Height - _FenetreVente.TactileBas.Height - _FenetreVente.SplitContainerBas.SplitterWidth - 2;
                    if (SplitterPosition <= 0)
                    {
                        SplitterPosition = 10;
                    }

                    _FenetreVente.SplitContainerBas.SplitterDistance = SplitterPosition;
                    if (_FenetreVente.SplitContainerBas.Panel2Collapsed)
                        _FenetreVente.SplitContainerBas.Panel2Collapsed = false;
                }
            }

        }

        #endregion
        /// <summary>
        /// Plain accessor over the _Validation field.
        /// </summary>
        public bool Validation { get => _Validation; set => _Validation = value; }
    }
}
