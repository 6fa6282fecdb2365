using System;
using LoadResources;
using ralrifen_Systeme.Utilitaire;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet;

namespace norteRo.Utilitaire
{
    public class TacheCronSMSAuto : CronTacheWithArgs<SMSAutoOptions>
    {
        protected override void Run(ContexteReplicateur ctx, CronTache.CronTacheRunOutArgs OutArgs)
        {
            this.Flags |= CronTabOptions.ForceTaskAccounting; // force de nouveau l'accountingtache avec le CronTache

            OutArgs.IsError = false;

            try
            {
            }
            catch (Exception ex)
            {
                logger.UEG_Exception fcEx = logger.UEG_Exception.SearchFirstMatchingException(ex, (int)logger.ErrorType.UserBAD);

                if (fcEx != null)
                {
                    OutArgs.Message = fcEx.UError.Titre + "\n\n" + fcEx.UError.Cause + "\n\n" + fcEx.UError.Solution;
                    OutArgs.IsError = true;
                }
                else
                    throw;
            }
        }
    }
}
