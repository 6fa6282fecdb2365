/*
 * Opens sales entry automatically from a form that stays out of sight. Once shown, it asks the
 * business layer for a sale for the current user's profile. A newly created sale opens in an edit
 * window, and the process starts again after each confirmed save. Otherwise the existing day is
 * handed to another plugin, after a closure check.
 */
using System;
using System.Windows.Forms;
using DesignProgress;
using LienSGBDM;
using Listes;
using LoadResources;
using RepGestionBase;
using ralrifen_Ventes;
using RepMetier;
using VReport;

namespace Ventes
{
    public class AutoVenteNF525 : AvForm.VForm
    {
        public AutoVenteNF525()
        {
            InitializeComponent();
            Shown += AutoVente_Shown;
            
            // Parked off-screen at 1x1 with SauvePos false, so the host form is invisible and this
            // odd position is not kept.
            SauvePos = false;
            Location = new System.Drawing.Point(-40, -40);
            Size = new System.Drawing.Size(1, 1);
        }

        void AutoVente_Shown(object sender, EventArgs e)
        {
            // Assigned in the data callback and read in the completion callback, which relies on
            // the first having run.
            MetierJourneeVente dependances = null;
            SGBDM.Action(this,
                         (ContexteFrontEnd c) =>
                         {
                             dependances = MetierJourneeVente.AutoCreateVente(c, Convert.ToInt64(SGBDM.Replicateur.CurrentUser.No_Profil), false, false);
                         },
                         (Traitment t) =>
                         {
                             if (dependances.IsCreation())
                             {
                                 ModifVenteNF525 l = new ModifVenteNF525();
                                 AvForm.VForm f = l.CreateRecordWindow(this);
                                 l.SetBrowseContext(dependances);
                                 // A result other than OK closes this host. OK calls the Shown
                                 // handler again, so sales keep being created one after another
                                 // until the edit window ends without OK.
                                 f.ApresParentReactive += ((sender1, e1) => { if (((AvForm.VForm)sender1).DialogResult != DialogResult.OK) { Close(); } else AutoVente_Shown(this, EventArgs.Empty); });
                                 f.Owner = this;
                                 l.LoadData("", false);
                             }
                             else 
                             {
                                 // A true result from the closure check ends the host without
                                 // opening anything.
                                 if (ListeVentesNF525.VerificationCloture(dependances.IsCloture, dependances.IsFinDeJournee, this))
                                 {
                                     Close();
                                     return;
                                 }
                                 OVentesNF525 o = new OVentesNF525();
                                 o.PluginRun(this, dependances, null);
                             }
                         },
                         null);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // AutoVente
            // 
            this.AutoVisible = false;
            this.ClientSize = new System.Drawing.Size(292, 266);
            this.Name = "AutoVente";
            this.vToolTip.SetToolTip(this, "");
            this.ResumeLayout(false);

        }
    }
}
