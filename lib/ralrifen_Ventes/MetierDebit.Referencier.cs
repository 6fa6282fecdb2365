using System;
using System.Collections.Generic;
using System.Globalization;
using LoadResources;
using logger;
using RepCommon;
using RepGestionBase;
using TemplateObjet.API;

namespace ralrifen_Ventes
{
    public partial class MetierDebit
    {
        /// <summary>Ajoute un règlement du mode de ce code (voir AddModReg(string…)), payable à la date Date_Dif (chèque différé) si elle est donnée.</summary>
        public ModReg AddModReg(string Type_Reg, decimal? Montant, decimal? Pourcentage, DateTime? Date_Dif)
        {
            ModReg M = AddModReg(Type_Reg, Montant, Pourcentage);
            if (M != null && Date_Dif != null) M.Date_Dif = Date_Dif;
            return M;
        }
    }

    /// <summary>
    /// La mise à jour NF525 des journées de vente d'un magasin, d'une période et de caisses (ParameCaisse) : chaque journée passée qui
    /// n'est pas terminée l'est (MetierJourneeVente.Cloture : débits en attente abandonnés, grand total du jour signé, mois échus
    /// clôturés). Les journées importées (009, commande « MAJVTE » de l'hôte des importations) reçoivent ainsi leurs grands totaux.
    /// Rend le compte rendu du journal « MAJ journées NF525 ».
    /// </summary>
    public class MAJJourneeNF525
    {
        readonly ParameCaisse _ParameCaisse;

        public MAJJourneeNF525(ParameCaisse ParameCaisse)
        {
            _ParameCaisse = ParameCaisse ?? new ParameCaisse();
        }

        public ULogInfo MettreAJour(ContexteReplicateur Contexte)
        {
            using (Contexte.UseLog("MAJ journées NF525", true, true, false, true))
            {
                ULog Log = Contexte.Logs;
                DateTime Fin = _ParameCaisse.DateFin.Date < DateTime.Today ? _ParameCaisse.DateFin.Date : DateTime.Today.AddDays(-1);
                List<long> Journees = new List<long>();
                long Magasin;
                string CondMagasin = long.TryParse(_ParameCaisse.No_Magasin, NumberStyles.Integer, CultureInfo.InvariantCulture, out Magasin)
                    ? string.Format(CultureInfo.InvariantCulture, " AND no_magasin = {0}", Magasin) : "";
                Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture,
                    "SELECT no_entvte FROM entvte WHERE quarantaine = 0 AND NOT findejournee AND NOT cloture AND date_vte >= '{0}' AND date_vte <= '{1}' " +
                    "AND caisse % 100 BETWEEN {2} AND {3}{4} ORDER BY date_vte, no_magasin, caisse",
                    StringSQL.FormatSQLDate(_ParameCaisse.DateDeb), StringSQL.FormatSQLDate(Fin), _ParameCaisse.CaisseDeb, _ParameCaisse.CaisseFin, CondMagasin),
                    Ligne => Journees.Add(Ligne.DataReader.GetInt64(0)));
                int Terminees = 0;
                foreach (long No in Journees)
                {
                    Contexte.ProgressTraitment.CancelCheck();
                    MetierJourneeVente Journee = MetierJourneeVente.LoadEntVte(Contexte, No, true, true);
                    int Retour = Journee.Cloture(Contexte);
                    if (Retour == 0) Terminees++;
                    else Log.Warning(LoadPack.StringFormat("La journée {0} n'a pas été terminée (code {1})", Journee.GetQualification(), Retour));
                }
                Log.Info(LoadPack.StringFormat("{0} journée(s) de vente terminée(s)", Terminees));
                return SUlogInfo.GetUlogInfo(Log);
            }
        }
    }
}
