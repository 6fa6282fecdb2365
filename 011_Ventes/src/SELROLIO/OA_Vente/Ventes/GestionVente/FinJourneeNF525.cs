/*
 * Runs the end-of-day closing of a sales day. Run asks for confirmation, checks a right through
 * VBVerrouNext.Autorisation, and opens one of two record windows depending on EnAveugle. When that
 * window reactivates its parent with OK, the day is closed with Cloture inside SGBDM.Action, and
 * the outputs chosen by the options are printed. Then EvFin is raised, or the form is killed if
 * EvFin has no handler. RemiseEnBanque opens the same windows but does not hook the follow-up, so
 * it never closes the day.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AvForm;
using EditionsSpec.Brouillard;
using EditionsSpec.FeuilleJournee;
using Filters;
using LienSGBDM;
using LienSGBDM.Impressions;
using RepGestionBase;
using RepGestionBase.Utilitaire.TacheCron;
using RepGestionSQL;
using piu_ChangePrices;
using ralrifen_Ventes;
using TemplateObjet;

namespace Ventes.GestionVente
{
    public class FinJourneeNF525
    {
        /// <summary>
        /// Raised only after a successful closing. When no handler is attached, the form passed to
        /// Run is killed instead.
        /// </summary>
        public EventHandler EvFin;

        /// <summary>
        /// Set by Run or RemiseEnBanque and read later by the delegates and the handler. A second
        /// call before the window returns replaces them.
        /// </summary>
        MetierJourneeVente _MetierJourneeVente;
        VForm _vForm;

        public FinJourneeNF525()
        {
        }


        public void Run(VForm vForm, MetierJourneeVente MetierJourneeVente)
        {
            _vForm = vForm;
            _MetierJourneeVente = MetierJourneeVente;
      




            // The default button is Cancel (Button2), so pressing Enter does not confirm. Any
            // result other than OK leaves the day untouched.
            if (MessageBox.Show(_vForm,LoadResources.LoadPack.StringFormat("Après \"la fin de journée\" la journée de ventes {0:d} magasin {1} caisse {2} ne sera plus modifiable par un poste caisse!\nTous les débits en attente seront perdus!\nVoulez-vous continuer ?", MetierJourneeVente.GetEntVteDateVte(), MetierJourneeVente.GetCodeMagasin(), MetierJourneeVente.GetEntVteCaisse()), LoadResources.LoadPack.Translate("Attention"), MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button2) == DialogResult.OK)
            {
                // The right VR_ACT_CAISSYS_CRT_GRAF is checked, and the second mask also includes
                // VR_BROWSE_R. The delegate holds the work that follows.
                AvControl.VBVerrouNext.Autorisation(new ContexteFrontEnd(new DesignProgress.Traitment()), IOLicence.CSTRights.VR_ACT_CAISSYS_CRT_GRAF, IOLicence.CSTRights.VR_ACT_CAISSYS_CRT_GRAF|IOLicence.CSTRights.VR_BROWSE_R, vForm, MetierJourneeVente.GetUMsgLogEntVte(), delegate
                {
                    // RBAvengleNF525 receives the sales day through SetBrowseContext, while
                    // RemiseBanqueNF525 receives it in its constructor.
                    if (ParamVente.OptionVente.EnAveugle)
                    {
                        RBAvengleNF525 e = new RBAvengleNF525();
                        VForm vFormE = e.CreateRecordWindow(_vForm);
                        vFormE.Owner = _vForm;
                        // This subscription is what chains the closing after the window. Without
                        // it, as in RemiseEnBanque, nothing happens when the window returns.
                        vFormE.ApresParentReactive += new EventHandler(Window_ApresParentReactive);
                        e.SetBrowseContext(new object[] { _MetierJourneeVente });
                        // Both windows load data by the entry number of the sales day.
                        e.LoadData(_MetierJourneeVente.GetEntVteNoEntVte());
                    }
                    else
                    {
                        RemiseBanqueNF525 e = new RemiseBanqueNF525(_MetierJourneeVente);
                        VForm vFormE = e.CreateRecordWindow(_vForm);
                        vFormE.Owner = _vForm;
                        vFormE.ApresParentReactive += new EventHandler(Window_ApresParentReactive);
                        e.LoadData(_MetierJourneeVente.GetEntVteNoEntVte());
                    }
                });
            }
        }

        public void RemiseEnBanque(VForm vForm, MetierJourneeVente MetierJourneeVente)
        {
            _vForm = vForm;
            _MetierJourneeVente = MetierJourneeVente;

         // There is no confirmation dialog and no ApresParentReactive handler here, so only the
         // window is shown and the day stays open.
         AvControl.VBVerrouNext.Autorisation(new ContexteFrontEnd(new DesignProgress.Traitment()), IOLicence.CSTRights.VR_ACT_CAISSYS_CRT_GRAF, IOLicence.CSTRights.VR_ACT_CAISSYS_CRT_GRAF | IOLicence.CSTRights.VR_BROWSE_R, vForm, MetierJourneeVente.GetUMsgLogEntVte(), delegate
         {
             if (ParamVente.OptionVente.EnAveugle)
             {
                 RBAvengleNF525 e = new RBAvengleNF525();
                 VForm vFormE = e.CreateRecordWindow(_vForm);
                 vFormE.Owner = _vForm;
                 e.SetBrowseContext(new object[] { _MetierJourneeVente });
                 e.LoadData(_MetierJourneeVente.GetEntVteNoEntVte());
             }
             else
             {
                 RemiseBanqueNF525 e = new RemiseBanqueNF525(_MetierJourneeVente);
                 VForm vFormE = e.CreateRecordWindow(_vForm);
                 vFormE.Owner = _vForm;
                 e.LoadData(_MetierJourneeVente.GetEntVteNoEntVte());
             }
         });
        }

        /// <summary>
        /// Appelé après retour fenetre de remise banque
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Window_ApresParentReactive(object sender, EventArgs e)
        {
            // Only OK continues to the closing. Any other result just returns.
            if (((VForm)sender).DialogResult == DialogResult.OK)
            {
                _SuiteApresRemiseBanque();
            }
        }

        /// <summary>
        /// Envoi vers imprimante locale ou ecran Brouillard
        /// </summary>
        void _SuiteApresRemiseBanque()
        {int erreur = 0;
        // Holds the single store number as a string, because the Z print and the filters expect a
        // list of stores.
        List<string> listmag = new List<string>();
        listmag.Add(_MetierJourneeVente.GetEntVteNoMagasin().ToString());
        
        // The first delegate does the work with context c. The second runs afterward and reports
        // the outcome. Both share erreur through the closure.
        SGBDM.Action(_vForm, delegate(ContexteFrontEnd c)
        {
        // A nonzero result from Cloture skips every print and the drawer. The completion delegate
        // then shows the error.
        erreur = _MetierJourneeVente.Cloture(c);
                if (erreur != 0)
                    return;

                // Imprimer ticket Z
                if (ParamVente.OptionVente.SortieZ)
                {
                    // The same date and the same register are passed as both lower and upper
                    // bounds, so the Z covers only this day and this register.
                    ImpressionDirect.ParamIDirect.OptionIDirect.PortTicket.PrintZ(c, _MetierJourneeVente.GetEntVteDateVte(), _MetierJourneeVente.GetEntVteDateVte(), listmag, false, (int)_MetierJourneeVente.GetEntVteCaisse(), (int)_MetierJourneeVente.GetEntVteCaisse(), ParamVente.OptionVente.SortieBanque, ParamVente.OptionVente.Bons, ParamVente.OptionVente.RemiseEs, false);
                }

                // Imprimer brouillard
                if (ParamVente.OptionVente.SortieBouillard)
                {
                    BrouillardCaisse brouillard = new BrouillardCaisse(Parametre.CurrentUser.Params);
                    // Starts with no bits set, and each enabled option adds one. For example,
                    // Detailcaisse and DocComptable both true give BroDetailCaisse |
                    // BroDocComptable.
                    CronArgsBrouillard.BrouillardOptions flag = 0;
                    if (ParamVente.OptionVente.Detailcaisse)
                        flag |= CronArgsBrouillard.BrouillardOptions.BroDetailCaisse;
                    if (ParamVente.OptionVente.ClientBrouillard)
                        flag |= CronArgsBrouillard.BrouillardOptions.BroDetailClient;
                    if (ParamVente.OptionVente.ZA4)
                        flag |= CronArgsBrouillard.BrouillardOptions.BroEcart;
                    if (ParamVente.OptionVente.DetailVendeur)
                        flag |= CronArgsBrouillard.BrouillardOptions.BroDetailEsc;
                    if (ParamVente.OptionVente.DocComptable)
                        flag |= CronArgsBrouillard.BrouillardOptions.BroDocComptable;
                    brouillard.BrouillardOptions = flag;
                    // Built with the same bounds as the Z: one date, one register, one store. The
                    // day sheet below uses an identical filter.
                    brouillard.Filters = FilterComponent.CreateForEntvte(SGBDM.ListeConnexions, Parametre.CurrentUser.Params, _MetierJourneeVente.GetEntVteDateVte(), _MetierJourneeVente.GetEntVteDateVte(), false, (int)_MetierJourneeVente.GetEntVteCaisse(), (int)_MetierJourneeVente.GetEntVteCaisse(), listmag);
                    VReporter.BuildAndPreview(WindowsManager.Manager.MainWindow, brouillard, LoadResources.LoadPack.CurrentCulture);
                }
                // Imprimer fiche de journée

                if (ParamVente.OptionVente.SortieFeuilleJournee)
                {
                    FeuilleJournee fiche = new FeuilleJournee(c);
                    fiche.Filter = FilterComponent.CreateForEntvte(SGBDM.ListeConnexions, Parametre.CurrentUser.Params, _MetierJourneeVente.GetEntVteDateVte(), _MetierJourneeVente.GetEntVteDateVte(), false, (int)_MetierJourneeVente.GetEntVteCaisse(), (int)_MetierJourneeVente.GetEntVteCaisse(), listmag);
                    VReporter.BuildAndPreview(WindowsManager.Manager.MainWindow, fiche, LoadResources.LoadPack.CurrentCulture);
                }

                // Envoi ordre d'ouverture tiroir caisse
                if (c.UserParams.LocalComportement.OptionVente.OpenTiroirFin)
                    ImpressionDirect.ParamIDirect.OptionIDirect.PortTiroir.OpenTiroir(c);
            },
            delegate(DesignProgress.Traitment p)
            {
                //Fin du programme 
                if (erreur != 0)
                {
                    // The error code appears in the title. The form stays open and EvFin is not
                    // raised.
                    MessageBox.Show(_vForm, LoadResources.LoadPack.Translate("Il n'est pas possible de clôturer la journée de vente"), LoadResources.LoadPack.StringFormat("Erreur {0}", erreur));
                    return;
                }
                // The form is killed only when no handler is attached. Otherwise the handler
                // decides what happens to it.
                if(EvFin==null)
                    _vForm.Kill();
                EvFin?.Invoke(this, EventArgs.Empty);
            });

        }
    }
}
