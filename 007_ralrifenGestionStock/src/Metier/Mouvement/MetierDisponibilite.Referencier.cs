using System;
using System.Globalization;
using RepGestionBase;
using RepMetier;

namespace norteRo.Metier.Mouvement
{
    /// <summary>La disponibilité des tailles d'une déclinaison telle que l'importation des modèles (009) la donne.</summary>
    public partial class MetierDisponibilite
    {
        /// <summary>La déclinaison et, si AvecTailles, la disponibilité (active) de ses tailles.</summary>
        public static MetierDisponibilite LoadFromCritmod(ContexteMetier Contexte, string No_Critmod, bool AvecTailles)
        {
            long No;
            string SqlNo = long.TryParse(No_Critmod, NumberStyles.Integer, CultureInfo.InvariantCulture, out No) ? No.ToString(CultureInfo.InvariantCulture) : "NULL";
            MetierDisponibilite Metier = new MetierDisponibilite();
            Metier.Load(Contexte, new ChampWhere("critmod", string.Format("critmod.no_critmod = {0}", SqlNo)),
                new ChampWhere("dispotaille", AvecTailles ? "dispotaille.quarantaine = 0" : "false"));
            return Metier;
        }

        /// <summary>
        /// La disponibilité d'une taille : au détail et par lot (None : la valeur en place est gardée), leurs dates, la date de mise en
        /// place, le stock du fournisseur et la vente en vrac. Une taille sans ligne en reçoit une si quelque chose est donné.
        /// </summary>
        public void AddDispo(long No_LibTaille, TypeDispo Dispo, DateTime? DateDispo, int StockFourn, TypeDispo DispoPack, DateTime? DateDispoPack, DateTime? DateMEP, bool VracTaille)
        {
            TClassTables Tailles = _CritMod.GetTables("dispotaille");
            TClassTable Ligne = null;
            foreach (TClassTable T in Tailles.A_Afficher)
                if (T["no_libtaille"] != null && (long)T["no_libtaille"] == No_LibTaille) { Ligne = T; break; }
            if (Ligne == null)
            {
                if (Dispo == TypeDispo.None && DispoPack == TypeDispo.None && DateDispo == null && DateDispoPack == null && DateMEP == null && StockFourn == 0)
                    return;
                Ligne = Tailles.AddNewClassTable();
                Ligne["no_libtaille"] = No_LibTaille;
                Ligne["dispo"] = (int)TypeDispo.Jamais;
                Ligne["dispopack"] = (int)TypeDispo.Jamais;
            }
            if (Dispo != TypeDispo.None) Ligne["dispo"] = (int)Dispo;
            if (DispoPack != TypeDispo.None) Ligne["dispopack"] = (int)DispoPack;
            if (DateDispo != null) Ligne["date_dispo"] = DateDispo.Value.Date;
            if (DateDispoPack != null) Ligne["date_dispopack"] = DateDispoPack.Value.Date;
            if (DateMEP != null) Ligne["date_mep"] = DateMEP.Value.Date;
            Ligne["stockfourn"] = StockFourn;
            Ligne["vractaille"] = VracTaille;
        }
    }
}
