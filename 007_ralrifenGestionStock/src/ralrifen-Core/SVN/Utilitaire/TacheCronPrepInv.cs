using System;
using LoadResources;
using ralrifen_Systeme.Utilitaire;
using RepGestionBase;
using TemplateObjet;

namespace norteRo.Utilitaire.Inventaires
{
    /// <summary>Arguments de la préparation d'inventaire : l'inventaire, un inventaire par magasin, remise à zéro des saisies.</summary>
    [Serializable]
    public class PrepInvArgs : SerializableXml<PrepInvArgs>
    {
        public string No_Invent = "";
        public bool UnInvParMagasin;
        public bool ForceSaisieZero;
    }

    /// <summary>
    /// Tâche « Préparation d'inventaire » : calcule, sur le serveur central, le stock théorique à la date de l'inventaire de chaque
    /// article de son filtre (MetierInventaire.PreparationInventaire), pour que les comptages puissent s'y comparer.
    /// </summary>
    public class TacheCronPrepInv : CronTacheWithArgs<PrepInvArgs>
    {
        protected override void Run(ContexteReplicateur ctx, CronTache.CronTacheRunOutArgs OutArgs)
        {
            OutArgs.IsError = false;
            if (string.IsNullOrEmpty(_Configuration.No_Invent))
                throw new logger.UEG_Exception((int)logger.ErrorType.UserBAD, LoadPack.Translate("Aucun inventaire n'est choisi pour la préparation"));

            if (Convert.ToInt64(ctx.SQLReader(string.Format("SELECT count(*) FROM invent WHERE no_invent = {0}", long.Parse(_Configuration.No_Invent)))) == 0)
                throw new logger.UEG_Exception((int)logger.ErrorType.UserBAD, LoadPack.StringFormat("L'inventaire {0} n'existe pas", _Configuration.No_Invent));
            MetierInventaire Inventaire = MetierInventaire.LoadInvent(ctx, _Configuration.No_Invent);

            ctx.Logs.Info(LoadPack.StringFormat("Préparation de l'inventaire « {0} » du {1:d}", Inventaire.GetInventLibelle(), Inventaire.GetInventDate()));
            Inventaire.PreparationInventaire(ctx, _Configuration.UnInvParMagasin, _Configuration.ForceSaisieZero);
            OutArgs.Message = LoadPack.StringFormat("L'inventaire « {0} » est préparé.", Inventaire.GetInventLibelle());
        }
    }
}
