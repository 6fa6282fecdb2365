using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LoadResources;
using RepCommon;
using RepGestionBase;
using RepMetier;

namespace ralrifen_Ventes
{
    /// <summary>
    /// Metier Remise en banque en aveugle d'une journée de ventes (table remisaveugle) : pour chaque mode de règlement encaissé
    /// dans la journée (et les espèces), le caissier saisit le montant compté sans voir le montant attendu (les règlements des
    /// tickets validés). Un écart est refusé (CheckData, erreur 1) tant qu'il reste des essais (GetValeurCptReste) ; au dernier
    /// essai, les montants comptés sont enregistrés avec leur écart, que le journal imprimé (LogImpression) montre.
    /// </summary>
    public class MetierRBAvengle : CMetier
    {
        /// <summary>Nombre d'essais de comptage avant que les écarts soient acceptés.</summary>
        public const int NombreEssais = 3;

        /// <summary>Le montant compté d'un mode de règlement.</summary>
        public class RemiseAvengle
        {
            internal TClassTable Table;
            internal long No_Reglement;
            /// <summary>Le montant attendu (les règlements de la journée) : à ne montrer qu'après le comptage quand la remise est en aveugle.</summary>
            public decimal Attendu { get; internal set; }
            /// <summary>Libellé du mode de règlement ; {0} : le nom de la monnaie.</summary>
            public string Libelle = "";
            public decimal Montant;
            public string SymboleMonnaies = "";
        }

        private TClassTables _Remises;
        private readonly List<RemiseAvengle> _Liste = new List<RemiseAvengle>();
        private MetierJourneeVente _Journee;
        private int _Essais;

        public MetierRBAvengle()
        {
            TransactionClient = true;
            SegmentationMagasin = false;
            RepPriorities = RepCommon.Constantes.RepPriorities.SaisieInteractive;
        }

        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _Remises = new TClassTables(Parent, new Ref_RemisAveugle(), ContexteCMetier);
            return new TClassTable[] { _Remises };
        }

