using System;
using System.Collections.Generic;
using System.Globalization;
using LoadResources;
using RepCommon;
using TemplateObjet.API;
using TemplateObjet;
using RepGestionBase;
using RepMetier;

namespace ralrifen_Ventes
{
    /// <summary>
    /// Metier Bon : un bon (table bon, son code dans code, type 2) — avoir, bon d'achat, de remise, cadeau, d'acompte — émis par un
    /// débit au nom d'un membre et repris en règlement (n_retour, date_retour).
    /// </summary>
    public partial class MetierBon : CMetier
    {
        private TClassTable _Bon;

        public MetierBon()
        {
            TransactionClient = true;
            SegmentationMagasin = false;
            RepPriorities = RepCommon.Constantes.RepPriorities.SaisieInteractive;
        }

        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _Bon = new TClassTable(Parent, new Ref_Bon(), ContexteCMetier);
            return new TClassTable[] { _Bon };
        }

        /// <summary>Le bon de ce numéro (IsCreation s'il n'existe pas).</summary>
        public static MetierBon LoadFromBon(ContexteMetier Contexte, long No_Bon)
        {
            MetierBon Bon = new MetierBon();
            Bon.Load(Contexte, No_Bon);
            return Bon;
        }

        /// <summary>
        /// Un code de bon (ou de carte) neuf : le préfixe, le numéro suivant de la séquence des numéros internes sur 11 chiffres et la
        /// clé EAN 13.
        /// </summary>
        public static string NouveauCode(ContexteMetier Contexte, string Prefixe)
        {
            long Suivant = Convert.ToInt64(Contexte.SQLReader("SELECT nextval('no_interne')"), CultureInfo.InvariantCulture);
            Prefixe = Prefixe ?? "";
            if (Prefixe.Length > 6) Prefixe = Prefixe.Substring(0, 6);
            string Corps = Prefixe + (Suivant % 1000000000000L).ToString("000000000000", CultureInfo.InvariantCulture).Substring(Prefixe.Length);
            return Corps + Ean13.CalCulKey(Corps).ToString(CultureInfo.InvariantCulture);
        }

        #region Get
        public long? GetBonNoBon() { return MetierDebit.Long(_Bon, "no_bon"); }
        public TType_Bon GetBonTypeBon() { return (TType_Bon)MetierDebit.Int(_Bon, "type_bon"); }
        public decimal GetBonMontant() { return MetierDebit.Dec(_Bon, "montant"); }
        public decimal? GetBonP100() { return (decimal?)_Bon["p100"]; }
        public bool IsPourcentage() { return GetBonP100() != null && GetBonP100().Value != 0m; }
        public int GetBonNRetour() { return MetierDebit.Int(_Bon, "n_retour"); }
        public DateTime? GetBonDateRetour() { return MetierDebit.Date(_Bon, "date_retour"); }
        public DateTime? GetBonDateValidite() { return MetierDebit.Date(_Bon, "date_validite"); }
        public DateTime? GetBonDateEmis() { return MetierDebit.Date(_Bon, "date_emis"); }
        public long? GetBonNoMembre() { return MetierDebit.Long(_Bon, "no_membre"); }
        public long? GetBonNoMonnaies() { return MetierDebit.Long(_Bon, "no_monnaies"); }
        public long? GetBonNoLigVte() { return MetierDebit.Long(_Bon, "no_ligvte"); }
        public TypeQuarantaine GetBonQuarantaine() { return (TypeQuarantaine)MetierDebit.Int(_Bon, "quarantaine"); }
        public string GetBonCode() { return (_Bon.GetTable("code")["code"] as string ?? "").Trim(); }

        /// <summary>Le comportement des modes de règlement qui reprennent ce genre de bon.</summary>
        public ComportementReglement GetTypeReglementBon()
        {
            switch (GetBonTypeBon())
            {
                case TType_Bon.Avoir: return ComportementReglement.Avoir;
                case TType_Bon.Cadeau: return IsPourcentage() ? ComportementReglement.PourcentageRemise : ComportementReglement.BonAchat;
                case TType_Bon.Acompte: return ComportementReglement.Acompte;
                case TType_Bon.Arrhes: return ComportementReglement.Arrhes;
                default: return ComportementReglement.BonAchat;
            }
        }

        /// <summary>
        /// Ce que le bon paie sur un reste à payer : son pourcentage du reste, ou son montant dans la limite du reste ; EnDevise reçoit
        /// le montant du bon dans sa monnaie.
        /// </summary>
        public decimal GetMontant(decimal ResteAPayer, ref decimal EnDevise, int Decimales, bool Depassement)
        {
            decimal Montant = IsPourcentage()
                ? decimal.Round(ResteAPayer * GetBonP100().Value / 100m, Decimales, MidpointRounding.AwayFromZero)
                : Depassement ? GetBonMontant() : Math.Max(0m, Math.Min(GetBonMontant(), ResteAPayer));
            EnDevise = IsPourcentage() ? Montant : GetBonMontant();
            return Montant;
        }
        #endregion

        [ErreurAttribut(@"1 : Bon sans code
                         2 : Bon sans montant")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            List<int> Erreurs = new List<int>();
            if (GetBonCode() == "") Erreurs.Add(1);
            if (GetBonMontant() == 0m && !IsPourcentage()) Erreurs.Add(2);
            return Erreurs;
        }

        private class Ref_Bon : TRefTable
        {
            public Ref_Bon() : base("bon")
            {
                EvConstruction += (sender, e) =>
                {
                    new TClassTable(e.Parent, new Ref_Code());
                    e.Parent.Comportement.Force(TypeRW.LECTURE, "quarantaine");
                };
            }
        }

        private class Ref_Code : TRefTable
        {
            public Ref_Code() : base("code", TypeRW.LECTURE)
            {
            }
        }
    }
}
