#region

using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using AvForm;
using AvSaisie;
using AvSaisie.Lieur;
using CustomReports;
using DesignProgress;
using GestionVte;
using GestionVte.Bons;
using GestionVteBis.Cartepaiement;
using GestionVteBis.Reservation;
using GestionVteBis.TicketService;
using ImpressionDirect;
using ImpressionDirect.Afficheur;
using static ImpressionDirect.ParamIDirect;
using LienSGBDM;
using LienSGBDM.Impressions;
using Listes;
using LoadResources;
using logger;
using norteRo;
using norteRo.Metier.Mouvement;
using ralrifen_Ventes;
using Port;
using RepGestionBase;
using TemplateRecord;
using VReport.Formaters;

#endregion

namespace Ventes
{
    public partial class OVentesNF525 : IOVentesNF525
    {
        #region QMF1 Print

        /// <summary>
        /// Runs every print job for a finished sale in order: service tickets, cheques,
        /// deferred-payment vouchers, the main ticket and its extras, prepaid-card tickets, then
        /// the invoice and the change display. It resets the sale screen at the end, and also on
        /// failure.
        /// </summary>
        private void QueueQMF1Print(MetierDebit metierdebit, MetierDebit metierdebitold, bool isclone)
        {
            // QMF1
            try
            {
                // The lock object is local, so it only orders the print callbacks queued by this
                // call against each other, not against other sales.
                Object _MutexEdition = new Object();
                // Copied so an external sale can force the mode to 0 below without touching the
                // window setting. The lambdas capture this variable, not the setting.
                int ticket = _FenetreVente.Ticket;
                List<long> listCpCarte = new List<long>();

                // Service
                foreach (MetierDebit.DetVte detvt in metierdebit.GetDetVtes())
                {
                    if (detvt.IsService())
                    {
                        MetierTicketService metierticketservice = detvt.GetMetierTicketService();
                        // One prompt or tracking window per unit sold. With a quantity of zero
                        // nothing is printed, so the division by QT_Vte further down only runs
                        // when it is at least 1.
                        for (int i = 0; i < detvt.QT_Vte; i++)
                        {
                            if (!metierticketservice.InfoService.Suivi)
                            {
                                // Clones and external sales get no print dialog for untracked
                                // services.
                                if (!isclone && !metierdebit.GetLigVteExterieur())
                                {
                                    ImpressionService impressionservice = new ImpressionService();
                                    impressionservice.Init(metierticketservice);
                                    impressionservice.ShowDialog(_FenetreVente.GetForm());
                                    if (impressionservice.DialogResult == DialogResult.OK)
                                    {
                                        string[] message = impressionservice.Message;
                                        DateTime? dateprevisionnel = impressionservice.DatePrevisionnel;
                                        int nombredecopy = impressionservice.NombreDeCopy;
                                        AutoResetEvent[] autoEvents = new AutoResetEvent[1] { new AutoResetEvent(false) };
                                        SGBDM.Action(_FenetreVente.GetForm(), c =>
                                        {
                                            lock (_MutexEdition)
                                            {
                                                // Set as soon as the lock is taken, so the UI thread
                                                // waits only until printing starts, not until it
                                                // ends.
                                                autoEvents[0].Set();
                                                for (int j = 1; j <= nombredecopy; j++)
                                                {
                                                    ParamIDirect.OptionIDirect.PortTicket.TicketService(c, metierticketservice, metierdebit, message, dateprevisionnel, j, null);
                                                }
                                                // The duplicate always reprints with copy number 2,
                                                // whatever copy count was chosen.
                                                if (impressionservice.GetDuplicata())
                                                {
                                                    ParamIDirect.OptionIDirect.PortTicket.TicketService(c, metierticketservice, metierdebit, message, dateprevisionnel, 2, null);
                                                }
                                            }
                                        });
                                        // The 60 s timeout result is ignored, so the sale goes on
                                        // even if the job never started.
                                        WaitHandle.WaitAll(autoEvents, 60000);
                                    }
                                }
                            }
                            else
                            {
                                // Tracked services print only after the user confirms the tracking
                                // record, in the ApresParentReactive handler below.
                                ModifGestionService impressionservice = new ModifGestionService();
                                VForm Window = impressionservice.CreateRecordWindow(_FenetreVente.GetForm());
                                Window.Owner = _FenetreVente.GetForm();
                                long? nocartepayment = null;
                                {
                                    if (metierdebit.IsMembre())
                                    {
                                        nocartepayment = metierdebit.MetierCarteClient.GetCarteClientNoMembre();
                                    }
                                }
                                // The fourth value is the unit price in thousandths, truncated:
                                // PVT 25.50 for quantity 3 gives 8.5 * 1000 = 8500.
                                impressionservice.SetBrowseContext(new long?[]
                                {
                                    metierticketservice.GetTicketServiceNoTSParams(), _MetierJourneeVente.GetEntVteNoMagasin(), nocartepayment, Convert.ToInt64(Math.Truncate(detvt.PVT / detvt.QT_Vte * 1000)), detvt.GetNoDetVte()
                                });
                                impressionservice.Init(metierticketservice);
                                impressionservice.SetAgainFlag(false);
                                // This handler runs later, when the parent form is active again.
                                // The copy count comes from the service settings, not from a
                                // dialog.
                                Window.ApresParentReactive += (sender, e) =>
                                {
                                    if (Window.DialogResult == DialogResult.OK)
                                    {
                                        MetierSuiviService metiersuiviservice = (MetierSuiviService)impressionservice.Metier;
                                        int nombredecopy = metierticketservice.InfoService.NombreDeCopy;
                                        AutoResetEvent[] autoEvents = new AutoResetEvent[1] { new AutoResetEvent(false) };
                                        SGBDM.Action(_FenetreVente.GetForm(), c =>
                                        {
                                            lock (_MutexEdition)
                                            {
                                                autoEvents[0].Set();
                                                for (int j = 1; j <= nombredecopy; j++)
                                                {
                                                    ParamIDirect.OptionIDirect.PortTicket.TicketService(c, metierticketservice, metierdebit, metiersuiviservice.GetTSSuivieNoteClients(), null, j, metiersuiviservice.GetTSSuivieNoTSSuivis());
                                                }
                                            }
                                        });
                                        WaitHandle.WaitAll(autoEvents, 60000);
                                    }
                                };
                                impressionservice.LoadData("");
                            }
                        }
                    }
                }
                // External sales print nothing from here on except the service tickets above. The
                // skip is logged for the NF525 audit trail.
                if (metierdebit.GetLigVteExterieur())
                {
                    ticket = 0;
                    ULog.ThreadLog.NF525.Audit150_ImprimanteIndisponible(
                       $"Impression ticket {Signature.FormatNF525DocumentNoInterne(metierdebit.GetLigVteNoLigVte().Value)} désactivée, car la vente est extérieure");
                }
                else
                {
                    // ModeReglement
                    foreach (MetierDebit.ModReg modreg in metierdebit.GetModRegs(true))
                    {
                        // Cheque
                        if (modreg.TypeReglement == EnumsGestcom.EnumTypeReglement.Cheque
                            && ParamIDirect.OptionIDirect.PortCheque.IsParametrage)
                        {
                            // Asked once per cheque payment, and only when a cheque printer is
                            // configured.
                            DialogResult dialogResultPrintCheque = MessageBox.Show(
                                _FenetreVente.GetForm(),
                                LoadPack.StringFormat(_MetierJourneeVente.GetNumberFormatInfo(), "Le chèque d'un montant de {0:c} va être imprimé.\nCliquer sur Ok pour continuer.", modreg.Rg),
                                    LoadPack.Translate("Demande d'impression"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question,
                                    MessageBoxDefaultButton.Button1);
                            if (dialogResultPrintCheque == DialogResult.OK)
                            {
                                AutoResetEvent[] autoEvents = new AutoResetEvent[1] { new AutoResetEvent(false) };
                                OptionCheque optionCheque = new OptionCheque();
                                optionCheque.Date = _MetierJourneeVente.GetEntVteDateVte();
                                optionCheque.Montant = modreg.Rg;
                                optionCheque.OrdreCheque = _MetierJourneeVente.GetOrdreCheque();
                                optionCheque.Ville = _MetierJourneeVente.GetVilleMagasin();

                                SGBDM.Action(_FenetreVente.GetForm(), c =>
                                {
                                    lock (_MutexEdition)
                                    {
                                        autoEvents[0].Set();
                                        ImpressionDirect.ParamIDirect.OptionIDirect.PortCheque.PrintCheque(c, optionCheque);
                                    }
                                });
                                WaitHandle.WaitAll(autoEvents, 60000);
                            }
                        }

                        // BonCD
                        if ((modreg.ComportementReglement & EnumsGestcom.EnumComportementReglement.CreationBon) == EnumsGestcom.EnumComportementReglement.CreationBon
                            && ParamIDirect.OptionIDirect.PortTicket.IsParametrage)
                        {
                            // Only for payment modes whose behaviour flags include CreationBon,
                            // and only when a ticket printer is configured.
                            DialogResult dialogResultPrintCDBon = MessageBox.Show(
                                _FenetreVente.GetForm(),
                                LoadPack.StringFormat(_MetierJourneeVente.GetNumberFormatInfo(), "Voulez-vous imprimer un bon pour le règlement différé de {0:c}?",
                                    modreg.Rg), LoadPack.Translate("Demande d'impression"), MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                                MessageBoxDefaultButton.Button1);
                            if (dialogResultPrintCDBon == DialogResult.Yes)
                            {
                                AutoResetEvent[] autoEvents2 = new AutoResetEvent[1] { new AutoResetEvent(false) };
                                SGBDM.Action(_FenetreVente.GetForm(), c =>
                                {
                                    lock (_MutexEdition)
                                    {
                                        autoEvents2[0].Set();
                                        ImpressionDirect.ParamIDirect.OptionIDirect.PortTicket.PrintBonCD(c, modreg);
                                    }
                                });
                                WaitHandle.WaitAll(autoEvents2, 60000);
                            }
                        }
                    }

                    // Ticket gardé car on a besoin du référence client QORB7: le client peut ne plus être connu après le reload du closepayement dans la mga
                    foreach (MetierDebit.DetVte detvt in metierdebitold.GetDetVtes())
                    {
                        // Card numbers come from the sale as it was before the reload, as the
                        // comment above explains. They drive both the card labels and the
                        // prepaid-card tickets.
                        if (detvt.IsDonneeCarteInterne)
                        {
                            lock (_MutexEdition)
                            {
                                listCpCarte.Add(detvt.DonneeCartePrePayer.ModReg.MetierCPCarte.GetCPCarteNoCPCarte().Value);
                            }
                        }
                    }
                    // Unlike the other jobs, this event is set in the finally block, so the UI
                    // waits until the whole ticket batch is done or fails, for up to 60 s.
                    AutoResetEvent[] autoEvents3 = new AutoResetEvent[1] { new AutoResetEvent(false) };
                    // Ticket modes 1, 3 and 4 print the ticket, vouchers, defective-item messages
                    // and card labels. Mode 2 does this only for non-members, because members get
                    // an invoice instead. && binds tighter than ||, so the member test applies to
                    // mode 2 alone.
                    SGBDM.Action(_FenetreVente.GetForm(), c =>
                    {
                        try
                        {
                            // Open tiroir
                            if (metierdebit.IsOpenTiroir())
                            {
                                // The drawer opens before any printing, whatever the ticket mode.
                                lock (_MutexEdition)
                                {
                                    OptionIDirect.PortTiroir.OpenTiroir(c);
                                }
                            }

                            // TICKET
                            if (ticket == 1 || ticket == 3 || ticket == 4 || ticket == 2 && !metierdebit.IsMembre())
                            {
                                lock (_MutexEdition)
                                {
                                    if (!OptionIDirect.PortTicket.IsParametrage)
                                    {
                                        ULog.ThreadLog.NF525.Audit150_ImprimanteIndisponible(
                                           $"Impression ticket {Signature.FormatNF525DocumentNoInterne(metierdebit.GetLigVteNoLigVte().Value)} aucun paramétre");
                                    }
                                    else
                                    {
                                        OptionIDirect.PortTicket.PrintTicket(c, metierdebit, false, false);
                                    }
                                }

                                // Bons
                                List<MetierBon> listeMetierBon = metierdebit.GetBonDebit(c);
                                foreach (MetierBon metierBon in listeMetierBon)
                                {
                                    lock (_MutexEdition)
                                    {
                                        ListeBon.PrintBon(c, metierBon, metierdebit.MetierJourneeVente.GetEntVteNoMagasin().ToString(), metierdebit);
                                    }
                                }

                                // Message défectueux QB7
                                // Ticket gardé car on a besoin du motif défectueux QORB7: on veut pouvoir concerver la trace sur ticket que le client a fait une demande une réclamation
                                foreach (MetierDebit.DetVte md in metierdebitold.GetDetVtes())
                                {
                                    if (md.Defectueux && md.IsMessageDefectueux)
                                    {
                                        // Ticket de message d'un defectueux
                                        lock (_MutexEdition)
                                        {
                                            ParamIDirect.OptionIDirect.PortTicket.MessageDefectueur(c, md.MessageDefectueux, md.Code);
                                        }
                                    }
                                }

                                if (OptionIDirect.EltronCarte)
                                {
                                    // On ne cherche pas a imprimer les carte QMCFI: Ticket modifié en charge les carte QMCEX seul les carte interne prépayé ont des codes barres et sont imprimable
                                    foreach (long cp in listCpCarte)
                                    {
                                        lock (_MutexEdition)
                                        {
                                            OptionIDirect.PortEltronCarte.PrintEtiquetteCarteInterne(c, cp.ToString());
                                        }
                                    }
                                }
                            }

                            // Mode 0 prints nothing here except the till roll. It also covers
                            // external sales, although that branch never reaches this point.
                            if (ticket == 0)
                            {
                                ULog.ThreadLog.NF525.Audit150_ImprimanteIndisponible(
                                   $"Impression ticket {Signature.FormatNF525DocumentNoInterne(metierdebit.GetLigVteNoLigVte().Value)} désactivée");
                            }

                            // Modes 3 and 4 print a second ticket. The two flags select which
                            // variant.
                            if (ticket == 3 || ticket == 4)
                            {
                                ParamIDirect.OptionIDirect.PortTicket.PrintTicket(c, metierdebit, ticket == 3, ticket == 4);
                            }

                            // BandeRoulante
                            lock (_MutexEdition)
                            {
                                OptionIDirect.PortBand.PrintBandeCaisse(c, metierdebit);
                            }
                        }
                        finally
                        {
                            // Signalled even when a print throws, so the UI thread is never held
                            // for the full timeout by an exception.
                            autoEvents3[0].Set();
                        }
                    });
                    // The prepaid-card prompt only appears after this wait, so card tickets come
                    // after the main ticket unless the wait times out.
                    WaitHandle.WaitAll(autoEvents3, 60000);

                    // Requires at least one prepaid card in the sale and the card-ticket option
                    // enabled.
                    if (listCpCarte.Count > 0 && OptionIDirect.EditeTicketCP_Carte)
                    {
                        DialogResult dialogResultPrintCP = MessageBox.Show(
                            _FenetreVente.GetForm(),
                            LoadPack.StringFormat(_MetierJourneeVente.GetNumberFormatInfo(), "Voulez-vous imprimer le ticket de carte prépayée?"),
                                LoadPack.Translate("Demande d'impression"), MessageBoxButtons.YesNo,
                                MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                        // CP de carte
                        if (dialogResultPrintCP == DialogResult.Yes)
                        {
                            AutoResetEvent[] autoEvents2 = new AutoResetEvent[1] { new AutoResetEvent(false) };
                            SGBDM.Action(_FenetreVente.GetForm(), c =>
                            {
                                lock (_MutexEdition)
                                {
                                    autoEvents2[0].Set();
                                    foreach (long cp in listCpCarte)
                                    {
                                        // Each card is reloaded from its number inside the job, so
                                        // its ticket reflects the stored card.
                                        MetierCPCarte mcpcarte = MetierCPCarte.LoadFromCPCarte(c, Convert.ToInt64(cp));
                                        OptionIDirect.PortTicket.TicketCartePrePayer(c, mcpcarte, metierdebit);
                                    }
                                }
                            });
                            WaitHandle.WaitAll(autoEvents2, 60000);
                        }
                    }

                    // Reads the window setting directly. It is equivalent to the local copy here,
                    // because external sales never reach this branch.
                    if (_FenetreVente.Ticket == 2 && metierdebit.IsMembre())
                    {
                        // Creates (or fetches) the invoice for the sale and renders all of its
                        // custom reports into one formatter. Returning null means there is no
                        // invoice or no report to print.
                        VReporter.LoadPrintEnvAndLaunch(_FenetreVente.GetForm(), ctx =>
                        {
                            var factureCreate = MetierFacture.CreateOrFacture(ctx, metierdebit.GetLigVteNoLigVte().Value.ToString(), true);
                            if (factureCreate != null)
                            {
                                var customReports = MetierFacture.GetFacturesReports(ctx, new[] { factureCreate.GetFactureNoFacture().ToString() });
                                if (customReports != null && customReports.Length > 0)
                                {
                                    CustomReportFormater purchaseInvoiceFormatter = new CustomReportFormater(ctx.IsolatedMode);
                                    foreach (var customReport in customReports)
                                    {
                                        customReport.RenderInto(ctx, purchaseInvoiceFormatter);
                                    }
                                    return purchaseInvoiceFormatter;
                                }
                            }

                            return null;
                        }, null, OnReportError);
                    }

                    // The change is shown negated on the customer display, and only when there is
                    // change due and a display is active.
                    if (RenduMonnaies != 0 && _IsAfficheur())
                    {
                        GestionAfficheur.AfficheurEnCours.ModeVente = true;
                        DonneeVente dvente = new DonneeVente();
                        dvente.Total = true;
                        dvente.Symbole = _MetierJourneeVente.GetSymboleMonnaire();
                        dvente.PrixTotal = -RenduMonnaies;
                        dvente.Text = LoadPack.Translate("Rendu monnaie");
                        GestionAfficheur.AfficheurEnCours.QueueVente.Enqueue(dvente);
                    }
                }

                // The screen is reset right after the jobs are queued. Their final waits can time
                // out, so printing may still be in progress.
                InitNewDebit(null, null);
                AfficheDebit();
            }
            catch
            {
                // On failure, the screen is reset only if the current sale already has a line
                // number, which means it was recorded. An unsaved sale stays on screen. The
                // exception is always rethrown.
                if (_MetierDebit != null)
                {
                    if (_MetierDebit.GetLigVteNoLigVte() != null)
                    {
                        InitNewDebit(null, null);
                        AfficheDebit();
                    }
                }
                throw;
            }
        }

        #endregion
    }
}
