/*
 * Cron task that computes stock replenishment with its ReapproArgs configuration. The
 * CreateTransfert and CreateCde handlers append one line per generated transfer note or purchase
 * order to the task message. After ComputeReappro, when nothing needed replenishing or nothing
 * could be generated, the message is replaced by a single explanatory sentence.
 */
using LoadResources;
using ralrifen_Systeme.Utilitaire;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet;

namespace norteRo.StockMini
{
    public class TacheCronReappro : CronTacheWithArgs<ReapproArgs>
    {
        protected override void Run(ContexteReplicateur ctx, CronTache.CronTacheRunOutArgs OutArgs)
        {
            // Nothing shown here sets IsError back to true; exceptions from ComputeReappro
            // propagate to the caller.
            OutArgs.IsError = false;

            //On calcul les réappro
            var reappro = new ManageReappro(ctx.RepEnvironment);
            reappro.Arguments = _Configuration;
            reappro.Tag = OutArgs;
            reappro.CreateTransfert += delegate (ManageReappro Source, ManageReappro.CreateTransfertEventArgs Args)
            {
                OutArgs.Message += LoadPack.StringFormat("* le bon de transfert {0} a été généré dans la collection {1}.", Args.CodeTransfert, Args.Collection) + "\n";
            };
            reappro.CreateCde += delegate (ManageReappro Source, ManageReappro.CreateCdeEventArgs Args)
            {
                OutArgs.Message += LoadPack.StringFormat("* le bon de commande {0} a été généré dans la collection {1}.", StringSQL.FormatNoInterne(Args.CodeCommande), Args.Collection) + "\n";
            };

            reappro.ComputeReappro(ctx.ProgressTraitment, ctx.Daemon.SqlPool);

            if (!reappro.ReapproNeeded)
            {
                // Plain assignment, not +=, so this sentence replaces whatever the event handlers
                // had written.
                OutArgs.Message = LoadPack.Translate("Aucun article n'a besoin d'être réapprovisionné.");
                return;
            }

            if (!reappro.Transferts && !reappro.Commandes)
            {
                OutArgs.Message = LoadPack.Translate("Aucun article n'a pu être réapprovisionné.");
                return;
            }
        }
    }
}
