/*
 * Wraps one tax group record and its nested tree of tax rows (per country and type), each with
 * dated rate rows and one country row, all held in the _GroupeTaxe TClassTable that NewClass
 * builds. The static LoadFromGroupeTaxe overloads create an instance and load it with SQL filters
 * on group, country and date. The getters, setters, Add and Delete methods and the nested Taxe and
 * TauxTaxe views then all read and write through that same tree. Listing entries deletes, as a
 * side effect, those whose quarantaine is not Correct. After each save an audit entry records the
 * group's values before and after; ListCheckData reports numbered errors, and the Calcul methods
 * convert prices with stored or given rates.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RepGestionBase;
using RepMetier;
using RepCommon;
using RepGestionBase.Replication;

namespace norteRo.Metier.BaseSetup
{
    /// <summary>
    /// Description résumée de MetierGroupeTaxe
    /// </summary>
    public class MetierGroupeTaxe : CMetier
    {
        /// <summary>
        /// 初期化
        /// </summary>
        public MetierGroupeTaxe()
        {
            TransactionClient = false;
            RepPriorities = RepCommon.Constantes.RepPriorities.Tlr;

            //監査ログ処理
            this.EvApresSauvegarde += delegate(object sender, ContexteMetierNoReturnsEventArgs e)
            {
                // Both strings share one layout: the group's libelle and code_tva, then for each
                // tax a "</br>" followed by the country's libelle and no_pays, then for each of
                // its rates a "</br>" followed by date, taux and ordre, with a tab after every
                // value.
                StringBuilder SbValueBefore = new StringBuilder();
                StringBuilder SbValueAfter = new StringBuilder();

                // Old values are gathered only when IsPrimaryKey is true on the group row;
                // otherwise the before string stays empty, so the audit shows an empty before
                // side.
                if (_GroupeTaxe.IsPrimaryKey)
                {
                    SbValueBefore.Append(_GroupeTaxe.GetOldValue("libelle"));
                    SbValueBefore.Append("\t");
                    SbValueBefore.Append(_GroupeTaxe.GetOldValue("code_tva"));
                    SbValueBefore.Append("\t");
                    // This pass walks the same collections as the after pass but reads
                    // GetOldValue, so both strings line up field by field.
                    foreach (TClassTable Tax in _GroupeTaxe.GetTables("taxe"))
                    {
                        SbValueBefore.Append("</br>");
                        SbValueBefore.Append(Tax.GetTable("pays").GetOldValue("libelle"));
                        SbValueBefore.Append("\t");
                        SbValueBefore.Append(Tax.GetTable("pays").GetOldValue("no_pays"));
                        SbValueBefore.Append("\t");
                        foreach (TClassTable TauxTax in Tax.GetTables("tauxtaxe"))
                        {
                            SbValueBefore.Append("</br>");
                            SbValueBefore.Append(TauxTax.GetOldValue("date"));
                            SbValueBefore.Append("\t");
                            SbValueBefore.Append(TauxTax.GetOldValue("taux"));
                            SbValueBefore.Append("\t");
                            SbValueBefore.Append(TauxTax.GetOldValue("ordre"));
                            SbValueBefore.Append("\t");
                        }
                    }
                }

                // The after string is built from current values in every case, whichever branch
                // ran above.
                SbValueAfter.Append(_GroupeTaxe.GetValue("libelle"));
                SbValueAfter.Append("\t");
                SbValueAfter.Append(_GroupeTaxe.GetValue("code_tva"));
                SbValueAfter.Append("\t");
                foreach (TClassTable Tax in _GroupeTaxe.GetTables("taxe"))
                {
                    SbValueAfter.Append("</br>");
                    SbValueAfter.Append(Tax.GetTable("pays").GetValue("libelle"));
                    SbValueAfter.Append("\t");
                    SbValueAfter.Append(Tax.GetTable("pays").GetValue("no_pays"));
                    SbValueAfter.Append("\t");
                    foreach (TClassTable TauxTax in Tax.GetTables("tauxtaxe"))
                    {
                        SbValueAfter.Append("</br>");
                        SbValueAfter.Append(TauxTax.GetValue("date"));
                        SbValueAfter.Append("\t");
                        SbValueAfter.Append(TauxTax.GetValue("taux"));
                        SbValueAfter.Append("\t");
                        SbValueAfter.Append(TauxTax.GetValue("ordre"));
                        SbValueAfter.Append("\t");
                    }
                }

                // Both strings go to the NF525 audit log under the label "Taux de tva", with null
                // as the last argument.
                e.ContexteMetier.Logs.NF525.Audit270_ModificationParametre("Taux de tva", SbValueBefore.ToString(), SbValueAfter.ToString(), null);
            };
        }
        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            // The construction event of Ref_Groupe_Taxe attaches the taxe collection, whose own
            // event attaches the tauxtaxe collection and the pays row, so this one call declares
            // the whole tree. _GroupeTaxe is null until this runs, and every accessor below
            // dereferences it.
            _GroupeTaxe = new TClassTable(Parent, new Ref_Groupe_Taxe(), ContexteCMetier);
            
            // Only the group row is returned as a root; the child tables are reached through it.
            TClassTable[] RetourTClassTable = {_GroupeTaxe};
            return RetourTClassTable;
        }

        #region Getter
        /// <summary>
        /// TVAで適応されるコード
        /// </summary>
        public int GetGroupeTaxeCodeTVA()
        {
            // The cast throws if code_tva is null; ListCheckData reads the raw field so it can
            // test for null before casting.
            return (int)(_GroupeTaxe["code_tva"]);
        }
        /// <summary>
        /// "groupe_taxe"に"libelle"に登録された値を取得
        /// </summary>
        public string GetGroupeTaxeLibelle()
        {
            return (string)_GroupeTaxe["libelle"];
        }
        /// <summary>
        /// 指定した"taxe"の"libelle"に登録された値を取得
        /// </summary>
        public string GetTauxLibelle(MagicNumber MagicTaxe)
        {
            // MagicTaxe is the MagicNumber of a taxe row, as returned by AddTaxe or Taxe.MagicRef,
            // and indexes the taxe collection directly.
            return (string)_GroupeTaxe.GetTables("taxe")[MagicTaxe]["libelle"];
        }
        /// <summary>
        /// 指定した"taxe"の"no_pays"に登録された値を取得
        /// </summary>
        public long GetTauxNoPays(MagicNumber MagicTaxe)
        {
            return (long)_GroupeTaxe.GetTables("taxe")[MagicTaxe]["no_pays"];
        }
        /// <summary>
        /// 指定した"pays"に登録された"pays"は県を除く国を取得
        /// </summary>
        public string GetPaysPays(MagicNumber MagicTaxe)
        {
            return (string)_GroupeTaxe.GetTables("taxe")[MagicTaxe].GetTable("pays")["pays"];
        }
        /// <summary>
        /// 指定した"pays"に登録された"province"は国を除く県を取得
        /// </summary>
        public string GetPaysProvince(MagicNumber MagicTaxe)
        {
            return (string)_GroupeTaxe.GetTables("taxe")[MagicTaxe].GetTable("pays")["province"];
        }
        /// <summary>
        /// 指定した"taxe"の"ordre"に登録されたタイプを取得
        /// </summary>
        public TypeTaxe GetTauxOrdre(MagicNumber MagicTaxe)
        {
            // ordre holds the TypeTaxe as an int (see SetTauxOrdre) and is cast back here.
            return (TypeTaxe)_GroupeTaxe.GetTables("taxe")[MagicTaxe]["ordre"];
        }
        /// <summary>
        /// 指定した"tauxtaxe"の"date"に登録された値を取得
        /// </summary>
        public DateTime GetTauxTaxeDate(MagicNumber MagicTaxe, MagicNumber MagicTauxTaxe)
        {
            // A null date is reported as DateTime.MinValue, the same value that IsDate and
            // AddTauxTaxe treat as no date.
            Object Tmp = _GroupeTaxe.GetTables("taxe")[MagicTaxe].GetTables("tauxtaxe")[MagicTauxTaxe]["date"];
            if (Tmp == null)
                return DateTime.MinValue;
            else
                return (DateTime)Tmp;
        }
        /// <summary>
        /// 指定した"tauxtaxe"の"taux"に登録された値を取得
        /// </summary>
        public decimal GetTauxTaxeTaux(MagicNumber MagicTaxe, MagicNumber MagicTauxTaxe)
        {
            return (decimal)_GroupeTaxe.GetTables("taxe")[MagicTaxe].GetTables("tauxtaxe")[MagicTauxTaxe]["taux"];
        }
        /// <summary>
        /// 指定した"tauxtaxe"の"taux"に登録された値を取得
        /// </summary>
        public decimal GetTauxTaxeTaux(long No_Pays, DateTime Date, TypeTaxe TypeTaxe)
        {
            // Returns the rate of the first rate row, in collection order, whose
            // date_debut..date_fin window contains Date inclusively, under a tax of the given
            // country and type. For example, a row spanning 2020-01-01 to 2020-12-31 with taux 0.2
            // yields 0.2 for Date 2020-12-31. With no match the result is 0, not an exception.
            foreach (TClassTable Taxe in _GroupeTaxe.GetTables("taxe"))
            {
                if ((long)Taxe["no_pays"] == No_Pays)
                {
                    foreach (TClassTable TauxTaxe in Taxe.GetTables("tauxtaxe"))
                    {
                        if ((DateTime)TauxTaxe["date_debut"] <= Date 
                            && (DateTime)TauxTaxe["date_fin"] >= Date 
                            && (TypeTaxe)Taxe["ordre"] == TypeTaxe)
                        {
                            return (decimal)TauxTaxe["taux"];
                        }
                    }
                }
            }
            return 0;
        }
        #endregion
        #region Setter
        /// <summary>
        /// 渡した引数を"groupe_taxe"の"code_tva"に代入します。
        /// </summary>
        /// <param name="Code_TVA">ライブラリコードTVA</param>
        public void SetGroupeTaxeCodeTVA(int Code_TVA)
        {
            _GroupeTaxe["code_tva"] = Code_TVA;
        }
        /// <summary>
        /// 渡した引数を"groupe_taxe"の"libelle"に代入します。
        /// </summary>
        public void SetGroupeTaxeLibelle(string Libelle)
        {
            // The label is stored lower-cased and trimmed, so "  TVA Normale " is saved as "tva
            // normale"; a null argument throws here.
            _GroupeTaxe["libelle"] = Libelle.ToLower().Trim();
        }
        /// <summary>
        /// 渡した引数を"taxe"の"libelle"に代入します。
        /// </summary>
        public void SetTauxLibelle(MagicNumber MagicTaxe, string Libelle)
        {
            // Same normalisation as the group label.
            _GroupeTaxe.GetTables("taxe")[MagicTaxe]["libelle"] = Libelle.ToLower().Trim();
        }
        /// <summary>
        /// 渡した引数を"taxe"の"no_pays"に代入します。
        /// </summary>
        public void SetTauxNoPays(MagicNumber MagicTaxe, long No_Pays = 1949696)
        {
            // The value is stored as given and is not checked against other taxes; AddTaxe is the
            // path that reuses an existing country and type.
            _GroupeTaxe.GetTables("taxe")[MagicTaxe]["no_pays"] = No_Pays;
        }
        /// <summary>
        /// 渡した引数を"taxe"の"ordre"に代入します。
        /// </summary>
        public void SetTauxOrdre(MagicNumber MagicTaxe, TypeTaxe TypeTaux)
        {
            // Stored as an int, so GetTauxOrdre, AddTaxe and the Calcul methods read it back by
            // casting to TypeTaxe.
            _GroupeTaxe.GetTables("taxe")[MagicTaxe]["ordre"] = (int)TypeTaux;
        }
        /// <summary>
        /// 渡した引数を"tauxtaxe"の"date"に代入します。
        /// </summary>
        public void SetTauxTaxeDate(MagicNumber MagicTaxe, MagicNumber MagicTauxTaxe, DateTime Date)
        {
            // Only the date part is kept, so 14:30 on a given day is saved as midnight of that
            // day.
            _GroupeTaxe.GetTables("taxe")[MagicTaxe].GetTables("tauxtaxe")[MagicTauxTaxe]["date"] = Date.Date;
        }
        /// <summary>
        /// 渡した引数を"tauxtaxe"の"taux"に代入します。
        /// </summary>
        public void SetTauxTaxeTaux(MagicNumber MagicTaxe, MagicNumber MagicTauxTaxe, decimal Taux)
        {
            // Taux is a fraction: the Calcul methods use 1 + taux, so 0.2 means 20 %.
            _GroupeTaxe.GetTables("taxe")[MagicTaxe].GetTables("tauxtaxe")[MagicTauxTaxe]["taux"] = Taux;
        }
        #endregion

        #region Taxe
        /// <summary>
        /// Taxeクラス
        /// </summary>
        public class Taxe : MetierData
        {
            /// <summary>
            /// Read-only view over one taxe row; instances come from GetTaxes and read the row they
            /// were given.
            /// </summary>
            TClassTable _Taxe;
            public MagicNumber MagicRef
            {
                // Pass MagicRef as MagicTaxe to the outer accessors and to GetTauxTaxes.
                get { return _Taxe.MagicNumber; }
            }
            internal Taxe(TClassTable Taxe)
                : base(Taxe)
            {
                _Taxe = Taxe;
            }
            /// <summary>
            /// pays.
            ///   県がある場合は落とす。
            /// </summary>
            public string Pays
            {
                get
                {
                    // Joins the styled pays and province with a space; Trim removes the trailing
                    // space when province is empty, leaving only the country.
                    TClassTable TClass = _Taxe.GetTable("pays");
                    return (TemplateObjet.API.FormatString.StylePrenom((string)TClass["pays"]) + " " + TemplateObjet.API.FormatString.StylePrenom((string)TClass["province"])).Trim();
                }
            }

            /// <summary>
            /// ordreに保存されたタイプ.
            /// </summary>
            public TypeTaxe TypeTaxe
            {
                get { return (TypeTaxe)_Taxe["ordre"]; }
            }
            /// <summary>
            /// quarantaineに保存する.
            /// </summary>
            public TypeQuarantaine Quarantaine
            {
                get { return (TypeQuarantaine)_Taxe["quarantaine"]; }
            }
        }
        #endregion
        #region TauxTaxe
        /// <summary>
        /// TauxTaxeクラス
        /// </summary>
        public class TauxTaxe : MetierData
        {
            /// <summary>
            /// View over one rate row that also keeps its parent taxe row, so callers have both
            /// keys the two-MagicNumber accessors need.
            /// </summary>
            TClassTable _TauxTaxe;
            TClassTable _Taxe;
            public MagicNumber MagicRef
            {
                get { return _TauxTaxe.MagicNumber; }
            }
            public MagicNumber MagicRefTaxe
            {
                // MagicRefTaxe and MagicRef together form the MagicTaxe/MagicTauxTaxe pair
                // expected by GetTauxTaxeTaux, SetTauxTaxeDate, DeleteTauxTaxe and IsDate.
                get { return _Taxe.MagicNumber; }
            }
            internal TauxTaxe(TClassTable Taxe, TClassTable TauxTaxe)
                : base(TauxTaxe)
            {
                _Taxe = Taxe;
                _TauxTaxe = TauxTaxe;
            }
            /// <summary>
            /// taux.
            /// </summary>
            public decimal Taux
            {
                get { return (decimal)_TauxTaxe["taux"]; }
            }
            /// <summary>
            /// dateに保存する
            /// </summary>
            public DateTime Date
            {
                get
                {
                    // Same null-to-MinValue rule as GetTauxTaxeDate.
                    Object Tmp = _TauxTaxe["date"];
                    if (Tmp == null)
                        return DateTime.MinValue;
                    else
                        return (DateTime)Tmp;
                }
            }
            /// <summary>
            /// quarantaineに保存する
            /// </summary>
            public TypeQuarantaine Quarantaine
            {
                get { return (TypeQuarantaine)_TauxTaxe["quarantaine"]; }
            }
        }
        #endregion

        #region Taxe
        //■GroupeTaxe
        private RepMetier.TClassTable _GroupeTaxe;
        /// <summary>
        /// Table definition for the root groupe_taxe row; its construction event hangs the taxe
        /// collection under each built row.
        /// </summary>
        private class Ref_Groupe_Taxe : TRefTable
        {
            public Ref_Groupe_Taxe()
                : base("groupe_taxe")
            {
                this.EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                    // Attaching the collection here is what makes GetTables("taxe") available on
                    // the group row.
                    new TClassTables(e.Parent, new Ref_Taxe());

                    // quarantaine is forced read-only on the group row.
                    e.Parent.Comportement.Force(TypeRW.ReadOnly, "quarantaine");
                };
            }
        }
        //■Taxe
        private class Ref_Taxe : TRefTable
        {
            public Ref_Taxe()
                : base("taxe")
            {
                this.EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                    // Each taxe row gets a collection of tauxtaxe rows and a single pays row;
                    // every GetTables("tauxtaxe") and GetTable("pays") call in this class relies
                    // on them.
                    new TClassTables(e.Parent, new Ref_TauxTaxe());
                    new TClassTable(e.Parent, new Ref_Pays());

                    // SetLecture fixes flag to 0 for this table; quarantaine below gets the same
                    // call.
                    e.Parent.SetLecture("flag", 0);

                    //quarantaine
                    //0== correct data
                    //正しいデータの場合はゼロ(0)

                    //1== data deleted
                    //データが有効じゃないの場合は１

                    e.Parent.SetLecture("quarantaine", 0);
                };
            }
        }
        private class Ref_TauxTaxe : TRefTable
        {
            public Ref_TauxTaxe()
                : base("tauxtaxe")
            {
                this.EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                    //date_debut, date_fin
                    //read/write

                    e.Parent.Comportement.Force(TypeRW.ReadWrite, "date_debut", "date_fin");

                    //ptr
                    //readonly/create

                    e.Parent.Comportement.Force(TypeRW.Create, "ptr");
                    // ptr is create-only and its reading value is fixed to 0 by SetLecture.
                    e.Parent.SetLecture("ptr", 0);

                    // Each newly constructed rate row then starts with ptr set to 1.
                    e.Parent["ptr"] = 1;

                    //quarantaine
                    //0== correct data
                    //正しいデータの場合はゼロ(0)

                    //1== data deleted
                    //データが有効じゃないの場合は１

                    e.Parent.SetLecture("quarantaine", 0);
                };
            }
        }
        private class Ref_Pays : TRefTable
        {
            public Ref_Pays()
                : base("pays")
            {
                // The table itself is read-write, but each built row is then locked except for
                // three columns.
                this.TypeRW = TypeRW.ReadWrite;
                this.EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                    // ForceAll must come first; the next Force reopens pays, province and no_pays
                    // as the only editable columns.
                    e.Parent.Comportement.ForceAll(TypeRW.ReadOnly);
                    e.Parent.Comportement.Force(TypeRW.ReadWrite, "pays", "province", "no_pays");
                };

            }
        }
        /// <summary>
        /// Taxeクラスを返す
        /// </summary>
        public List<Taxe> GetTaxes()
        {
            List<Taxe> List = new List<Taxe>();

            // Only the A_Afficher rows are iterated; any of them whose quarantaine is not Correct
            // is deleted along the way, so listing also changes the tree.
            foreach (TClassTable ClassTmp in _GroupeTaxe.GetTables("taxe").A_Afficher)
            {
                if ((TypeQuarantaine)ClassTmp["quarantaine"] == TypeQuarantaine.Correct)
                {
                    List.Add(new Taxe(ClassTmp));
                }
                else
                {
                    ClassTmp.Delete();
                }
            }
            return List;
        }
        /// <summary>
        /// Taxeクラスを返す
        /// </summary>
        public List<Taxe> GetTaxes(long No_Pays = 1949696)
        {
            List<Taxe> List = new List<Taxe>();

            // Same as GetTaxes() plus a country filter: a quarantined row of any country is still
            // deleted, while Correct rows of other countries are just skipped.
            foreach (TClassTable ClassTmp in _GroupeTaxe.GetTables("taxe").A_Afficher)
            {
                if ((TypeQuarantaine)ClassTmp["quarantaine"] == TypeQuarantaine.Correct)
                {
                    if ((long)ClassTmp["no_pays"] == No_Pays)
                    {
                        List.Add(new Taxe(ClassTmp));
                    }
                }
                else
                {
                    ClassTmp.Delete();
                }
            }
            return List;
        }
        /// <summary>
        /// Taxeクラスを返す
        /// </summary>
        public List<Taxe> GetTaxes(string No_Pays)
        {
            // The string goes through Convert.ToInt64, so a non-numeric value throws
            // FormatException and null gives 0.
            return GetTaxes(Convert.ToInt64(No_Pays));
        }
        #endregion
        #region TauxTaxe
        /// <summary>
        /// TauxTaxeクラスを返す
        /// </summary>
        public List<TauxTaxe> GetTauxTaxes(MagicNumber MagicTaxe)
        {
            List<TauxTaxe> List = new List<TauxTaxe>();
            TClassTable Taxe = _GroupeTaxe.GetTables("taxe")[MagicTaxe];
            // Same quarantine rule as GetTaxes; each returned view also carries the parent taxe
            // row.
            foreach (TClassTable ClassTmp in Taxe.GetTables("tauxtaxe").A_Afficher)
            {
                if ((TypeQuarantaine)ClassTmp["quarantaine"] == TypeQuarantaine.Correct)
                {
                    List.Add(new TauxTaxe(Taxe, ClassTmp));
                }
                else
                {
                    ClassTmp.Delete();
                }
            }
            return List;
        }
        #endregion

        #region Ajout
        /// <summary>
        /// TableTaxeのAddNewTable()
        /// </summary>
        public MagicNumber AddTaxe(long No_Pays, TypeTaxe TypeTaxe)
        {
            TClassTables TaxeTables = _GroupeTaxe.GetTables("taxe");

            // A tax hidden by DeleteTaxe that has the same country and type is restored and its
            // MagicNumber returned, so repeated calls reuse one row instead of adding duplicates.
            foreach (TClassTable Taxe in TaxeTables)
            {
                if ((long)Taxe["no_pays"] == No_Pays && (TypeTaxe)Taxe["ordre"] == TypeTaxe)
                {
                    Taxe.Restore();
                    return Taxe.MagicNumber;
                }
            }
            // No match: a new row is created with the country and the type stored as an int.
            TClassTable T = TaxeTables.AddNewClassTable();
            T["no_pays"] = No_Pays;
            T["ordre"] = (int)TypeTaxe;
            return T.MagicNumber;
        }
        /// <summary>
        /// TableTaxeのAddNewTable()
        /// </summary>
        public MagicNumber AddTaxe(string No_Pays, TypeTaxe TypeTaxe)
        {
            // Same Convert.ToInt64 rule as GetTaxes(string).
            return AddTaxe(Convert.ToInt64(No_Pays), TypeTaxe);
        }
        /// <summary>
        /// TableTauxTaxeのAddNewTable()
        /// </summary>
        public MagicNumber AddTauxTaxe(MagicNumber MagicTaxe)
        {
            TClassTables ClassTauxTaxes = _GroupeTaxe.GetTables("taxe");
            // Adds a rate row with no date or rate; fill it with SetTauxTaxeDate and
            // SetTauxTaxeTaux.
            return _GroupeTaxe.GetTables("taxe")[MagicTaxe].GetTables("tauxtaxe").AddNewClassTable().MagicNumber;
        }
        /// <summary>
        /// TableTauxTaxeのAddNewTable(Date)
        /// </summary>
        public MagicNumber AddTauxTaxe(MagicNumber MagicTaxe, DateTime Date)
        {
            TClassTables ClassTauxTaxes = _GroupeTaxe.GetTables("taxe");
            TClassTables ClassTauxTaxe = _GroupeTaxe.GetTables("taxe")[MagicTaxe].GetTables("tauxtaxe");
            foreach (TClassTable ClassTmp in ClassTauxTaxe)
            {
                // A row matches on exact date equality, or when its date is null and Date is
                // DateTime.MinValue; the match is restored and returned, so two calls with one
                // date give the same row.
                if ((ClassTmp["date"] != null && (DateTime)ClassTmp["date"] == Date) || (ClassTmp["date"] == null && Date == DateTime.MinValue))
                {
                    ClassTmp.Restore();
                    return ClassTmp.MagicNumber;
                }
            }
            TClassTable TClass = ClassTauxTaxe.AddNewClassTable();
            // The date is stored as passed, time of day included, while SetTauxTaxeDate keeps only
            // the date part; a later call with the same day but another time will not match this
            // row.
            TClass["date"] = Date;
            return TClass.MagicNumber;
        }
        #endregion

        #region Delete
        /// <summary>
        /// テーブル内の指定したジャンルを表示しないようにします。<br />
        /// 再表示したい場合は[AddTaxe]。
        /// </summary>
        public void DeleteTaxe(MagicNumber MagicTaxe)
        {
            _GroupeTaxe.GetTables("taxe").Delete(MagicTaxe);
        }
        /// <summary>
        /// テーブル内の指定したジャンルの指定した数値を表示しないようにします。<br />
        /// 再表示したい場合は[AddTauxTaxe]。
        /// </summary>
        public void DeleteTauxTaxe(MagicNumber MagicTaxe, MagicNumber MagicTauxTaxe)
        {
            _GroupeTaxe.GetTables("taxe")[MagicTaxe].GetTables("tauxtaxe").Delete(MagicTauxTaxe);
        }
        #endregion

        /// <summary>
        /// 指定したテーブルの指定したジャンルの日付があるかを調べる
        /// </summary>
        public bool IsDate(MagicNumber MagicTaxe, MagicNumber MagicTauxTaxe)
        {
            Object Tmp = _GroupeTaxe.GetTables("taxe")[MagicTaxe].GetTables("tauxtaxe")[MagicTauxTaxe]["date"];

            // Returns true only for a set date: both null and DateTime.MinValue, the value
            // GetTauxTaxeDate returns for null, count as absent.
            if (Tmp == null || (DateTime)Tmp == DateTime.MinValue)
                return false;
            else
                return true;
        }
        #region Customer
        /// <summary>
        /// 指定したNo_Groupe_Taxeからすべての国の税率を取得する
        /// </summary>
        public static MetierGroupeTaxe LoadFromGroupeTaxe(RepGestionBase.ContexteMetier Contexte, string No_Groupe_Taxe)
        {
            long NoGroupeTaxe;
            // The TryParse result is ignored, so an unparseable or null number leaves 0 and the
            // query asks for no_groupe_taxe = 0.
            long.TryParse(No_Groupe_Taxe, out NoGroupeTaxe);
            MetierGroupeTaxe Tmp = new MetierGroupeTaxe();
			// The only filter is on groupe_taxe, so every tax and rate of the group is loaded; the
			// number is a long, so only digits reach the SQL text.
			Tmp.Load(Contexte, new ChampWhere[] { new ChampWhere("groupe_taxe", string.Format("{0} = {1}", "groupe_taxe.no_groupe_taxe", NoGroupeTaxe), "","") });
			return Tmp;
        }
        /// <summary>
        /// 指定したNo_Groupe_TaxeおよびNo_Paysおよび日付から税率を取得する
        /// </summary>
        public static MetierGroupeTaxe LoadFromGroupeTaxe(RepGestionBase.ContexteMetier Contexte, long No_Groupe_Taxe, long No_Pays, DateTime DateDeValiditer)
        {
            MetierGroupeTaxe Tmp = new MetierGroupeTaxe();
            // One filter per table level: the group, the taxes of the country, and rate rows whose
            // date_debut..date_fin window contains DateDeValiditer, formatted by FormatSQLDate and
            // quoted. The loaded tree then holds only the rates valid on that date.
            Tmp.Load(Contexte, new ChampWhere[] { 
                new ChampWhere("groupe_taxe", string.Format("{0} = {1}", "groupe_taxe.no_groupe_taxe", No_Groupe_Taxe),"",""), 
                new ChampWhere("taxe", string.Format("{0} = {1}",  "taxe.no_pays", No_Pays),"",""), 
                new ChampWhere("tauxtaxe", string.Format("{0} <= '{1}' AND {2} >= '{1}'",  "tauxtaxe.date_debut", RepCommon.StringSQL.FormatSQLDate(DateDeValiditer), "tauxtaxe.date_fin"),"","")});
            return Tmp;
        }
        /// <summary>
        /// 指定したNo_Groupe_TaxeおよびNo_Paysから現在適応の税率を取得する
        /// </summary>
        public static MetierGroupeTaxe LoadFromGroupeTaxe(RepGestionBase.ContexteMetier Contexte, string No_Groupe_Taxe, string No_Pays)
        {
            long NoGroupeTaxe;
            long NoPays;
            long.TryParse(No_Groupe_Taxe, out NoGroupeTaxe);
            long.TryParse(No_Pays, out NoPays);
            MetierGroupeTaxe Tmp = new MetierGroupeTaxe();
            // Filters on group and country only, so every rate row of that country's taxes is
            // loaded whatever its dates; both strings go through TryParse, which leaves 0 on
            // failure.
            Tmp.Load(Contexte, new ChampWhere[] { 
                new ChampWhere("groupe_taxe", string.Format("{0} = {1}", "groupe_taxe.no_groupe_taxe", NoGroupeTaxe),"",""), 
                new ChampWhere("taxe", string.Format("{0} = {1}",  "taxe.no_pays", NoPays),"","")});
            return Tmp;
        }
        #endregion

        #region 検証
        /// <summary>
        /// erreur dans les données.<br />
        /// 1 : 名前がありません。<br />
        /// 2 : バリティが空です。<br />
        /// 3 : TLR以外ではコードTVAを作成できません。<br />
        /// 4 : コードTva必要。<br />
        /// </summary>
        [ErreurAttribut(@"1 : Nom du groupe non défini
                         2 : Parité nulle
                         3 : Il est possible de créer de code TVA que sur le TLR
                         4 : Le code de tva est obligatoire")]
		public override List<int> ListCheckData(ContexteMetier ContexteMetier)
		{
			// Returns an empty list when the group passes every check; the codes match the
			// attribute above.
			List<int> ListErr = new List<int>();
                if (GetGroupeTaxeLibelle() == null || GetGroupeTaxeLibelle() == "")
                {
                    ListErr.Add(1);
                }

                //Possible for creation in TLR
                if (IsCreation() && !ContexteMetier.IsTLR)
                {
                    ListErr.Add(3);
                }

                // Tests for null before the int cast, so a missing code gives error 4 instead of
                // an exception; 0 counts as missing too.
                if(_GroupeTaxe["code_tva"]==null || (int)_GroupeTaxe["code_tva"]==0)
                    ListErr.Add(4);

			return ListErr;	
		}
        #endregion

        #region Excel
        /// <summary>
        /// 現在の日付とIdを基に、PVTTCからPVHTを計算します。
        /// </summary>
        public decimal CalculHT(long No_Pays, DateTime Date, decimal PVTTC, int Round)
        {
            // Uses the first Nouvelle-type tax for the country and its first rate row whose window
            // contains Date. For example, PVTTC 120 with taux 0.2 and Round 2 gives 120 / 1.2 =
            // 100.00. With no match the price comes back unchanged and unrounded.
            foreach (TClassTable Taxe in _GroupeTaxe.GetTables("taxe"))
            {
                if ((long)Taxe["no_pays"] == No_Pays && (TypeTaxe)Taxe["ordre"] == TypeTaxe.Nouvelle)
                {
                    foreach (TClassTable TauxTaxe in Taxe.GetTables("tauxtaxe"))
                    {
                        if ((DateTime)TauxTaxe["date_debut"] <= Date && (DateTime)TauxTaxe["date_fin"] >= Date)
                        {
                            return Math.Round(PVTTC / (1 + (decimal)TauxTaxe["taux"]), Round);
                        }
                    }
                }
            }
            return PVTTC;
        }
        /// <summary>
        /// 指定した税率を基に、PVTTCからPVHTを計算します。
        /// </summary>
        public decimal CalculHT(decimal PVTTC, decimal Taux, int Round)
        {
            // Example: PVTTC 10 with Taux 0.055 and Round 2 gives 10 / 1.055 = 9.4786…, rounded to
            // 9.48.
            return Math.Round(PVTTC / (1 + Taux), Round);
        }
        /// <summary>
        /// 現在の日付とIdを基に、PVHTからPVTTCを計算します。
        /// </summary>
        public decimal CalculTTC(long No_Pays, DateTime Date, decimal PVHT, int Round)
        {
            // Mirror of CalculHT by country: same tax and rate lookup, but multiplying instead of
            // dividing. For example, PVHT 100 with taux 0.2 and Round 2 gives 120.00, and with no
            // match PVHT comes back as given.
            foreach (TClassTable Taxe in _GroupeTaxe.GetTables("taxe"))
            {
                if ((long)Taxe["no_pays"] == No_Pays && (TypeTaxe)Taxe["ordre"] == TypeTaxe.Nouvelle)
                {
                    foreach (TClassTable TauxTaxe in Taxe.GetTables("tauxtaxe"))
                    {
                        if ((DateTime)TauxTaxe["date_debut"] <= Date && (DateTime)TauxTaxe["date_fin"] >= Date)
                        {
                            return Math.Round(PVHT * (1 + (decimal)TauxTaxe["taux"]), Round);
                        }
                    }
                }
            }
            return PVHT;
        }
        /// <summary>
        /// 指定した税率を基に、HTからTTCを計算します。
        /// </summary>
        public decimal CalculTTC(decimal PVHT, decimal Taux, int Round)
        {
            // Math.Round on decimal rounds midpoints to even, so 1.125 with Round 2 becomes 1.12.
            return Math.Round(PVHT * (1 + Taux), Round);
        }
        /// <summary>
        /// 現在の日付とIdを基に、連邦税率を適用します。
        /// </summary>
        public decimal CalculFederale(long No_Pays, DateTime Date, decimal PVTTC, int Round)
        {
            // Same lookup restricted to Federale-type taxes, applying the rate on top of PVTTC;
            // for example, 115 with taux 0.05 and Round 2 gives 120.75.
            foreach (TClassTable Taxe in _GroupeTaxe.GetTables("taxe"))
            {
                if ((long)Taxe["no_pays"] == No_Pays && (TypeTaxe)Taxe["ordre"] == TypeTaxe.Federale)
                {
                    foreach (TClassTable TauxTaxe in Taxe.GetTables("tauxtaxe"))
                    {
                        if ((DateTime)TauxTaxe["date_debut"] <= Date && (DateTime)TauxTaxe["date_fin"] >= Date)
                        {
                            return Math.Round(PVTTC * (1 + (decimal)TauxTaxe["taux"]), Round);
                        }
                    }
                }
            }
            return PVTTC;
        }
        /// <summary>
        /// 指定した税率を基に、連邦税率を適用します。
        /// </summary>
        public decimal CalculFederale(decimal PVTTC, decimal Taux, int Round)
        {
            // The rate is applied as the multiplier 1 + Taux, as in CalculTTC.
            return Math.Round(PVTTC * (1 + Taux), Round);
        }
        #endregion
    }
}
