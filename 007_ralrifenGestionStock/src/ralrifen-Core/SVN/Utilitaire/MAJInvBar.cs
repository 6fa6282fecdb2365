using System;
using System.Collections.Generic;
using LoadResources;
using PlugIns;
using RepGestionBase;

namespace norteRo.Utilitaire.Inventaires
{
    /// <summary>
    /// Traitement « MAJINVBAR » : intègre dans les quantités comptées de l'inventaire (invnewarticle.qsi) les fichiers de codes barres
    /// d'inventaire (entinvbar / invcode) du magasin du serveur dont des lignes ne sont pas encore reportées (qte_d différent de
    /// qte_m), par MetierInventaire.MAJInvBar ; signale les codes inconnus, en double ou hors du filtre de l'inventaire.
    /// </summary>
    public class MAJInvBar : IPluggable
    {
        public event EventHandler EvPlugIn;

        public void RunPlug(PluginEntry Options, object Param)
        {
            ContexteMetier ctx = Param as ContexteMetier;
            if (ctx == null)
                throw new ArgumentException(LoadPack.Translate("Le traitement MAJINVBAR s'exécute avec le contexte du serveur"), "Param");

            string Condition = "ic.quarantaine = 0 AND ic.qte_d <> ic.qte_m AND e.quarantaine = 0";
            long NoMagasin;
            if (long.TryParse(ctx.RepNoMagasin, out NoMagasin))
                Condition += " AND e.no_magasin = " + NoMagasin;

            List<string> Fichiers = new List<string>();
            ctx.SQLReader("SELECT DISTINCT e.no_entinvbar FROM entinvbar AS e JOIN invcode AS ic ON (ic.no_entinvbar = e.no_entinvbar) WHERE " + Condition + " ORDER BY e.no_entinvbar",
                data => Fichiers.Add(data.DataReader.GetString(0)));

            if (Fichiers.Count == 0)
                ctx.Logs.Info(LoadPack.Translate("Aucun fichier d'inventaire à intégrer"));
            foreach (string No_EntInvBar in Fichiers)
            {
                ctx.ProgressTraitment.CancelCheck();
                MetierInventaire.MAJInvBar(ctx, No_EntInvBar, false);
            }

            if (EvPlugIn != null)
                EvPlugIn(this, EventArgs.Empty);
        }
    }
}
