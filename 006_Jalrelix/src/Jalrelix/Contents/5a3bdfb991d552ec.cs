/*
 * Runs a scheduled marketplace synchronisation for one store. It picks a start date from the last
 * run or the full-sync setting. At most once per 24 hours across all instances, it manages stores
 * and, when order import is off, may import reference data and export supplier orders as a file
 * mailed with an HTML message. After that block, each run calls GetCdeFour when order import is
 * on, then ImportationCommande and SendStock with the start date.
 */
using RepGestionBase;
using ralrifen_Systeme.Utilitaire;
using System.Collections.Generic;

namespace galreTo
{
    public class TacheJalrelix : CronTacheWithArgs<CronArgsJalrelix>
    {
        private Dictionary<string, string> _DicLibelle = new Dictionary<string, string>();

        public TacheJalrelix()
            : base()
        {


        }

        /// <summary>
        /// Static, so the 24-hour gate is shared by every instance in the process; MinValue makes
        /// the first run pass it.
        /// </summary>
        private static System.DateTime RefDate = System.DateTime.MinValue;

        protected override void Run(ContexteReplicateur ctx, CronTache.CronTacheRunOutArgs OutArgs)
        {
            // The first run starts from 1900-01-01; later runs go back one minute before the last
            // execution, so a run last at 10:00 syncs from 09:59 and overlaps slightly.
            System.DateTime dateSynchro = this.LastExecution == System.DateTime.MinValue ? new System.DateTime(1900, 1, 1) : this.LastExecution.AddMinutes(-1);

            // A full sync overrides the date computed above.
            if (this._Configuration.SynchroTotal == true)
            {
                dateSynchro = new System.DateTime(1900, 1, 1);
            }

            OutArgs.IsError = false;

            try
            {
                MarketPlace mp = new MarketPlace(((ContexteMetier)ctx).Logs, _Configuration.AdherentSync);

                List<string> listPathFile = new List<string>();
                List<string> listFileName = new List<string>();

                if ((System.DateTime.Now - RefDate).TotalHours >= 24)
                {
                    // Set before the work, so if the daily block throws it is still skipped until
                    // 24 hours later.
                    RefDate = System.DateTime.Now;
                    
                    mp.GestionMagasin(ctx, true, true);

                    if (_Configuration.AdherentSync.ImportationCde == false)
                    {
                        if (_Configuration.AdherentSync.ImportationRef == true)
                        {
                            mp.GetReferencier(ctx);

                        }
                        if (this._Configuration.AdherentSync.ExportationCde == true)
                        {
                            listPathFile.Add(mp.SetCdeFour(ctx));

                            // The lists are new on each run, so index 0 is the exported file just
                            // added.
                            System.IO.FileInfo fiSE = new System.IO.FileInfo(listPathFile[0]);

                            listFileName.Add(fiSE.Name);


                            System.Text.StringBuilder sb = new System.Text.StringBuilder();

                            sb.AppendLine("<p class=\"hello\">");
                            sb.AppendLine(LoadResources.LoadPack.Translate("Bonjour,"));
                            sb.AppendLine("</p>");

                            sb.AppendLine("<p>");
                            sb.AppendLine(LoadResources.LoadPack.StringFormat("Vous recevez ce message car vous êtes marqué comme étant le destinataire d'une tâche automatisée {0} consistant à produire un export de données.",LoadResources.LoadPack.ProductName));
                            sb.AppendLine("</p>");

                            sb.AppendLine("<p>");
                            sb.AppendLine(LoadResources.LoadPack.Translate("Cette exportation étant terminée, vous en trouverez, jointe à ce message électronique, une copie au format CSV."));
                            sb.AppendLine("</p>");

                            sb.AppendLine("<p class=\"sign\">");
                            sb.AppendLine(LoadResources.LoadPack.Translate("Le robot de tâches automatisées."));
                            sb.AppendLine("</p>");

                            string subject = this._Configuration.EmailSubject;
                            // Only an empty subject gets the default; a null one is passed on as
                            // is.
                            if (subject == string.Empty)
                            {
                                subject = LoadResources.LoadPack.Translate("Exportation de données Polaris terminée");
                            }

                            SendFiles(ctx, _Configuration.URL, _Configuration.EmailAddress, this.NoProfil, "", subject, sb.ToString(), listPathFile.ToArray(), listFileName.ToArray(), true, false);
                        }

                    }
                }

                if (_Configuration.AdherentSync.ImportationCde == true)
                {
                    mp.GetCdeFour(ctx, dateSynchro, _Configuration.AdherentSync.No_Magasin);
                }

                // Runs on every call, whatever the import and export flags.
                mp.ImportationCommande(ctx);

                mp.SendStock(ctx, dateSynchro);

            }
            finally
            {

            }
        }
    }
}