        /// <summary>La remise en banque de la journée : les montants déjà comptés, et les modes de règlement encaissés à compter.</summary>
        internal static MetierRBAvengle LoadFromJourneeVente(ContexteMetier Contexte, MetierJourneeVente Journee)
        {
            MetierRBAvengle R = new MetierRBAvengle();
            R._Journee = Journee;
            long No = Journee.GetEntVteNoEntVte();
            R.Load(Contexte, new ChampWhere("remisaveugle", string.Format(CultureInfo.InvariantCulture, "remisaveugle.no_entvte = {0} AND remisaveugle.quarantaine = 0", No), "remisaveugle.no_reglement"));

            Dictionary<long, decimal> Attendus = new Dictionary<long, decimal>();
            Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture,
                "SELECT mo.no_reglement, SUM(mo.rg) FROM modreg AS mo JOIN ligvte AS l ON (l.no_ligvte = mo.no_ligvte) JOIN reglement AS r ON (r.no_reglement = mo.no_reglement) " +
                "WHERE l.no_entvte = {0} AND l.flag & 1 = 0 AND l.quarantaine = 0 AND mo.quarantaine = 0 AND r.flag & {1} = 0 AND r.typereglement <> {2} GROUP BY mo.no_reglement",
                No, (int)ComportementReglement.PourcentageRemise, (int)TypeReglement.Remise), L => Attendus[L.DataReader.GetInt64(0)] = L.DataReader.GetDecimal(1));
            MetierJourneeVente.Reglement Especes = Journee.GetReglementEspeces();
            if (Especes != null && !Attendus.ContainsKey(Especes.No_Reglement)) Attendus[Especes.No_Reglement] = 0m;

            foreach (TClassTable T in R._Remises)
            {
                long NoReg = MetierDebit.Long(T, "no_reglement") ?? 0;
                R._Essais = Math.Max(R._Essais, MetierDebit.Int(T, "essais"));
                R._Ajoute(T, NoReg, Attendus.ContainsKey(NoReg) ? Attendus[NoReg] : 0m, MetierDebit.Dec(T, "montant"));
                Attendus.Remove(NoReg);
            }
            foreach (KeyValuePair<long, decimal> A in Attendus.OrderBy(A => A.Key))
            {
                TClassTable T = R._Remises.AddNewClassTable();
                T["no_entvte"] = No;
                T["no_reglement"] = A.Key;
                R._Ajoute(T, A.Key, A.Value, 0m);
            }
            return R;
        }

        private void _Ajoute(TClassTable T, long No_Reglement, decimal Attendu, decimal Montant)
        {
            MetierJourneeVente.Reglement Reg = _Journee.GetReglement(No_Reglement);
            string Libelle = Reg == null ? No_Reglement.ToString(CultureInfo.InvariantCulture) : Reg.Libelle.Replace("{", "{{").Replace("}", "}}");
            _Liste.Add(new RemiseAvengle
            {
                Table = T,
                No_Reglement = No_Reglement,
                Attendu = Attendu,
                Libelle = Libelle + " ({0})",
                Montant = Montant,
                SymboleMonnaies = _Journee.GetSymboleMonnaire(),
            });
        }

        /// <summary>Les montants à compter, un par mode de règlement.</summary>
        public List<RemiseAvengle> GetRemiseAvengles() { return _Liste; }

        /// <summary>Les essais de comptage qui restent avant que les écarts soient acceptés.</summary>
        public int GetValeurCptReste() { return Math.Max(0, NombreEssais - _Essais); }

        /// <summary>Le journal de la remise en banque, imprimé sur la bande : compté, attendu et écart de chaque mode de règlement.</summary>
        public string LogImpression
        {
            get
            {
                StringBuilder Log = new StringBuilder();
                Log.AppendLine(LoadPack.StringFormat("Remise en banque du {0:d} magasin {1} caisse {2}", _Journee.GetEntVteDateVte(), _Journee.GetCodeMagasin(), _Journee.GetEntVteCaisse()));
                decimal Ecarts = 0m;
                foreach (RemiseAvengle R in _Liste)
                {
                    decimal Ecart = R.Montant - R.Attendu;
                    Ecarts += Ecart;
                    Log.AppendLine(LoadPack.StringFormat(_Journee.GetNumberFormatInfo(), "{0} : compté {1:c}, attendu {2:c}, écart {3:c}",
                        string.Format(R.Libelle, _Journee.GetNomMonnaire()), R.Montant, R.Attendu, Ecart));
                }
                Log.AppendLine(LoadPack.StringFormat(_Journee.GetNumberFormatInfo(), "Écart total : {0:c} ({1} essai(s))", Ecarts, _Essais));
                return Log.ToString();
            }
        }

        [ErreurAttribut(@"1 : Les montants comptés ne correspondent pas aux montants attendus")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            List<int> Erreurs = new List<int>();
            bool Ecart = _Liste.Any(R => R.Montant != R.Attendu);
            if (Ecart && _Essais < NombreEssais - 1)
            {
                _Essais++;
                Erreurs.Add(1);
            }
            return Erreurs;
        }

        /// <summary>Enregistre les montants comptés, l'essai et l'heure.</summary>
        public override void Sauvegarde(ContexteMetier ContexteMetier, bool Reload = false)
        {
            DateTime Maintenant = DateTime.Now;
            int Essais = _Liste.Any(R => R.Montant != R.Attendu) ? Math.Min(NombreEssais, _Essais + 1) : _Essais + 1;
            foreach (RemiseAvengle R in _Liste)
            {
                R.Table["montant"] = R.Montant;
                R.Table["attendu"] = R.Attendu;
                R.Table["essais"] = Essais;
                R.Table["heure"] = Maintenant;
                if (ContexteMetier.UserParams != null && !string.IsNullOrEmpty(ContexteMetier.UserParams.No_Profil))
                    R.Table["no_profil"] = Convert.ToInt64(ContexteMetier.UserParams.No_Profil, CultureInfo.InvariantCulture);
            }
            base.Sauvegarde(ContexteMetier, true);
            _Essais = Essais;
            ContexteMetier.Logs.Info(LogImpression);
        }

        private class Ref_RemisAveugle : TRefTable
        {
            public Ref_RemisAveugle() : base("remisaveugle")
            {
                EvConstruction += (sender, e) =>
                {
                    e.Parent.Comportement.Force(TypeRW.LECTURE, "quarantaine");
                    e.Parent.SetLecture("montant", 0m);
                    e.Parent.SetLecture("attendu", 0m);
                    e.Parent.SetLecture("essais", 0);
                };
            }
        }
    }
}
