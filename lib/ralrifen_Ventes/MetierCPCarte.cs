/*
 * Models a prepaid card (a cpcarte row) and its card type (a cpparam row) on top of the
 * CMetier/TClassTable base. Each class keeps the single TClassTable its NewClass creates, and
 * every getter and setter reads or writes a column of that table. The static loaders load the card
 * row first and then load its type through MetierCPParam.LoadFromCPParam. The card needs that type
 * because its OptionCP caps the value in SetCPCarteValeur and is checked again in ListCheckData. A
 * card built by Nouvelle gets its type immediately but no row is written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LoadResources;
using RepCommon;
using RepGestionBase;
using RepMetier;

namespace ralrifen_Ventes
{
    /// <summary>
    /// Metier Carte prépayée : une carte (table cpcarte) de son type (MetierCPParam, table cpparam) ; vendue par un débit (valeur de
    /// la ligne), payée (valeur diminuée) ou rechargée (valeur augmentée) par ses règlements.
    /// </summary>
    public class MetierCPCarte : CMetier
    {
        /// <summary>
        /// Assigned by NewClass and used by every Get/Set of the card; the card's columns are read
        /// and written only through it.
        /// </summary>
        private TClassTable _CPCarte;
        /// <summary>
        /// Starts as a type that was never loaded, so OptionCP can be read even for a card without
        /// no_cpparam; LoadFromCPCarte and Nouvelle replace it.
        /// </summary>
        private MetierCPParam _Param = new MetierCPParam();

        /// <summary>
        /// The card uses client transactions and interactive-entry priority, while its type
        /// (MetierCPParam) uses neither a client transaction nor a server priority.
        /// </summary>
        public MetierCPCarte()
        {
            TransactionClient = true;
            SegmentationMagasin = false;
            RepPriorities = RepCommon.Constantes.RepPriorities.SaisieInteractive;
        }

        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _CPCarte = new TClassTable(Parent, new Ref_CPCarte(), ContexteCMetier);
            return new TClassTable[] { _CPCarte };
        }

        /// <summary>La carte de ce numéro, avec son type.</summary>
        public static MetierCPCarte LoadFromCPCarte(ContexteMetier Contexte, long No_CPCarte)
        {
            MetierCPCarte Carte = new MetierCPCarte();
            Carte.Load(Contexte, No_CPCarte);
            // Load must come first, since no_cpparam comes from the loaded row; a card without a
            // type keeps the default, unloaded _Param.
            if (Carte.GetCPCarteNoCPParam() != null) Carte._Param = MetierCPParam.LoadFromCPParam(Contexte, Carte.GetCPCarteNoCPParam().Value);
            return Carte;
        }

        /// <summary>La carte de ce code, null s'il n'y en a pas.</summary>
        public static MetierCPCarte LoadFromCode(ContexteMetier Contexte, string Code)
        {
            // A null code becomes empty, and the code is trimmed and passed through AddSlash
            // before it is put into the SQL; quarantined cards are ignored, and no row gives null.
            object No = Contexte.SQLReader(string.Format("SELECT no_cpcarte FROM cpcarte WHERE code = '{0}' AND quarantaine = 0", StringSQL.AddSlash((Code ?? "").Trim())));
            return No == null ? null : LoadFromCPCarte(Contexte, Convert.ToInt64(No, CultureInfo.InvariantCulture));
        }

        /// <summary>Une carte neuve (pas encore écrite) de ce type.</summary>
        public static MetierCPCarte Nouvelle(ContexteMetier Contexte, long No_CPParam)
        {
            MetierCPCarte Carte = new MetierCPCarte();
            // Sets the type on the in-memory row only; the remaining columns keep the read
            // defaults set in Ref_CPCarte, so value is 0 and code is empty until set.
            Carte._CPCarte["no_cpparam"] = No_CPParam;
            Carte._Param = MetierCPParam.LoadFromCPParam(Contexte, No_CPParam);
            return Carte;
        }

        /// <summary>Le type de carte dont le préfixe commence ce code (le plus long), null sinon.</summary>
        public static long? ParamDuCode(ContexteMetier Contexte, string Code)
        {
            // Blank prefixes are excluded because they would match every code; with prefixes "4"
            // and "45", code "4512" matches both, and the ordering by length keeps "45".
            object No = Contexte.SQLReader(string.Format("SELECT no_cpparam FROM cpparam WHERE prefixe <> '' AND '{0}' LIKE prefixe || '%' AND quarantaine = 0 ORDER BY length(prefixe) DESC LIMIT 1",
                StringSQL.AddSlash((Code ?? "").Trim())));
            return No == null ? (long?)null : Convert.ToInt64(No, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// For a card without a type, this is the unloaded default type, not null.
        /// </summary>
        public MetierCPParam MetierCPParam { get { return _Param; } }

        #region Get / Set
        /// <summary>
        /// Each getter converts one column through MetierDebit's static readers.
        /// </summary>
        public long? GetCPCarteNoCPCarte() { return MetierDebit.Long(_CPCarte, "no_cpcarte"); }
        public long? GetCPCarteNoCPParam() { return MetierDebit.Long(_CPCarte, "no_cpparam"); }
        public long? GetCPCarteNoMembre() { return MetierDebit.Long(_CPCarte, "no_membre"); }
        public decimal GetCPCarteValeur() { return MetierDebit.Dec(_CPCarte, "valeur"); }
        public bool GetCPCarteVendue() { return MetierDebit.Bool(_CPCarte, "vendue"); }
        public bool GetCPCarteVerrou() { return MetierDebit.Bool(_CPCarte, "verrou"); }
        public DateTime? GetCPCarteDateDepart() { return MetierDebit.Date(_CPCarte, "date_depart"); }
        public DateTime? GetCPCarteDateValidite() { return MetierDebit.Date(_CPCarte, "date_validite"); }
        public string GetCodeCode() { return MetierDebit.Str(_CPCarte, "code"); }
        public string GetCPCarteNom() { return MetierDebit.Str(_CPCarte, "nom"); }
        public string GetCPCarteMessage() { return MetierDebit.Str(_CPCarte, "message"); }
        public string GetCPCartePW() { return MetierDebit.Str(_CPCarte, "pw"); }

        /// <summary>La valeur de la carte (bornée à la valeur maximale de son type).</summary>
        public void SetCPCarteValeur(decimal Valeur)
        {
            // Example: ValeurMax true, MaxValue 100, Valeur 150 stores 100; with MaxValue 0 there
            // is no cap even when ValeurMax is set.
            if (_Param.OptionCP.ValeurMax && _Param.OptionCP.MaxValue > 0m && Valeur > _Param.OptionCP.MaxValue) Valeur = _Param.OptionCP.MaxValue;
            _CPCarte["valeur"] = Valeur;
        }

        /// <summary>Le code de la carte (vide : un code est donné à la vente).</summary>
        public void SetCodeCode(string Code) { if (!string.IsNullOrEmpty(Code)) _CPCarte["code"] = Code.Trim(); }
        /// <summary>
        /// Null becomes an empty string, in line with the empty read defaults of these columns.
        /// </summary>
        public void SetCPCarteNom(string Nom) { _CPCarte["nom"] = Nom ?? ""; }
        public void SetCPCarteMessage(string Message) { _CPCarte["message"] = Message ?? ""; }
        public void SetCPCartePW(string PW) { _CPCarte["pw"] = PW ?? ""; }
        /// <summary>
        /// Null is stored as is and clears the member or the validity date.
        /// </summary>
        public void SetCPCarteNoMembre(long? No_Membre) { _CPCarte["no_membre"] = No_Membre; }
        public void SetCPCarteDateValidite(DateTime? Date) { _CPCarte["date_validite"] = Date; }
        #endregion

        /// <summary>
        /// Error numbers match the checks below; check 3 can still fail for a value loaded from the
        /// row, or set before the type was loaded, because only SetCPCarteValeur caps it.
        /// </summary>
        [ErreurAttribut(@"1 : Carte sans type
                         2 : Carte sans code
                         3 : La valeur dépasse la valeur maximale du type de carte")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            List<int> Erreurs = new List<int>();
            if (GetCPCarteNoCPParam() == null) Erreurs.Add(1);
            // A card whose code was never set keeps the "" default and fails here; a blank
            // SetCodeCode does not change the code.
            if (GetCodeCode() == "") Erreurs.Add(2);
            if (_Param.OptionCP.ValeurMax && _Param.OptionCP.MaxValue > 0m && GetCPCarteValeur() > _Param.OptionCP.MaxValue) Erreurs.Add(3);
            return Erreurs;
        }

        /// <summary>
        /// Describes the cpcarte table for TClassTable and adds the defaults applied when a row
        /// object is built.
        /// </summary>
        private class Ref_CPCarte : TRefTable
        {
            public Ref_CPCarte() : base("cpcarte")
            {
                EvConstruction += (sender, e) =>
                {
                    // quarantaine is forced to read-only behaviour for this table.
                    e.Parent.Comportement.Force(TypeRW.LECTURE, "quarantaine");
                    // Read defaults mean a new card answers 0, false or "" from its getters
                    // instead of an absent value.
                    e.Parent.SetLecture("valeur", 0m);
                    e.Parent.SetLecture("vendue", false);
                    e.Parent.SetLecture("verrou", false);
                    e.Parent.SetLecture("code", "");
                    e.Parent.SetLecture("nom", "");
                    e.Parent.SetLecture("message", "");
                    e.Parent.SetLecture("pw", "");
                };
            }
        }
    }

    /// <summary>Metier Type de carte prépayée (table cpparam) : rechargeable, valeur maximale, validité, magasins, article qui la vend.</summary>
    public class MetierCPParam : CMetier
    {
        /// <summary>Les options d'un type de carte.</summary>
        public class OptionsCP
        {
            /// <summary>
            /// Filled from the rechargeable, valeurmax and maxvalue columns by the OptionCP
            /// property.
            /// </summary>
            public bool Rechargeable;
            public bool ValeurMax;
            public decimal MaxValue;
        }

        private TClassTable _CPParam;

        /// <summary>
        /// Unlike the card, a type runs without a client transaction and with no server priority.
        /// </summary>
        public MetierCPParam()
        {
            TransactionClient = false;
            SegmentationMagasin = false;
            RepPriorities = RepCommon.Constantes.RepPriorities.AucunServeur;
        }

        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _CPParam = new TClassTable(Parent, new Ref_CPParam(), ContexteCMetier);
            return new TClassTable[] { _CPParam };
        }

        public static MetierCPParam LoadFromCPParam(ContexteMetier Contexte, long No_CPParam)
        {
            MetierCPParam Param = new MetierCPParam();
            Param.Load(Contexte, No_CPParam);
            return Param;
        }

        public long? GetNoCPParam() { return MetierDebit.Long(_CPParam, "no_cpparam"); }
        public string GetLibelle() { return MetierDebit.Str(_CPParam, "libelle"); }
        /// <summary>Le début des codes des cartes de ce type.</summary>
        public string GetPrefixe() { return MetierDebit.Str(_CPParam, "prefixe").Trim(); }
        public long? GetNoCritMod() { return MetierDebit.Long(_CPParam, "no_critmod"); }
        public int GetDureeValidite() { return MetierDebit.Int(_CPParam, "duree_validite"); }
        /// <summary>Les informations de la carte (nom, message, mot de passe) sont demandées à la vente.</summary>
        public bool IsDonnerUtilisateur { get { return MetierDebit.Bool(_CPParam, "donnerutilisateur"); } }
        /// <summary>
        /// A new OptionsCP is built on each read, so changing the returned object never changes the
        /// row.
        /// </summary>
        public OptionsCP OptionCP
        {
            get
            {
                return new OptionsCP
                {
                    Rechargeable = MetierDebit.Bool(_CPParam, "rechargeable"),
                    ValeurMax = MetierDebit.Bool(_CPParam, "valeurmax"),
                    MaxValue = MetierDebit.Dec(_CPParam, "maxvalue"),
                };
            }
        }

        /// <summary>Vrai si ce type de carte vaut dans le magasin (aucun magasin nommé : tous).</summary>
        public bool IsMagasin(long No_Magasin)
        {
            // Example: magasins "3, 12" and No_Magasin 12: the split gives "3" and " 12", trimming
            // makes "12", which matches, so the result is true.
            string Magasins = MetierDebit.Str(_CPParam, "magasins");
            // A blank list means the type is valid in every store.
            if (Magasins.Trim() == "") return true;
            foreach (string M in Magasins.Split(','))
                if (M.Trim() == No_Magasin.ToString(CultureInfo.InvariantCulture)) return true;
            return false;
        }

        [ErreurAttribut(@"1 : Type de carte sans libellé")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            List<int> Erreurs = new List<int>();
            // Whitespace-only labels count as missing.
            if (GetLibelle().Trim() == "") Erreurs.Add(1);
            return Erreurs;
        }

        private class Ref_CPParam : TRefTable
        {
            public Ref_CPParam() : base("cpparam")
            {
                // The type has no read defaults; only quarantaine is forced read-only.
                EvConstruction += (sender, e) => e.Parent.Comportement.Force(TypeRW.LECTURE, "quarantaine");
            }
        }
    }
}
