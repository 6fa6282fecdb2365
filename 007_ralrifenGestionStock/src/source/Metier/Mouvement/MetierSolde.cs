/*
 * Edits a markdown plan made of a header row (soldeentete) with up to six markdowns and the day
 * counts between them, one dated row per store (soldemagasin), and per-article price rows
 * (soldeprix) holding a reduction fraction p1..p6 and a sale price pvs1..pvs6. LoadMagasins must
 * run first so that the load handler can attach each stored soldemagasin row to its store in
 * _DicNomMagasins. LoadModele or LoadCritMod then read a model's articles for the selected stores
 * and hang a linked price row under each store row. GetPrix wraps those rows into SoldePrix grid
 * lines whose setters go through SetSoldePrixPX or SetSoldePrixPVSX, which can cascade a value
 * into later periods. Before saving, all-zero price rows and unselected stores are deleted, and
 * the bulk Sauvegarde overloads run the same setters critmod by critmod inside one transaction.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GestionBase;
using Filters;

using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using RepCommon;
using RepMetier;
using TemplateObjet;
using TemplateObjet.API;
using logger;
using LoadResources;

#endregion

namespace norteRo.Metier.Mouvement
{
    /// <summary>
    /// The IOptionOArondi member is GetArrondi, which returns the same rounding object as
    /// GetSoldeEnteteTypeArrondi, so both read the value loaded from typearrondi or set by
    /// SetSoldeEnteteTypeArrondi.
    /// </summary>
    public class MetierSolde : CMetier, IOptionOArondi
    {
        #region Declarations

        /// <summary>
        /// One period length of the header, exposed as an editable object. It stores only its
        /// number; reading and writing go straight to GetSoldeEntetePeriode and
        /// SetSoldeEntetePeriode, so a write immediately recalculates the intermediate dates of
        /// every store row.
        /// </summary>
        public class Periode : IMetierData
        {
            #region ------ Declarations

            private MetierSolde _MetierSolde;
            private int _NPeriode;

            #endregion

            public int NPeriode
            {
                get { return _NPeriode; }
            }

            public int Valeur
            {
                // Both accessors throw when NPeriode is outside 1 to _MaxDemarque - 1 (1 to 5);
                // GetPeriodes only builds numbers 1 to ndemarque - 1, so its objects stay inside
                // that range.
                get { return _MetierSolde.GetSoldeEntetePeriode(_NPeriode); }
                set { _MetierSolde.SetSoldeEntetePeriode(_NPeriode, value); }
            }

            internal Periode(int NPeriode, MetierSolde MetierSolde)
            {
                _NPeriode = NPeriode;
                _MetierSolde = MetierSolde;
            }
        }

        /// <summary>
        /// Store data read once by LoadMagasins. SoldeMagasin stays null until the load handler or
        /// AddMagasin attaches the store's soldemagasin row, and the save handler can set it back
        /// to null for a row that was never saved.
        /// </summary>
        public class InfoMagasin : IMetierData
        {
            #region ------ Declarations


            #endregion
            /// <summary>
            /// The first four columns of the LoadMagasins query (code_magasin, nom, ville,
            /// t_nomsociete), kept raw and passed whole to ProcedureFormatage.PMagasin for display.
            /// </summary>
            public object[] Nom;
            public long No_Monnaies;
            /// <summary>
            /// Selection flag of the store in the plan. LoadMagasins sets it from the Creation
            /// argument, the load handler overwrites it with quarantaine == 0 for stores that
            /// already have a row, and SetMagasinCheck changes it afterwards.
            /// </summary>
            public bool ActifPlan;
            public TClassTable SoldeMagasin;
            public String Symbole = "";
        }

        /// <summary>
        /// Grid row for one store. Date getters read the store row directly and turn a null into
        /// DateTime.MinValue, the "no date" value that ListCheckData tests; only Date1 and DateFin
        /// have setters, and both go through MetierSolde so the dates in between are recomputed.
        /// The store's InfoMagasin.SoldeMagasin must be non-null, which GetMagasins ensures by
        /// calling AddMagasin first.
        /// </summary>
        public class SoldeMagasin : IMetierData
        {
            #region ------ Declarations

            private MetierSolde.InfoMagasin _InfoMagasin;
            private MetierSolde _MetierSolde;
            #endregion

            public DateTime Date1
            {
                get
                {
                    if (_InfoMagasin.SoldeMagasin["date1"] != null)
                    {
                        return (DateTime) _InfoMagasin.SoldeMagasin["date1"];
                    }

                    return DateTime.MinValue;
                }
                // SetSoldeMagasinDateDebut also moves date_fin up to the new start if it was
                // earlier, then recomputes date2 onward.
                set { _MetierSolde.SetSoldeMagasinDateDebut(MagicMagasin, value); }
            }

            /// <summary>
            /// Date2 to Date6 are filled only by _ReCalCulDate from date1 plus the header's period
            /// lengths, capped at date_fin, so they have no setters here.
            /// </summary>
            public DateTime Date2
            {
                get
                {
                    if (_InfoMagasin.SoldeMagasin["date2"] != null)
                    {
                        return (DateTime) _InfoMagasin.SoldeMagasin["date2"];
                    }

                    return DateTime.MinValue;
                }
            }

            public DateTime Date3
            {
                get
                {
                    if (_InfoMagasin.SoldeMagasin["date3"] != null)
                    {
                        return (DateTime) _InfoMagasin.SoldeMagasin["date3"];
                    }

                    return DateTime.MinValue;
                }
            }

            public DateTime Date4
            {
                get
                {
                    if (_InfoMagasin.SoldeMagasin["date4"] != null)
                    {
                        return (DateTime) _InfoMagasin.SoldeMagasin["date4"];
                    }

                    return DateTime.MinValue;
                }
            }

            public DateTime Date5
            {
                get
                {
                    if (_InfoMagasin.SoldeMagasin["date5"] != null)
                    {
                        return (DateTime) _InfoMagasin.SoldeMagasin["date5"];
                    }

                    return DateTime.MinValue;
                }
            }


            public DateTime Date6
            {
                get
                {
                    if (_InfoMagasin.SoldeMagasin["date6"] != null)
                    {
                        return (DateTime) _InfoMagasin.SoldeMagasin["date6"];
                    }

                    return DateTime.MinValue;
                }
            }

            public DateTime DateFin
            {
                get
                {
                    if (_InfoMagasin.SoldeMagasin["date_fin"] != null)
                    {
                        return (DateTime) _InfoMagasin.SoldeMagasin["date_fin"];
                    }

                    return DateTime.MinValue;
                }
                // SetSoldeMagasinDateFin pulls date1 back to the new end if it was later, then
                // recomputes the dates in between.
                set { _MetierSolde.SetSoldeMagasinDateFin(MagicMagasin, value); }
            }

            public object[] NomMagasin
            {
                get { return _InfoMagasin.Nom; }
            }

            /// <summary>
            /// Identifies the store row in _DicMagicMagasins and in the soldemagasin collection;
            /// every date setter and SelectMagasin use it as the lookup key.
            /// </summary>
            public MagicNumber MagicMagasin
            {
                get { return _InfoMagasin.SoldeMagasin.MagicNumber; }
            }

            public bool SelectMagasin
            {
                get { return _InfoMagasin.ActifPlan; }
                // SetMagasinCheck ignores a false value while only one store row is linked, so the
                // only store of a plan stays selected.
                set { _MetierSolde.SetMagasinCheck(_InfoMagasin.SoldeMagasin.MagicNumber, value); }
            }

            public MetierSolde.InfoMagasin InfoMagasin
            {
                get { return _InfoMagasin; }
            }

            internal SoldeMagasin(MetierSolde.InfoMagasin InfoMagasin, MetierSolde MetierSolde)
            {
                _InfoMagasin = InfoMagasin;
                _MetierSolde = MetierSolde;
            }
        }

        /// <summary>
        /// One grid line of prices that can stand for several articles at once, one soldeprix row
        /// each in ListMagic. The descriptive strings are computed once by the constructor from a
        /// _DonneeSolde. Reading P1..P6 or Pvs1..Pvs6 returns the value of the first row only;
        /// writing applies it to every row, cascades into later periods and marks the plan as
        /// edited through _IsSaisie.
        /// </summary>
        public class SoldePrix : IMetierData
        {
            private _DonneeSolde _DonneeSolde;
            private MetierSolde _MetierSolde;

            #region ------ Attributs

            private readonly string _Niveau1 = "";
            private readonly string _Niveau2 = "";
            private readonly string _Niveau3 = "";
            private readonly string _Niveau4 = "";
            private readonly string _Symbole = "";
            private readonly string _Magasin = "";
            /// <summary>
            /// Starts at int.MaxValue and ends as the smallest size order among the articles, or 0
            /// as soon as one article belongs to a critmod whose pm flag is false.
            /// </summary>
            private readonly int _MinOrdre = int.MaxValue;
            /// <summary>
            /// Overwritten for each article, so it keeps the pva of the last one; in grouped mode
            /// of GetPrix pva is part of the key, so all articles of the line share it.
            /// </summary>
            private readonly decimal _Pv;
            private readonly string _Taille = "";
            #endregion

            #region ---------- Proprietes Communes

            public string NomMagasin { get { return _Magasin; } }
            public string Symbole { get { return _Symbole; } }
            public string Niveau1 { get { return _Niveau1; } }
            public string Niveau2 { get { return _Niveau2; } }
            public string Niveau3 { get { return _Niveau3; } }
            public string Niveau4 { get { return _Niveau4; } }
            public string Taille { get { return _Taille; } }
            public int Ordre { get { return _MinOrdre; } }
            public decimal Pv { get { return _Pv; } }

            #endregion ---------- Proprietes Communes

            #region ---------- Proprietes Commentaire

            /// <summary>
            /// Setting passes Intelligent = true, so SetSoldePrixPVSX also pushes the price into
            /// periods 2 to 6, lowering them only where it is cheaper (Inferieur = true in the
            /// recursion).
            /// </summary>
            public decimal Pvs1
            {
                get { return _MetierSolde.GetSoldePrixPVSX(ListMagic, 1); }
                set
                {
                    _MetierSolde.SetSoldePrixPVSX(ListMagic, 1, value, true, true, false);
                    _MetierSolde._IsSaisie = true;
                }
            }

            public decimal Pvs2
            {
                get { return _MetierSolde.GetSoldePrixPVSX(ListMagic, 2); }
                set
                {
                    _MetierSolde.SetSoldePrixPVSX(ListMagic, 2, value, true, true, false);
                    _MetierSolde._IsSaisie = true;
                }
            }

            public decimal Pvs3
            {
                get { return _MetierSolde.GetSoldePrixPVSX(ListMagic, 3); }
                set
                {
                    _MetierSolde.SetSoldePrixPVSX(ListMagic, 3, value, true, true, false);
                    _MetierSolde._IsSaisie = true;
                }
            }

            public decimal Pvs4
            {
                get { return _MetierSolde.GetSoldePrixPVSX(ListMagic, 4); }
                set
                {
                    _MetierSolde.SetSoldePrixPVSX(ListMagic, 4, value, true, true, false);
                    _MetierSolde._IsSaisie = true;
                }
            }

            public decimal Pvs5
            {
                get { return _MetierSolde.GetSoldePrixPVSX(ListMagic, 5); }
                set
                {
                    _MetierSolde.SetSoldePrixPVSX(ListMagic, 5, value, true, true, false);
                    _MetierSolde._IsSaisie = true;
                }
            }

            public decimal Pvs6
            {
                get { return _MetierSolde.GetSoldePrixPVSX(ListMagic, 6); }
                set
                {
                    _MetierSolde.SetSoldePrixPVSX(ListMagic, 6, value, true, true, false);
                    _MetierSolde._IsSaisie = true;
                }
            }

            /// <summary>
            /// Index form of Pvs1..Pvs6; an index outside 1 to 6 throws from GetSoldePrixPVSX.
            /// </summary>
            public decimal GetPv(int Index)
            {
                return _MetierSolde.GetSoldePrixPVSX(ListMagic, Index);
            }

            public void SetPv(int Index, decimal value)
            {
                _MetierSolde.SetSoldePrixPVSX(ListMagic, Index, value, true, true, false);
                _MetierSolde._IsSaisie = true;
            }

            /// <summary>
            /// P values are reduction fractions of pva: SetSoldePrixPX derives the sale price as
            /// pva * (1 - P), so 0.25 on a pva of 80 gives 60 before rounding.
            /// </summary>
            public decimal GetP(int Index)
            {
                return _MetierSolde.GetSoldePrixPX(ListMagic, Index);
            }

            /// <summary>
            /// Same cascade as the P1..P6 setters, for any index 1 to 6.
            /// </summary>
            public void SetP(int Index, decimal value)
            {
                _MetierSolde.SetSoldePrixPX(ListMagic, Index, value, true, true, false);
                _MetierSolde._IsSaisie = true;
            }

            /// <summary>
            /// Setting recomputes the matching pvs with the plan's rounding and, through
            /// Intelligent = true, carries the fraction into later periods where it yields a lower
            /// price.
            /// </summary>
            public decimal P1
            {
                get { return _MetierSolde.GetSoldePrixPX(ListMagic, 1); }
                set
                {
                    _MetierSolde.SetSoldePrixPX(ListMagic, 1, value, true, true, false);
                    _MetierSolde._IsSaisie = true;
                }
            }

            public decimal P2
            {
                get { return _MetierSolde.GetSoldePrixPX(ListMagic, 2); }
                set
                {
                    _MetierSolde.SetSoldePrixPX(ListMagic, 2, value, true, true, false);
                    _MetierSolde._IsSaisie = true;
                }
            }

            public decimal P3
            {
                get { return _MetierSolde.GetSoldePrixPX(ListMagic, 3); }
                set
                {
                    _MetierSolde.SetSoldePrixPX(ListMagic, 3, value, true, true, false);
                    _MetierSolde._IsSaisie = true;
                }
            }

            public decimal P4
            {
                get { return _MetierSolde.GetSoldePrixPX(ListMagic, 4); }
                set
                {
                    _MetierSolde.SetSoldePrixPX(ListMagic, 4, value, true, true, false);
                    _MetierSolde._IsSaisie = true;
                }
            }

            public decimal P5
            {
                get { return _MetierSolde.GetSoldePrixPX(ListMagic, 5); }
                set
                {
                    _MetierSolde.SetSoldePrixPX(ListMagic, 5, value, true, true, false);
                    _MetierSolde._IsSaisie = true;
                }
            }

            public decimal P6
            {
                get { return _MetierSolde.GetSoldePrixPX(ListMagic, 6); }
                set
                {
                    _MetierSolde.SetSoldePrixPX(ListMagic, 6, value, true, true, false);
                    _MetierSolde._IsSaisie = true;
                }
            }

            #endregion ---------- Proprietes

            #region ---------- Proprietes Speciales

            /// <summary>
            /// Magic numbers of the soldeprix tables of the grouped articles, in ListArticle order;
            /// the getters read the first one and the setters write all of them.
            /// </summary>
            private List<MagicNumber> ListMagic = new List<MagicNumber>();

            #endregion ---------- Proprietes Speciales

            #region ---------- Constructeur

            /// <summary>
            /// Builds every display string of the line from the grouped critmods and articles;
            /// ParamsValues only feeds the store-name formatting.
            /// </summary>
            internal SoldePrix(MetierSolde._DonneeSolde DonneeSolde, MetierSolde MetierSolde, TemplateObjet.ParamsControl.IParamsValues ParamsValues)
            {
                _DonneeSolde = DonneeSolde;
                _MetierSolde = MetierSolde;

                HashSet<String> Hash_Niveau1 = new HashSet<String>();
                HashSet<String> Hash_Niveau2 = new HashSet<String>();
                HashSet<String> Hash_Niveau3 = new HashSet<String>();
                HashSet<String> Hash_Niveau4 = new HashSet<String>();
                HashSet<long> Hash_NoCritmodPm = new HashSet<long>();

                // Collects the distinct non-empty level labels after StylePrenom formatting, and
                // the numbers of the critmods whose pm flag is false.
                foreach (TClassTable Critmod in _DonneeSolde.HashCritmod)
                {
                    String Niveau1 = TemplateObjet.API.FormatString.StylePrenom((String)Critmod.GetTable("niveau1")["libelle"]);
                        if (!Hash_Niveau1.Contains(Niveau1) && !(Niveau1 == ""))
                            Hash_Niveau1.Add(Niveau1);
                    String Niveau2 = TemplateObjet.API.FormatString.StylePrenom((String)Critmod.GetTable("niveau2")["libelle"]);
                        if (!Hash_Niveau2.Contains(Niveau2) && !(Niveau2 == ""))
                            Hash_Niveau2.Add(Niveau2);
                    String Niveau3 = TemplateObjet.API.FormatString.StylePrenom((String)Critmod.GetTable("niveau3")["libelle"]);
                        if (!Hash_Niveau3.Contains(Niveau3) && !(Niveau3 == ""))
                            Hash_Niveau3.Add(Niveau3);
                    String Niveau4 = TemplateObjet.API.FormatString.StylePrenom((String)Critmod.GetTable("niveau4")["libelle"]);
                        if (!Hash_Niveau4.Contains(Niveau4) && !(Niveau4 == ""))
                            Hash_Niveau4.Add(Niveau4);
                        // Articles of a pm = false critmod are all shown under a single "Prix
                        // unique" size with order 0 instead of their own size.
                        if ((bool)Critmod["pm"] == false)
                            Hash_NoCritmodPm.Add((long)Critmod["no_critmod"]);
                }

                _Niveau1 = _FormatHash(Hash_Niveau1);
                _Niveau2 = _FormatHash(Hash_Niveau2);
                _Niveau3 = _FormatHash(Hash_Niveau3);
                _Niveau4 = _FormatHash(Hash_Niveau4);

                Dictionary<int, String> Hash_Taille = new Dictionary<int, string>();
                HashSet<long> Hash_Magasin = new HashSet<long>();


                foreach (TClassTable Article in _DonneeSolde.ListArticle)
                {
                    TClassTable LibTaille = Article.GetTable("libtaille");

                    // Worked case: articles with size orders 3 (label B) and 1 (label A) plus one
                    // article of a pm = false critmod give Hash_Taille {3: B, 1: A, 0: Prix
                    // unique}, _MinOrdre 0, and after sorting the keys the text "Prix unique, A,
                    // B".
                    if (Hash_NoCritmodPm.Contains((long)Article["no_critmod"]))
                    {
                        _MinOrdre = 0;
                        if (!Hash_Taille.ContainsKey(0))
                            Hash_Taille.Add(0, LoadPack.Translate("Prix unique"));
                    }
                    else
                    {
                        // Only the first label met for a given order is kept; size labels are
                        // shown in upper case.
                        int Ordre = (int)LibTaille["ordre"];
                        if (_MinOrdre > Ordre)
                            _MinOrdre = Ordre;
                        if (!Hash_Taille.ContainsKey(Ordre))
                            Hash_Taille.Add(Ordre, ((string)LibTaille["libelle"]).ToUpper());
                    }

                    long No_Magasin = (long)Article["no_magasin"];
                    if (!Hash_Magasin.Contains(No_Magasin))
                        Hash_Magasin.Add(No_Magasin);

                    _Pv = (decimal) Article["pva"];
                    // The magic number of the article's soldeprix table is what the setters later
                    // resolve through _ContexteCMetier.
                    ListMagic.Add(Article.GetTable("soldeprix").MagicNumber);
                }

                // Sizes are joined in ascending order value, not alphabetically as the levels and
                // stores are.
                List<int> TableOrdre = new List<int>();
                TableOrdre.AddRange(Hash_Taille.Keys);
                TableOrdre.Sort();
                List<string> de = new List<string>();
                foreach (int i in TableOrdre)
                    de.Add(Hash_Taille[i]);
                _Taille = _Format(de);

                HashSet<string> Hash_Magasins = new HashSet<string>();

                // Store names are formatted with the user's parameters, deduplicated and sorted;
                // _Symbole keeps the symbol of whichever store the loop visits last.
                foreach (long No_Magasin in Hash_Magasin)
                {
                    // Every article's no_magasin must be a key of _DicNomMagasins, otherwise this
                    // lookup throws.
                    MetierSolde.InfoMagasin InfoMagasin = MetierSolde._DicNomMagasins[No_Magasin];
                    _Symbole = InfoMagasin.Symbole;
                    string De = RepCommon.ProcedureFormatage.PMagasin(ParamsValues, null, InfoMagasin.Nom);
                    if (!Hash_Magasins.Contains(De))
                        Hash_Magasins.Add(De);
                }

                _Magasin = _FormatHash(Hash_Magasins);
            }

            /// <summary>
            /// Sorts with the default string comparer before joining, so level and store lists come
            /// out in alphabetical order.
            /// </summary>
            private string _FormatHash(HashSet<string> Hash)
            {
                List<string> TableOrdre = new List<string>();
                TableOrdre.AddRange(Hash);
                TableOrdre.Sort();
                return _Format(TableOrdre);
            }

            /// <summary>
            /// Joins with ", " but still writes the separator for an empty entry, so the list ("",
            /// "x") gives ", x".
            /// </summary>
            private string _Format(List<string> List)
            {
                bool Virgule = false;
                StringBuilder r = new StringBuilder();
                foreach (string De in List)
                {
                    if (Virgule)
                        r.Append(", ");
                    if (De != "")
                        r.Append(De);
                    Virgule = true;
                }

                return r.ToString();
            }

            #endregion ---------- Constructeur
        }

        /// <summary>
        /// Structure de données intermédiaire
        /// </summary>
        internal class _DonneeSolde
        {
            /// <summary>
            /// Grouping bucket filled by GetPrix or the retroactive Sauvegarde: HashCritmod holds
            /// each contributing critmod once, ListArticle every article of the group including
            /// those of several stores.
            /// </summary>
            public TClassTable Modele;
            public HashSet<TClassTable> HashCritmod = new HashSet<TClassTable>();
            public List<TClassTable> ListArticle = new List<TClassTable>();
        }

        #endregion -- Class

        #region ------ Definition

        /// <summary>
        /// Mapping of the header table: construction attaches the soldemagasin collection, makes
        /// quarantaine read-only and registers the read values through SetLecture for the listed
        /// columns.
        /// </summary>
        private class Ref_SoldeEntete : TRefTable
        {
            #region ---------- Constructeur

            public Ref_SoldeEntete() : base("soldeentete")
            {
                EvConstruction += (sender, e) =>
                {
                    new TClassTables(e.Parent, new Ref_SoldeMagasin());

                    e.Parent.Comportement.Force(TypeRW.ReadOnly, new[]
                    {
                        "quarantaine"
                    });
                    e.Parent.SetLecture("ndemarque", 1);
                    e.Parent.SetLecture("libelle", "");
                    e.Parent.SetLecture("code", "");
                    e.Parent.SetLecture("promotion", false);
                    e.Parent.SetLecture("magasin", true);
                    e.Parent.SetLecture("internet", true);
                    e.Parent.SetLecture("ndemarque", 1);
                    e.Parent.SetLecture("alldate", true);

                    // Registers 0 for periode1 to periode6; ListCheckData reports code 4 for any
                    // period up to ndemarque - 1 that is still 0 or less.
                    for (int i = 1; i <= 6; i++)
                    {
                        e.Parent.SetLecture("periode" + i, 0);
                    }
                };
            }

            #endregion ---------- Constructeur
        }

        /// <summary>
        /// A store row owns a writable collection of soldeprix rows, which _LoadPartiel refills for
        /// each model read.
        /// </summary>
        private class Ref_SoldeMagasin : TRefTable
        {
            #region ---------- Constructeur

            public Ref_SoldeMagasin() : base("soldemagasin")
            {
                EvConstruction += (sender, e) =>
                {
                    new TClassTables(e.Parent, new Ref_SoldePrix(TypeRW.Write));
                };
            }

            #endregion ---------- Constructeur
        }

        /// <summary>
        /// The same price mapping is used twice: TypeRW.Write under soldemagasin and
        /// TypeRW.ReadCopie under each article. It registers 0 through SetLecture for p1..p6,
        /// pvs1..pvs6 and quarantaine.
        /// </summary>
        private class Ref_SoldePrix : TRefTable
        {
            #region ---------- Constructeur

            public Ref_SoldePrix(TypeRW TypeRW) : base("soldeprix")
            {
                this.TypeRW = TypeRW;

                EvConstruction += (sender, e) =>
                {
                    e.Parent.SetLecture("p1", 0m);
                    e.Parent.SetLecture("p2", 0m);
                    e.Parent.SetLecture("p3", 0m);
                    e.Parent.SetLecture("p4", 0m);
                    e.Parent.SetLecture("p5", 0m);
                    e.Parent.SetLecture("p6", 0m);
                    e.Parent.SetLecture("pvs1", 0m);
                    e.Parent.SetLecture("pvs2", 0m);
                    e.Parent.SetLecture("pvs3", 0m);
                    e.Parent.SetLecture("pvs4", 0m);
                    e.Parent.SetLecture("pvs5", 0m);
                    e.Parent.SetLecture("pvs6", 0m);
                    e.Parent.SetLecture("quarantaine", 0);
                };
            }

            #endregion ---------- Constructeur
        }

        /// <summary>
        /// Article rows of the model tree, with one soldeprix read copy and one libtaille; every
        /// column is read-only except the five forced to ReadCopie, which are the ones the rest of
        /// this class reads.
        /// </summary>
        private class Ref_Article : TRefTable
        {
            #region ---------- Constructeur

            public Ref_Article() : base("article")
            {
                TypeRW = TypeRW.ReadCopie;

                EvConstruction += (sender, e) =>
                {
                    new TClassTable(e.Parent, new Ref_SoldePrix(TypeRW.ReadCopie));
                    new TClassTable(e.Parent, new Ref_LibTaille());

                    // ForceAll must run before Force, otherwise the listed columns would be
                    // switched back to ReadOnly.
                    e.Parent.Comportement.ForceAll(TypeRW.ReadOnly);
                    e.Parent.Comportement.Force(TypeRW.ReadCopie, "no_article", "no_critmod", "no_libtaille", "no_magasin", "pva");
                };
            }

            #endregion ---------- Constructeur
        }

        /// <summary>
        /// Size label of an article: only the number, the label and the order used by SoldePrix are
        /// copied.
        /// </summary>
        private class Ref_LibTaille : TRefTable
        {
            #region ---------- Constructeur

            public Ref_LibTaille() : base("libtaille")
            {
                TypeRW = TypeRW.ReadCopie;

                EvConstruction += (sender, e) =>
                {
                    e.Parent.Comportement.ForceAll(TypeRW.ReadOnly);
                    e.Parent.Comportement.Force(TypeRW.ReadCopie, "no_libtaille", "libelle", "ordre");
                };
            }

            #endregion ---------- Constructeur
        }

        /// <summary>
        /// Critmod rows with their articles and the four level tables whose labels SoldePrix reads;
        /// pm decides whether sizes are priced separately in GetPrix.
        /// </summary>
        private class Ref_Critmod : TRefTable
        {
            #region ---------- Constructeur

            public Ref_Critmod() : base("critmod")
            {
                TypeRW = TypeRW.ReadCopie;

                EvConstruction += (sender, e) =>
                {
                    new TClassTables(e.Parent, new Ref_Article());
                    new TClassTable(e.Parent, new Ref_Niveau(1));
                    new TClassTable(e.Parent, new Ref_Niveau(2));
                    new TClassTable(e.Parent, new Ref_Niveau(3));
                    new TClassTable(e.Parent, new Ref_Niveau(4));

                    e.Parent.Comportement.ForceAll(TypeRW.ReadOnly);
                    e.Parent.Comportement.Force(TypeRW.ReadCopie, "no_critmod", "no_modele", "pm", "no_niveau1", "no_niveau2", "no_niveau3", "no_niveau4");
                };
            }

            #endregion ---------- Constructeur
        }

        /// <summary>
        /// Generic mapping for niveau1 to niveau4; the table name and the id column both come from
        /// x, which the lambda uses directly.
        /// </summary>
        private class Ref_Niveau : TRefTable
        {
            #region ------ Declarations

            private int _X;
            #endregion

            #region ---------- Constructeur

            public Ref_Niveau(int x) : base("niveau" + x)
            {
                _X = x;
                TypeRW = TypeRW.ReadCopie;

                EvConstruction += (sender, e) =>
                {
					e.Parent.Comportement.ForceAll(TypeRW.ReadOnly);
					e.Parent.Comportement.Force(TypeRW.ReadCopie, "no_niveau" + x, "libelle");
                };
            }

            #endregion ---------- Constructeur
        }

        /// <summary>
        /// Root of the tree read by _LoadPartiel: modele, then critmod, then article with soldeprix
        /// and libtaille. unite, tailleenachat and tailleenvente feed the metric conversion in
        /// SetSoldePrixPX.
        /// </summary>
        private class Ref_Modele : TRefTable
        {
            #region ---------- Constructeur

            public Ref_Modele() : base("modele")
            {
                TypeRW = TypeRW.ReadCopie;

                EvConstruction += (sender, e) =>
                {
                    new TClassTables(e.Parent, new Ref_Critmod());

                    e.Parent.Comportement.ForceAll(TypeRW.ReadOnly);
                    e.Parent.Comportement.Force(TypeRW.ReadCopie, "no_modele", "unite", "tailleenachat", "tailleenvente");
                };
            }

            #endregion ---------- Constructeur
        }

        #endregion
        #region ------ Declarations


        #endregion
        /// <summary>
        /// Highest number of markdowns; period lengths go from 1 to _MaxDemarque - 1 because they
        /// are the gaps between markdowns.
        /// </summary>
        public const int _MaxDemarque = 6;

        #region ------ Attributs

        /// <summary>
        /// Every store the user may use, keyed by no_magasin and filled only by LoadMagasins;
        /// AddMagasin refuses any other number.
        /// </summary>
        private readonly Dictionary<long, InfoMagasin> _DicNomMagasins = new Dictionary<long, InfoMagasin>();

        /// <summary>
        /// The same InfoMagasin objects, keyed by the MagicNumber of their soldemagasin row; filled
        /// by the load handler and AddMagasin, and used by the MagicNumber overloads of
        /// GetMagasinCheck and SetMagasinCheck.
        /// </summary>
        private readonly Dictionary<MagicNumber, InfoMagasin> _DicMagicMagasins = new Dictionary<MagicNumber,InfoMagasin>();
       

        /// <summary>
        /// no_article, la class TClassTable à pour clef article
        /// </summary>
        private Dictionary<long, TClassTable> _DicArticle;

        /// <summary>
        /// Entete de la class
        /// </summary>
        private TClassTable _SoldeEntete;

        /// <summary>
        /// Class modèle en cours
        /// </summary>
        private TClassTable _ModeleEnCours;

        /// <summary>
        /// User parameters giving TailleDecimal for rounding and the store-name formatting; null
        /// when the plan comes from the parameterless CreateSolde.
        /// </summary>
        private readonly TemplateObjet.ParamsControl.IParamsValues _ParamsValues;

        /// <summary>
        /// Set by every SoldePrix setter and cleared whenever a model is loaded or cleared, so it
        /// reports manual price edits on the current model.
        /// </summary>
        private bool _IsSaisie;

        /// <summary>
        /// True after LoadCritMod and false after LoadModele, telling callers whether the current
        /// model was reduced to one critmod.
        /// </summary>
        private bool _IsCriTMod;

        #endregion

        #region ------ Evenements

        /// <summary>
        /// EvChangedNDemarque fires after a load and after a change of ndemarque; EvChangedModele
        /// fires after a model is read or cleared.
        /// </summary>
        public event EventHandler EvChangedNDemarque;
        public event EventHandler EvChangedModele;

        #endregion

        #region ---------- Constructeur

		/// <summary>
		/// The two handlers registered here tie the store dictionaries to the rows: one runs after
		/// a load, the other before a save.
		/// </summary>
		protected internal MetierSolde(TemplateObjet.ParamsControl.IParamsValues ParamsValues)
        {
			_ParamsValues = ParamsValues;
            TransactionClient = true;
            RepPriorities = RepCommon.Constantes.RepPriorities.Modere;

            // --------------------------------------------------------------------------
            // --- On charge les class des magasins
            EvApresLoad += (sender, e) =>
            {
                // Attaches each loaded store row to its InfoMagasin. Rows of stores missing from
                // _DicNomMagasins (quarantined, outside segmentation or filtered) are left as they
                // are, and a loaded row in quarantine marks its store as unselected.
                TClassTables SoldeMagasins = _SoldeEntete.GetTables("soldemagasin");
                lock (SoldeMagasins)
                {
                    foreach (TClassTable SoldeMagasin in SoldeMagasins)
                    {
                        long No_Magasin = (long) SoldeMagasin["no_magasin"];
                        if (_DicNomMagasins.ContainsKey(No_Magasin))
                        {
                            _DicNomMagasins[No_Magasin].SoldeMagasin = SoldeMagasin;
                            _DicNomMagasins[No_Magasin].ActifPlan = (int) SoldeMagasin["quarantaine"] == 0;
                            _DicMagicMagasins.Add(SoldeMagasin.MagicNumber, _DicNomMagasins[No_Magasin]);
                        }
                    }
                }

                // Gestion du type d'arrondi
                try
                {
                    // The rounding rule is stored as XML in typearrondi; a null column or any
                    // parsing error falls back to an empty rule rather than failing the load.
                    if (_SoldeEntete["typearrondi"] != null)
                    {
                        _Arrondi = TemplateObjet.SerializableXml<TemplateObjet.ParamsControl.TypeParametre.Arrondi>.LoadFromXML((string)_SoldeEntete["typearrondi"]);
                    }
                    else
                    {
                        _Arrondi = TemplateObjet.ParamsControl.TypeParametre.Arrondi.Empty();
                    }
                }
                catch
                {
                    _Arrondi = TemplateObjet.ParamsControl.TypeParametre.Arrondi.Empty();
                }

                // fin

                if (EvChangedNDemarque != null)
                    EvChangedNDemarque(this, EventArgs.Empty);
            };

            // --------------------------------------------------------------------------
            // --- On quarantaine les magasins qui ne servent pas
            EvAvantSauvegarde += (sender, e) =>
            {
                // Active stores: the store row is restored, a new price row with every p at 0 is
                // dropped, an existing one with every p at 0 is deleted, and any other is
                // restored. Inactive stores: the row is deleted, and if it was never saved it is
                // removed from the collection instead.
                foreach (InfoMagasin InfoMagasin in _DicNomMagasins.Values)
                {
                    if (InfoMagasin.ActifPlan)
                    {
                        InfoMagasin.SoldeMagasin.Restore();
                        foreach (TClassTable SoldePrix in (TClassTables)InfoMagasin.SoldeMagasin.GetTables("soldeprix"))
                        {
                            if (SoldePrix.IsCreation)
                            {
                                if ((decimal)SoldePrix["p1"] == 0 &&
                                    (decimal)SoldePrix["p2"] == 0 &&
                                    (decimal)SoldePrix["p3"] == 0 &&
                                    (decimal)SoldePrix["p4"] == 0 &&
                                    (decimal)SoldePrix["p5"] == 0 &&
                                    (decimal)SoldePrix["p6"] == 0) // Pas de prit créer rien a faire
                                    SoldePrix.Delete();
                            }
                            else
                            {
                                if ((decimal)SoldePrix["p1"] == 0 &&
                                    (decimal)SoldePrix["p2"] == 0 &&
                                    (decimal)SoldePrix["p3"] == 0 &&
                                    (decimal)SoldePrix["p4"] == 0 &&
                                    (decimal)SoldePrix["p5"] == 0 &&
                                    (decimal)SoldePrix["p6"] == 0) // Plus de prit supprimer
                                    SoldePrix.Delete();
                                else
                                    SoldePrix.Restore(); // Reutilisation réactive
                            }
                        }
                    }
                    else
                    {
                        InfoMagasin.SoldeMagasin.Delete();
                        if (InfoMagasin.SoldeMagasin.IsCreation)
                        {
                            // Pas besoin de le sauvegarder
                            ((TClassTables)_SoldeEntete.GetTables("soldemagasin")).Remove(InfoMagasin.SoldeMagasin);
                            // With SoldeMagasin back to null, a later AddMagasin creates a fresh
                            // row for this store.
                            InfoMagasin.SoldeMagasin = null;
                        }
                    }
                }

                // Rajouter le type d'arrondi dans la base
                _SoldeEntete["typearrondi"] = _Arrondi.ToXml();
                // fin
            };
        }

        /// <summary>
        /// The header row is the only root until _LoadPartiel sets ClassTables to the header plus
        /// the model.
        /// </summary>
        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            _SoldeEntete = new TClassTable(Parent, new Ref_SoldeEntete(), ContexteCMetier);
            
            return new[] { _SoldeEntete};
        }

        #endregion ---------- Constructeur

        #region ------ Proprietes

		/// <summary>
		/// Rounding used by SetSoldePrixPX when a fraction is turned into a sale price; replaced on
		/// load and by SetSoldeEnteteTypeArrondi, saved before each save.
		/// </summary>
		TemplateObjet.ParamsControl.TypeParametre.Arrondi _Arrondi = TemplateObjet.ParamsControl.TypeParametre.Arrondi.Empty();
		public TemplateObjet.ParamsControl.TypeParametre.Arrondi GetSoldeEnteteTypeArrondi()
		{
			return _Arrondi;
		}

        /// <summary>
        /// Returns 0 while the header has no number yet; GetSoldeEnteteNoSoldeEntete gives the same
        /// result.
        /// </summary>
        public long GetSoldeEnteteNo_SoldeEntete()
        {
            if (_SoldeEntete["no_soldeentete"] != null)
                return (long)_SoldeEntete["no_soldeentete"];

            return 0;
        }

		public int GetSoldeEnteteNDemarque()
        {
            return (int)_SoldeEntete["ndemarque"];
        }

		public string GetSoldeEnteteLibelle()
        {
            return (string)_SoldeEntete["libelle"];
        }

		public bool GetSoldeEnteteMagasin()
        {
            return (bool)_SoldeEntete["magasin"];
        }

		public bool GetSoldeEnteteInternet()
        {
            return (bool)_SoldeEntete["internet"];
        }

		public bool GetSoldeEntetePromotion()
        {
            return (bool)_SoldeEntete["promotion"];
        }

		public string GetSoldeEnteteCode()
        {
            return (string)_SoldeEntete["code"];
        }

		/// <summary>
		/// Valid numbers are 1 to 5; any other throws instead of returning a default.
		/// </summary>
		public int GetSoldeEntetePeriode(int NPeriode)
        {
            if (NPeriode >= 1 && NPeriode < _MaxDemarque)
                return (int)_SoldeEntete["periode" + NPeriode];
            throw new UEG_Exception(16777378, new object[]
            {
                LoadPack.StringFormat("Le nombre de période doit être comprise entre 1 et {0}", _MaxDemarque - 1)
            });
        }

		/// <summary>
		/// Unlike the SoldeMagasin view, a null date here fails on unboxing, and an unknown
		/// MagicMagasin fails on the collection lookup.
		/// </summary>
		public DateTime GetSoldeMagasinDateDebut(MagicNumber MagicMagasin)
        {
            return (DateTime)((TClassTables)_SoldeEntete.GetTables("soldemagasin"))[MagicMagasin]["date1"];
        }

		public DateTime GetSoldeMagasinDateFin(MagicNumber MagicMagasin)
        {
            return (DateTime)((TClassTables)_SoldeEntete.GetTables("soldemagasin"))[MagicMagasin]["date_fin"];
        }

        /// <summary>
        /// Throws when the store has no linked row yet; the long overload works as soon as
        /// LoadMagasins has run.
        /// </summary>
        public bool GetMagasinCheck(MagicNumber MagicMagasin)
        {
            return _DicMagicMagasins[MagicMagasin].ActifPlan;
        }

        public bool GetMagasinCheck(long no_magasin)
        {
            return _DicNomMagasins[no_magasin].ActifPlan;
        }

		public bool GetEnteteSoldeAllDate()
        {
            return (bool)_SoldeEntete["alldate"];
        }

		/// <summary>
		/// A missing header date is reported as today, and the time part is always dropped.
		/// </summary>
		public DateTime GetEnteteSoldeDateDebut()
        {
            object Date = _SoldeEntete["date_debut"];
            if (Date == null)
                return DateTime.Now.Date;
            return ((DateTime)Date).Date;
        }

		public DateTime GetEnteteSoldeDateFin()
        {
            object Date = _SoldeEntete["date_fin"];
            if (Date == null)
                return DateTime.Now.Date;
            return ((DateTime)Date).Date;
        }

		/// <summary>
		/// Returns the pvs of the first row in the list and ignores the others; a null value or an
		/// empty list gives 0, and a period outside 1 to 6 throws.
		/// </summary>
		public decimal GetSoldePrixPVSX(List<MagicNumber> MagicSoldePrix, int NPeriode)
        {
            if (NPeriode >= 1 && NPeriode <= 6)
            {
                string PVS = "pvs" + NPeriode;

                foreach (MagicNumber MagicNumber in MagicSoldePrix)
                {
                    object oPVS = _ContexteCMetier.GetClassTable(MagicNumber)[PVS];
                    if (oPVS != null)
                        return (decimal)oPVS;
                    return 0;
                }
                return 0;
            }
            throw new UEG_Exception(16777378, new object[]
            {
                LoadPack.StringFormat("La période doit être comprise entre 1 et {0}", 6)
            });
        }

		public decimal GetSoldePrixPX(List<MagicNumber> MagicSoldePrix, int NPeriode)
        {
            if (NPeriode >= 1 && NPeriode <= 6)
            {
                string P = "p" + NPeriode;

                foreach (MagicNumber MagicNumber in MagicSoldePrix)
                {
                    object oP = _ContexteCMetier.GetClassTable(MagicNumber)[P];
                    if (oP != null)
                        return (decimal)oP;
                    return 0;
                }
                return 0;
            }
            throw new UEG_Exception(16777378, new object[]
            {
                LoadPack.StringFormat("La période doit être comprise entre 1 et {0}", 6)
            });
        }

		public long GetSoldeEnteteNoSoldeEntete()
        {
            if (_SoldeEntete["no_soldeentete"] != null)
                return (long)_SoldeEntete["no_soldeentete"];

            return 0;
        }

		/// <summary>
		/// Without a loaded model the unit is Pied, which makes SetSoldePrixPX skip the metric
		/// conversion.
		/// </summary>
		public SystemeMetrique GetModeleSystemeMetrique()
        {
            if (_ModeleEnCours != null)
                return (SystemeMetrique)_ModeleEnCours["unite"];
            else
                return SystemeMetrique.Pied;
        }

		/// <summary>
		/// Both size getters return 1 without a model and are read under MutexRead.
		/// </summary>
		public int GetModeleTailleEnAchat()
        {
            lock (MutexRead)
            {
                if (_ModeleEnCours != null)
                    return (int) _ModeleEnCours["tailleenachat"];

                return 1;
            }
        }

		public int GetModeleTailleEnVente()
        {
            lock (MutexRead)
            {
                if (_ModeleEnCours != null)
                    return (int) _ModeleEnCours["tailleenvente"];

                return 1;
            }
        }

        #endregion ------ Proprietes

        #region ------ Methodes public

		/// <summary>
		/// Does nothing when the value is unchanged; when switched on, _ForceDateMagasin copies the
		/// header dates onto every store row.
		/// </summary>
		public void SetEnteteSoldeAllDate(bool alldate)
        {
            if ((bool)_SoldeEntete["alldate"] != alldate)
            {
                _SoldeEntete["alldate"] = alldate;
                _ForceDateMagasin();
            }
        }

		/// <summary>
		/// Keeps date_debut &lt;= date_fin by moving the end: with the end on day 10, a new start
		/// on day 15 moves the end to day 15 too.
		/// </summary>
		public void SetEnteteSoldeDateDebut(DateTime Date_Debut)
        {
            if (_SoldeEntete["date_debut"] == null || (DateTime)_SoldeEntete["date_debut"] != Date_Debut)
            {
                _SoldeEntete["date_debut"] = Date_Debut;
                if (_SoldeEntete["date_fin"] != null && (DateTime) _SoldeEntete["date_fin"] < Date_Debut)
                    _SoldeEntete["date_fin"] = Date_Debut;

                _ForceDateMagasin();
            }
        }

		/// <summary>
		/// Mirror of SetEnteteSoldeDateDebut: an end before the current start pulls the start back
		/// to it.
		/// </summary>
		public void SetEnteteSoldeDateFin(DateTime Date_Fin)
        {
            if (_SoldeEntete["date_fin"] == null || (DateTime)_SoldeEntete["date_fin"] != Date_Fin)
            {
                _SoldeEntete["date_fin"] = Date_Fin;
                if (_SoldeEntete["date_debut"] != null && (DateTime) _SoldeEntete["date_debut"] > Date_Fin)
                    _SoldeEntete["date_debut"] = Date_Fin;

                _ForceDateMagasin();
            }
        }

		public void SetSoldeEnteteTypeArrondi(TemplateObjet.ParamsControl.TypeParametre.Arrondi TypeArrondi)
		{
			_Arrondi = TypeArrondi;
		}

		/// <summary>
		/// Accepts 1 to 6; a change recalculates every store's dates for the new count and notifies
		/// listeners, an unchanged value does neither.
		/// </summary>
		public void SetSoldeEnteteNDemarque(int NDemarque)
        {
            if (NDemarque >= 1 && NDemarque <= _MaxDemarque)
            {
                if ((int)_SoldeEntete["ndemarque"] != NDemarque)
                {
                    _SoldeEntete["ndemarque"] = NDemarque;
                    _ReCalCulDate();
                    if (EvChangedNDemarque != null)
                        EvChangedNDemarque(this, EventArgs.Empty);
                }
            }
            else
            {
                throw new UEG_Exception(16777378, new object[]
                {
                    LoadPack.StringFormat("Le nombre de démarque doit être comprise entre 1 et {0}", 6)
                });
            }
        }

		/// <summary>
		/// Stored trimmed and lower-cased; a null argument throws. ListCheckData reports code 1 for
		/// an empty label.
		/// </summary>
		public void SetSoldeEnteteLibelle(string Libelle)
        {
            _SoldeEntete["libelle"] = Libelle.Trim().ToLower();
        }

		public void SetSoldeEnteteMagasin(bool Magasin)
        {
            _SoldeEntete["magasin"] = Magasin;
        }

		public void SetSoldeEnteteInternet(bool Internet)
        {
            _SoldeEntete["internet"] = Internet;
        }

		public void SetSoldeEntetePromotion(bool Promotion)
        {
            _SoldeEntete["promotion"] = Promotion;
        }

		public void SetSoldeEnteteCode(string Code)
        {
            _SoldeEntete["code"] = Code.Trim().ToLower();
        }

		/// <summary>
		/// A change of one period length shifts the later dates of every store row; numbers outside
		/// 1 to 5 throw.
		/// </summary>
		public void SetSoldeEntetePeriode(int NPeriode, int Periode)
        {
            if (NPeriode >= 1 && NPeriode < _MaxDemarque)
            {
                if ((int) _SoldeEntete["periode" + NPeriode] != Periode)
                {
                    _SoldeEntete["periode" + NPeriode] = Periode;
                    _ReCalCulDate();
                }
            }
            else
            {
                throw new UEG_Exception(16777378, new object[]
                {
                    LoadPack.StringFormat("Le nombre de période doit être comprise entre 1 et {0}", _MaxDemarque - 1)
                });
            }
        }

		/// <summary>
		/// Sets only this store's start, even when alldate is on; an end that falls before it is
		/// moved up to it.
		/// </summary>
		public void SetSoldeMagasinDateDebut(MagicNumber MagicMagasin, DateTime DateDebut)
        {
            TClassTable SoldeMagasin = ((TClassTables)_SoldeEntete.GetTables("soldemagasin"))[MagicMagasin];
            SoldeMagasin["date1"] = DateDebut;
            if (SoldeMagasin["date_fin"] != null && (DateTime) SoldeMagasin["date_fin"] < DateDebut)
                SoldeMagasin["date_fin"] = DateDebut;

            _ReCalCulDate(SoldeMagasin);
        }

		public void SetSoldeMagasinDateFin(MagicNumber MagicMagasin, DateTime DateFin)
        {
            TClassTable SoldeMagasin = ((TClassTables) _SoldeEntete.GetTables("soldemagasin"))[MagicMagasin];
            SoldeMagasin["date_fin"] = DateFin;
            if (SoldeMagasin["date1"] != null && (DateTime) SoldeMagasin["date1"] > DateFin)
                SoldeMagasin["date1"] = DateFin;

            _ReCalCulDate(SoldeMagasin);
        }

        /// <summary>
        /// While one store row or fewer is linked the store is forced to selected, whatever Check
        /// says; an unknown key throws.
        /// </summary>
        public void SetMagasinCheck(MagicNumber MagicMagasin, bool Check)
        {
            if (_DicMagicMagasins.Count > 1)
                _DicMagicMagasins[MagicMagasin].ActifPlan = Check;
            else
                _DicMagicMagasins[MagicMagasin].ActifPlan = true;
        }

        public void SetMagasinCheck(long no_magasin, bool Check)
        {
            if (_DicNomMagasins.Count > 1)
                _DicNomMagasins[no_magasin].ActifPlan = Check;
            else
                _DicNomMagasins[no_magasin].ActifPlan = true;
        }

        /// <summary>
        /// Recalculates every store row; called after changes to ndemarque or to a period length.
        /// </summary>
        private void _ReCalCulDate()
        {
            TClassTables SoldeMagasins = _SoldeEntete.GetTables("soldemagasin");
            if (SoldeMagasins != null)
            {
                foreach (TClassTable SoldeMagasin in SoldeMagasins)
                {
                    _ReCalCulDate(SoldeMagasin);
                }
            }
        }

        /// <summary>
        /// Only acts when alldate is on: each store row gets the header start and end, with today
        /// for a missing one, and then its intermediate dates.
        /// </summary>
        private void _ForceDateMagasin()
        {
            if (GetEnteteSoldeAllDate())
            {
                TClassTables SoldeMagasins = _SoldeEntete.GetTables("soldemagasin");

                if (SoldeMagasins != null)
                {
                    foreach (TClassTable SoldeMagasin in SoldeMagasins)
                    {
                        SoldeMagasin["date1"] = GetEnteteSoldeDateDebut();
                        SoldeMagasin["date_fin"] = GetEnteteSoldeDateFin();
                        _ReCalCulDate(SoldeMagasin);
                    }
                }
            }
        }

        /// <summary>
        /// Sets date2..dateN from date1 plus each period length, never past date_fin, and clears
        /// the dates above ndemarque. Example with ndemarque 3, periode1 7, periode2 10, date1 day
        /// D and date_fin day D+12: date2 is D+7, date3 is D+17 capped to D+12, date4 to date6 are
        /// null.
        /// </summary>
        private void _ReCalCulDate(TClassTable SoldeMagasin)
        {
            if (SoldeMagasin["date1"] != null
                && SoldeMagasin["date_fin"] != null
                && (DateTime)SoldeMagasin["date1"] <= (DateTime)SoldeMagasin["date_fin"]
                && _SoldeEntete["ndemarque"] != null)
            {
                int NDemarque = (int)_SoldeEntete["ndemarque"];
                DateTime d = (DateTime) SoldeMagasin["date1"];
                for (int i = 1; i < NDemarque; i++)
                {
                    int Nb = (int)_SoldeEntete["periode" + i];
                    d = d.AddDays(Nb);
                    if (d > (DateTime)SoldeMagasin["date_fin"])
                        d = (DateTime)SoldeMagasin["date_fin"];
                    SoldeMagasin["date" + (i + 1)] = d;
                }
                for (int i = NDemarque + 1; i <= _MaxDemarque; i++)
                {
                    SoldeMagasin["date" + i] = null;
                }
            }
            else
            {
                // When date1 or date_fin is missing, or the start is after the end, the derived
                // dates up to ndemarque are cleared rather than left stale.
                for (int i = 2; i <= (int)_SoldeEntete["ndemarque"]; i++)
                {
                    SoldeMagasin["date" + i] = null;
                }
            }
        }

		/// <summary>
		/// Writes one period's sale price into each row and derives the fraction p. Use = false
		/// only fills a null pvs with pva and p with 0; PVS = 0 clears the period and deletes the
		/// row once all six p are 0. Then, when Intelligent is set or this period is the last
		/// markdown, the same price goes on to the next period with Inferieur = true, up to period
		/// 6.
		/// </summary>
		public void SetSoldePrixPVSX(List<MagicNumber> MagicSoldePrix, int NPeriode, decimal PVS, bool Intelligent, bool Use = true, bool Inferieur = false)
        {
            if (NPeriode >= 1 && NPeriode <= 6)
            {
                string sPVS = "pvs" + NPeriode;
                string sP = "p" + NPeriode;
                foreach (MagicNumber MagicSoldePrix_iteration in MagicSoldePrix)
                {
                    TClassTable SoldePrix = _ContexteCMetier.GetClassTable(MagicSoldePrix_iteration);
                    if (Use)
                    {
                        if (PVS == 0)
                        {
                            SoldePrix[sPVS] = (decimal) 0;
                            SoldePrix[sP] = (decimal) 0;

                            if ((decimal)SoldePrix["p1"] == 0 &&
                                (decimal)SoldePrix["p2"] == 0 &&
                                (decimal)SoldePrix["p3"] == 0 &&
                                (decimal)SoldePrix["p4"] == 0 &&
                                (decimal)SoldePrix["p5"] == 0 &&
                                (decimal)SoldePrix["p6"] == 0)
                                SoldePrix.Delete();
                        }
                        else
                        {
                            // The reference price is the pva of the row's parent article; the
                            // fraction below is measured against it.
                            decimal PVA = (decimal) SoldePrix.Parent["pva"];
                            object A = SoldePrix[sPVS];

                            // Write when nothing is stored, or when the value differs and either
                            // Inferieur is off, the new price is lower, or the stored price is 0.
                            // Example in a cascade: a stored 38 becomes 35, but a stored 30 stays.
                            if (A == null || Convert.ToDecimal(A) != PVS && (!Inferieur || PVS < Convert.ToDecimal(A) || Convert.ToDecimal(A) == 0)) // Force a l'écriture
                            {
                                SoldePrix[sPVS] = PVS;
                                // Example: pva 50 and PVS 35 give p = round(1 - 0.7, 4) = 0.3; a
                                // pva of 0 gives 1 so there is no division by zero.
                                SoldePrix[sP] = PVA != 0 ? Math.Round(1 - PVS/PVA, 4) : 1;
                            }
                            // Restores the row even when nothing was written, which undoes an
                            // earlier Delete on a row that has a price again.
                            SoldePrix.Restore();
                        }
                    }
                    else // On évite l'ecriture !
                    {
                        if (SoldePrix[sPVS] == null)
                        {
                            decimal PVA = (decimal)SoldePrix.Parent["pva"];
                            SoldePrix[sPVS] = PVA;
                            SoldePrix[sP] = (decimal)0;
                        }
                    }
                }

                // The recursion always passes Use = true and Inferieur = true, so a cascade only
                // lowers the later periods; a 0 price also cascades and clears them.
                if ((Intelligent || NPeriode == GetSoldeEnteteNDemarque()) && NPeriode + 1 <= 6)
                {
                    SetSoldePrixPVSX(MagicSoldePrix, NPeriode + 1, PVS, Intelligent, true, true);
                }
            }
            else
            {
                throw new UEG_Exception(16777378, new object[]
                {
                    LoadPack.StringFormat("La de période doit être comprise entre 1 et {0}", 6)
                });
            }
        }

		/// <summary>
		/// Needs a loaded model, since _DicArticle is null before _LoadPartiel and after
		/// ClearModele; an unknown article number is ignored.
		/// </summary>
		public void SetSoldePrixPVSX(long No_Article, int NPeriode, decimal PVS, bool Intelligent)
		{
			if (_DicArticle.ContainsKey(No_Article))
			{
				List<MagicNumber> MagicSoldePrix = new List<MagicNumber>();
				MagicSoldePrix.Add(_DicArticle[No_Article].GetTable("soldeprix").MagicNumber);

				SetSoldePrixPVSX(MagicSoldePrix, NPeriode, PVS, Intelligent, true, false);
			}
		}

		/// <summary>
		/// Unknown articles are skipped, and nothing is written when none of the numbers is found.
		/// </summary>
		public void SetSoldePrixPVSX(List<long> No_Articles, int NPeriode, decimal PVS, bool Intelligent)
		{
			List<MagicNumber> MagicSoldePrix = new List<MagicNumber>();
			foreach (long No_Article in No_Articles)
			{
				if (_DicArticle.ContainsKey(No_Article))
				{
					MagicSoldePrix.Add(_DicArticle[No_Article].GetTable("soldeprix").MagicNumber);
				}
			}

			if (MagicSoldePrix.Count > 0)
				SetSoldePrixPVSX(MagicSoldePrix, NPeriode, PVS, Intelligent, true, false);
		}

		/// <summary>
		/// Percentage form of SetSoldePrixPVSX: P100 is a reduction fraction turned into a sale
		/// price with the plan's rounding. The Use, zero, Restore and cascade rules are the same,
		/// but a write can be triggered either by a changed fraction or by a sale price that no
		/// longer matches it.
		/// </summary>
		public void SetSoldePrixPX(List<MagicNumber> MagicSoldePrix, int NPeriode, decimal P100, bool Intelligent, bool Use = true, bool Inferieur = false)
        {
            if (NPeriode >= 1 && NPeriode <= 6)
            {
                int TailleEnVente = GetModeleTailleEnVente();
                SystemeMetrique SystemeMetrique = GetModeleSystemeMetrique();
                // Base is the unit in which pva is stored for this measurement system and sale
                // size; the metric branch converts to the sale size and back around the rounding.
                int Base = RepCommon.ConvertionMetrique.BasePv(SystemeMetrique, GetModeleTailleEnVente());

                string sPVS = "pvs" + NPeriode;
                string sP = "p" + NPeriode;
                foreach (var MagicSoldePrix_iteration in MagicSoldePrix)
                {
                    TClassTable SoldePrix = _ContexteCMetier.GetClassTable(MagicSoldePrix_iteration);
                    if (Use)
                    {
                        if (P100 == 0)
                        {
                            SoldePrix[sP] = (decimal) 0;
                            SoldePrix[sPVS] = (decimal) 0;

                            if ((decimal)SoldePrix["p1"] == 0 &&
                                (decimal)SoldePrix["p2"] == 0 &&
                                (decimal)SoldePrix["p3"] == 0 &&
                                (decimal)SoldePrix["p4"] == 0 &&
                                (decimal)SoldePrix["p5"] == 0 &&
                                (decimal)SoldePrix["p6"] == 0)
                                SoldePrix.Delete();
                        }
                        else
                        {
                            decimal PVA = (decimal) SoldePrix.Parent["pva"];
                            object B = SoldePrix[sP];

                            decimal NewPVS;

                            // Example in Pied: pva 80 and P100 0.25 give 60, then _Arrondi rounds
                            // it with the user's number of decimals.
                            if (SystemeMetrique == SystemeMetrique.Pied)
                            {
                                NewPVS = _Arrondi.Round(PVA*(1 - P100), _ParamsValues.LocalComportement.TailleDecimal);
                            }
                            else
                            {
                                // Metric: the pva is converted to the sale size, reduced and
                                // rounded there, then converted back and kept to four decimals, so
                                // rounding applies to the price the customer sees.
                                NewPVS = ConvertionMetrique.Convert(PVA, Base, TailleEnVente);
                                NewPVS = _Arrondi.Round(NewPVS * (1 - P100), _ParamsValues.LocalComportement.TailleDecimal);
                                NewPVS = Math.Round(ConvertionMetrique.Convert(NewPVS, TailleEnVente, Base), 4);
                            }

                            // First case: the fraction changed, or nothing is stored. The else-if
                            // below also writes when only the computed sale price differs, when
                            // pvs is null, or when it is 0, so a changed pva or rounding rule is
                            // applied even if the fraction is the same; in a cascade both branches
                            // write only a lower price, except over a pvs of 0 in the second.
                            if (B == null || ((decimal) B != P100 && (!Inferieur || NewPVS < (decimal) SoldePrix[sPVS]))) // Force a l'écriture
                            {
                                SoldePrix[sP] = P100;
                                SoldePrix[sPVS] = NewPVS;
                            }
                            else if (SoldePrix[sPVS] == null || (NewPVS != (decimal) SoldePrix[sPVS] && (!Inferieur || NewPVS < (decimal) SoldePrix[sPVS]) || (decimal) SoldePrix[sPVS] == 0))// Forcage en cours de route !
                            {
                                SoldePrix[sP] = P100;
                                SoldePrix[sPVS] = NewPVS;
                            }
                            SoldePrix.Restore();
                        }
                    }
                    else // On évite l'ecriture !
                    {
                        // With Use = false existing prices are left untouched; only a missing one
                        // is filled with the full pva at fraction 0.
                        if (SoldePrix[sPVS] == null)
                        {
                            decimal PVA = (decimal)SoldePrix.Parent["pva"];
                            SoldePrix[sPVS] = PVA;
                            SoldePrix[sP] = (decimal)0;
                        }
                    }
                }

                // Same cascade rule as SetSoldePrixPVSX, applied to the fraction instead of the
                // price.
                if ((Intelligent || NPeriode == GetSoldeEnteteNDemarque()) && NPeriode + 1 <= 6)
                {
                    SetSoldePrixPX(MagicSoldePrix, NPeriode + 1, P100, Intelligent, true, true);
                }
            }
            else
            {
                throw new UEG_Exception(16777378, new object[]
                {
                    LoadPack.StringFormat("La période doit être comprise entre 1 et {0}", 6)
                });
            }
        }

		/// <summary>
		/// The value, though named PVS, is forwarded as the P100 fraction; an unknown article is
		/// ignored.
		/// </summary>
		public void SetSoldePrixPX(long No_Article, int NPeriode, decimal PVS, bool Intelligent)
		{
			if (_DicArticle.ContainsKey(No_Article))
			{
				List<MagicNumber> MagicSoldePrix = new List<MagicNumber>();
				MagicSoldePrix.Add(_DicArticle[No_Article].GetTable("soldeprix").MagicNumber);

				SetSoldePrixPX(MagicSoldePrix, NPeriode, PVS, Intelligent, true, false);
			}
		}

		/// <summary>
		/// Builds ndemarque - 1 period objects, so a plan with a single markdown has none.
		/// </summary>
		public List<Periode> GetPeriodes()
        {
            List<Periode> Table = new List<Periode>();

            for (int i = 1; i < (int) _SoldeEntete["ndemarque"]; i++)
            {
                Table.Add(new Periode(i, this));
            }

            return Table;
        }

		/// <summary>
		/// Calls AddMagasin for every known store, which creates the missing store rows as a side
		/// effect; the list holds all stores, selected or not. The null test can't fail here, since
		/// AddMagasin returns null only for numbers outside _DicNomMagasins.
		/// </summary>
		public List<SoldeMagasin> GetMagasins()
        {
            // Synchro avec les magasins
			List<SoldeMagasin> Table = new List<SoldeMagasin>();

            foreach (KeyValuePair<long, InfoMagasin> Item in _DicNomMagasins)
            {
                if (AddMagasin(Item.Key) != null)
                {
                    Table.Add(new SoldeMagasin(Item.Value, this));
                }
            }

            return Table;
        }

        /// <summary>
        /// Deselects each store through the SelectMagasin setter, so a plan with a single linked
        /// store keeps it selected.
        /// </summary>
        public void RemouveAllMagaisin()
        {
            foreach (SoldeMagasin item in GetMagasins())
            {
                item.SelectMagasin = false;
            }
        }


        /// <summary>
        /// Same row creation as GetMagasins, but only the numbers of the selected stores are
        /// returned.
        /// </summary>
        public List<long> GetMagasinNoMagasins()
        {
            List<long> Table = new List<long>();

            foreach (KeyValuePair<long, MetierSolde.InfoMagasin> Item in _DicNomMagasins)
            {
                if (AddMagasin(Item.Key) != null)
                {
                    if (Item.Value.ActifPlan)
                        Table.Add((long)Item.Value.SoldeMagasin["no_magasin"]);
                }
            }

            return Table;
        }

		public bool IsSaisie
		{
			get { return _IsSaisie; }
		}

		/// <summary>
		/// Builds the price grid of the current model under MutexRead; without a model the list is
		/// empty. The grouping mode only changes the key that decides which articles share a line.
		/// </summary>
		public List<SoldePrix> GetPrix(bool Regroupement)
        {
            lock (MutexRead)
            {
                List<SoldePrix> Table = new List<SoldePrix>();


                if (_ModeleEnCours == null)
                    return Table;

                if (Regroupement)
                {
                    int NDemarque = GetSoldeEnteteNDemarque();
                    Dictionary<string, _DonneeSolde> Hash = new Dictionary<string, _DonneeSolde>();

                    // On regroupe. On mélange tout les critères modèle qui on la meme valeur
                    foreach (TClassTable Critmod in _ModeleEnCours.GetTables("critmod"))
                    {
                        foreach (TClassTable Article in Critmod.GetTables("article"))
                        {
                            _DonneeSolde DonneeSolde = null;

                            decimal PVA = (decimal)Article["pva"];
                            TClassTable SoldePrix = Article.GetTable("soldeprix");

                            object P1 = SoldePrix["pvs1"];
                            object P2 = SoldePrix["pvs2"];
                            object P3 = SoldePrix["pvs3"];
                            object P4 = SoldePrix["pvs4"];
                            object P5 = SoldePrix["pvs5"];
                            object P6 = SoldePrix["pvs6"];

                            // Grouped key: pva and the six prices, with null or unused periods as
                            // 0. Example with ndemarque 2, pva 50, pvs1 40 and pvs2 35:
                            // "50-40-35-0-0-0-0", so every article with those exact prices lands
                            // on one line, whatever its critmod or store.
                            string Key = string.Format("{0}-{1}-{2}-{3}-{4}-{5}-{6}",
                                                        PVA,
                                                        P1 ?? 0,
                                                        P2 == null || NDemarque < 2 ? 0 : P2,
                                                        P3 == null || NDemarque < 3 ? 0 : P3,
                                                        P4 == null || NDemarque < 4 ? 0 : P4,
                                                        P5 == null || NDemarque < 5 ? 0 : P5,
                                                        P6 == null || NDemarque < 6 ? 0 : P6);

                            if (Hash.ContainsKey(Key))
                                DonneeSolde = Hash[Key];
                            else
                            {
                                DonneeSolde = new _DonneeSolde();
                                Hash.Add(Key, DonneeSolde);
                            }

                            DonneeSolde.Modele = _ModeleEnCours;
                            if (!DonneeSolde.HashCritmod.Contains(Critmod))
                                DonneeSolde.HashCritmod.Add(Critmod);
                            DonneeSolde.ListArticle.Add(Article);
                        }
                    }

                    foreach (_DonneeSolde DonneeSolde in Hash.Values)
                        Table.Add(new SoldePrix(DonneeSolde, this, _ParamsValues));
                }
                else
                {
                    Dictionary<string, _DonneeSolde> Hash = new Dictionary<string, _DonneeSolde>();

                    // On regroupe. On mélange tout les critères modèle qui on la meme valeur
                    foreach (TClassTable Critmod in _ModeleEnCours.GetTables("critmod"))
                    {
                        foreach (TClassTable Article in Critmod.GetTables("article"))
                        {
                            _DonneeSolde DonneeSolde = null;

                            // Ungrouped key: critmod, store and size, with size 0 when pm is
                            // false; all sizes of a pm = false critmod in one store therefore
                            // share a line.
                            string Key = string.Format("{0}-{1}-{2}", Critmod["no_critmod"], Article["no_magasin"], (bool)Critmod["pm"] ? Article["no_libtaille"] : 0);

                            if (Hash.ContainsKey(Key))
                                DonneeSolde = Hash[Key];
                            else
                            {
                                DonneeSolde = new _DonneeSolde();
                                Hash.Add(Key, DonneeSolde);
                            }
                            DonneeSolde.Modele = _ModeleEnCours;

                            if (!DonneeSolde.HashCritmod.Contains(Critmod))
                                DonneeSolde.HashCritmod.Add(Critmod);
                            DonneeSolde.ListArticle.Add(Article);
                        }
                    }

                    foreach (_DonneeSolde DonneeSolde in Hash.Values)
                        Table.Add(new SoldePrix(DonneeSolde, this, _ParamsValues));
                }

                return Table;
            }
        }

        /// <summary>
        /// Magic numbers of every article's price table in the current model, used by the bulk
        /// save; _ModeleEnCours must not be null.
        /// </summary>
        private List<RepGestionBase.Replication.MagicNumber> _GetAllSolde()
        {
            List<RepGestionBase.Replication.MagicNumber> ListFinal = new List<RepGestionBase.Replication.MagicNumber>();
            foreach (TClassTable Critmod in (TClassTables)_ModeleEnCours.GetTables("critmod"))
            {
                foreach (TClassTable Article in (TClassTables)Critmod.GetTables("article"))
                { 
                    ListFinal.Add(Article.GetTable("soldeprix").MagicNumber);
                }
            }
            return ListFinal;
        }

		/// <summary>
		/// Returns the MagicNumber of the store's row, creating and registering the row when the
		/// store has none; a store unknown to LoadMagasins gives null. With alldate on, the new row
		/// gets the header dates and its intermediate dates at once.
		/// </summary>
		public MagicNumber AddMagasin(long No_Magasin)
        {
            TClassTables SoldeMagasins = _SoldeEntete.GetTables("soldemagasin");

            if (_DicNomMagasins.ContainsKey(No_Magasin))
            {
                if (_DicNomMagasins[No_Magasin].SoldeMagasin != null)
                    return _DicNomMagasins[No_Magasin].SoldeMagasin.MagicNumber;
                TClassTable SoldeMagasin = SoldeMagasins.AddNewClassTable();

                if (GetEnteteSoldeAllDate())
                {
                    SoldeMagasin["date1"] = GetEnteteSoldeDateDebut();
                    SoldeMagasin["date_fin"] = GetEnteteSoldeDateFin();
                    _ReCalCulDate(SoldeMagasin);
                }

                SoldeMagasin["no_magasin"] = No_Magasin;

                _DicNomMagasins[No_Magasin].SoldeMagasin = SoldeMagasin;
                _DicMagicMagasins.Add(SoldeMagasin.MagicNumber, _DicNomMagasins[No_Magasin]);

                return SoldeMagasin.MagicNumber;
            }
            return null;
        }

		/// <summary>
		/// LoadMagasins runs before Load with Creation = false, so the load handler finds the
		/// stores and takes their selection from the saved rows. long.Parse throws on a non-numeric
		/// number and keeps the condition numeric.
		/// </summary>
		public static MetierSolde LoadFromSoldeEntete(ContexteMetier Contexte, string No_SoldeEntete)
        {
			MetierSolde MetierSolde = new MetierSolde(Contexte.UserParams);

            MetierSolde.LoadMagasins(Contexte, false);

			MetierSolde.Load(Contexte, new ChampWhere("soldeentete", string.Format("soldeentete.no_soldeentete = {0}", long.Parse(No_SoldeEntete))));

            return MetierSolde;
        }
		static public MetierSolde LoadFromSoldeEntete( ContexteMetier Contexte, DateTime DateDebut, DateTime DateFin, bool Promo, bool Magasin, bool Internet, string Code )
		{
			MetierSolde MetierSolde = new MetierSolde(Contexte.UserParams);
			MetierSolde.LoadMagasins( Contexte, false );
			// Looks up a header by its dates, flags and code, skipping quarantined ones; quotes in
			// the code are doubled before it goes into the SQL text.
			MetierSolde.Load( Contexte, new ChampWhere( "soldeentete", string.Format( "soldeentete.date_debut = '{0}' AND soldeentete.date_fin = '{1}' AND soldeentete.promotion = '{2}' and soldeentete.magasin = '{3}' AND soldeentete.internet = '{4}' AND soldeentete.code = '{5}' AND soldeentete.quarantaine = 0",StringSQL.FormatSQLDate(DateDebut),StringSQL.FormatSQLDate(DateFin),Promo,Magasin,Internet,(Code ?? "").Replace("'", "''") )) );
			return MetierSolde;
		}

		/// <summary>
		/// New plan: every store the user may use starts selected, since Creation = true sets
		/// ActifPlan.
		/// </summary>
		public static MetierSolde CreateSolde(ContexteMetier Contexte)
        {
			MetierSolde MetierSolde = new MetierSolde(Contexte.UserParams);

            MetierSolde.LoadMagasins(Contexte, true);

            return MetierSolde;
        }

		/// <summary>
		/// No parameters and no store list: _DicNomMagasins stays empty, so AddMagasin returns null
		/// for any number.
		/// </summary>
		public static MetierSolde CreateSolde()
        {
			MetierSolde MetierSolde = new MetierSolde(null);
			return MetierSolde;
        }

        public bool IsCritMod
        {
            get { return _IsCriTMod; }
        }


        public void LoadCritMod(ContexteMetier Contexte, long No_CritMod)
        {
            LoadCritMod(Contexte, No_CritMod.ToString());
        }

		/// <summary>
		/// Reads the whole model of the critmod but keeps only that critmod, through two conditions
		/// added to the read; a non-numeric argument throws.
		/// </summary>
		public void LoadCritMod(ContexteMetier Contexte, string No_CritMod)
        {
            _IsCriTMod = true;

            long No = long.Parse(No_CritMod);

            LoadPartiel(Contexte, null,
                new ChampWhere("modele", string.Format("modele.no_modele = (SELECT no_modele FROM critmod WHERE no_critmod = {0})", No)),
                new ChampWhere("critmod", string.Format("critmod.no_critmod = {0}", No)));
        }

        /// <summary>
        /// Reads the full model with all its critmods.
        /// </summary>
        public void LoadModele(ContexteMetier Contexte, string No_Modele)
        {
            _IsCriTMod = false;

            LoadPartiel(Contexte, null,new ChampWhere("modele", string.Format("modele.no_modele = {0}", long.Parse(No_Modele))));
        }

        /// <summary>
        /// Prepares a model read: for each known store, the price collection is emptied, and for
        /// selected stores the store number and its emptied collection are collected. The numbers
        /// of all already saved store rows are collected too, to limit which saved prices are read.
        /// </summary>
        private void _GetFiltreMagasin(TClassTables SoldeMagasins, List<long> No_Magasins, List<long> No_SoldeMagasin, Dictionary<long, TClassTables> DicMagasin)
        {
             foreach (TClassTable SoldeMagasin in SoldeMagasins)
             {
                long No_Magasin = (long)SoldeMagasin["no_magasin"];

                if (_DicNomMagasins.ContainsKey(No_Magasin))
                {
                     if (_DicNomMagasins[No_Magasin].ActifPlan)
                     {
                         No_Magasins.Add(No_Magasin);

                         TClassTables SoldePrixs = SoldeMagasin.GetTables("soldeprix");
                         SoldePrixs.RemoveAll();
                         DicMagasin.Add(No_Magasin, SoldePrixs);
                     }
                     else
                         SoldeMagasin.GetTables("soldeprix").RemoveAll();
                }

                object oNo_Soldemagasin = SoldeMagasin["no_soldemagasin"];

                if (oNo_Soldemagasin != null)
                    No_SoldeMagasin.Add((long)oNo_Soldemagasin);
             }
        }

        /// <summary>
        /// Empties the price rows of known stores and drops the current model and _DicArticle, then
        /// notifies listeners; SetSoldePrixPVSX and SetSoldePrixPX by article number need a new
        /// load after this.
        /// </summary>
        public void ClearModele()
        {
            lock (MutexRead)
            {
                _IsSaisie = false;

                TClassTables SoldeMagasins = _SoldeEntete.GetTables("soldemagasin");
                foreach (TClassTable SoldeMagasin in SoldeMagasins)
                {
                    long No_Magasin = (long)SoldeMagasin["no_magasin"];

                    if (_DicNomMagasins.ContainsKey(No_Magasin))
                        SoldeMagasin.GetTables("soldeprix").RemoveAll();
                }

                if (_ModeleEnCours != null)
                    Clear(_ModeleEnCours);
                _ModeleEnCours = null;

                _DicArticle = null;

                if (EvChangedModele != null)
                    EvChangedModele(this, EventArgs.Empty);
            }
        }
        #endregion

        #region ------ Methodes protected

		/// <summary>
		/// Reads a model and attaches its prices to the plan under MutexRead. Steps: empty the
		/// store price collections, drop the old model, add the caller's conditions plus a store
		/// filter and a limit to this plan's saved store rows, read the model, then link each
		/// article's price copy into its store's collection.
		/// </summary>
		protected override void _LoadPartiel(ContexteMetier Contexte, object Data, params ChampWhere[] ChampWheres)
        {
            lock (MutexRead)
            {
                List<long> No_Magasins = new List<long>();
                List<long> No_SoldeMagasins = new List<long>();
                TClassTables SoldeMagasins = _SoldeEntete.GetTables("soldemagasin");
                Dictionary<long, TClassTables> DicMagasins = new Dictionary<long, TClassTables>();

                _GetFiltreMagasin(SoldeMagasins, No_Magasins, No_SoldeMagasins, DicMagasins);

                if (_ModeleEnCours != null)
					Clear(_ModeleEnCours);

                _IsSaisie = false;

                List<ChampWhere> champWheres = new List<ChampWhere>();
                champWheres.AddRange(ChampWheres);
                
                // Only articles of the selected stores are read, so unselected stores get no price
                // rows.
                champWheres.Add(new ChampWhere("article", string.Format("article.no_magasin IN({0})", StringSQL.GenerationIN(No_Magasins))));

                if (No_SoldeMagasins.Count > 0)
                {
                    champWheres.Add(new ChampWhere("soldeprix", "",
                                                    "",
                                                    string.Format("(soldeprix.no_soldemagasin IN({0}))",
                                                                    StringSQL.GenerationIN(No_SoldeMagasins))));
                }
                else
                {
                    // With no saved store row the filter becomes IN(0), so no saved price from
                    // another plan is attached and every article starts with new price rows.
                    champWheres.Add(new ChampWhere("soldeprix", "",
                                                    "",
                                                    string.Format("(soldeprix.no_soldemagasin IN({0}))",
                                                                    0)));
                }

                ContexteDeLecture CtxReference = ContexteDeLecture.ReBuildContexteDeLecture(_SoldeEntete);
                TClassTable Modele = new TClassTable(null, new Ref_Modele(), _ContexteCMetier);
                Modele.Read(Contexte, CtxReference, champWheres);

                _DicArticle = new Dictionary<long, TClassTable>();

                foreach (TClassTable Critmod in Modele.GetTables("critmod"))
                {
                    foreach (TClassTable Article in Critmod.GetTables("article"))
                    {
                        long No_Magasin = (long)Article["no_magasin"];

                        if (DicMagasins.ContainsKey(No_Magasin))
                        {
                            // _DicArticle maps article numbers to rows for the by-article setters;
                            // each article number can appear only once.
                            _DicArticle.Add((long)Article["no_article"], Article);
                            TClassTable SoldePrix_ReadOnly = Article.GetTable("soldeprix");
                            // The new writable row under the store is linked to the article's read
                            // copy through the same CtxReference used for the read.
                            DicMagasins[No_Magasin].AddNewClassTable().LienTClassTable(CtxReference, SoldePrix_ReadOnly);
                        }
                    }
                }

                _ModeleEnCours = Modele;

                if (EvChangedModele != null)
                    EvChangedModele(this, EventArgs.Empty);

                // From here on the model tree is a root next to the header, so later reads and
                // saves include it.
                ClassTables = new[] { _SoldeEntete, _ModeleEnCours};
            }
        }

		/// <summary>
		/// Fills _DicNomMagasins once from the non-quarantined stores, restricted by segmentation
		/// and the user filter. A second call on the same instance adds the same keys again, which
		/// Dictionary.Add rejects with an exception.
		/// </summary>
		protected void LoadMagasins(ContexteMetier Contexte, bool Creation)
        {
            lock (MutexRead)
            {
                StringBuilder Query = new StringBuilder();
                Query.Append("SELECT m.code_magasin, m.nom, m.ville, m.t_nomsociete, m.no_magasin, m.no_monnaies, m.t_symbole ");
                Query.Append("FROM magasin AS m ");
                Query.Append("WHERE m.quarantaine = 0");

                if (Contexte.IsSegmentation)
                {
                    Query.AppendFormat(" AND no_magasin IN({0})", StringSQL.GenerationIN(Contexte.MagasinsSegmentation));
                }

                // The filter is built from the base query, and its SQL text, when not empty, is
                // added as one more AND condition.
                UserFilterComponent Filter = Contexte.CreateFilter();
                Filter.FilterQuery(Query.ToString());

                String Filter_Text = Filter.SQLFilter;

                if (Filter_Text != "")
                {
                    Query.Append(" AND ");
                    Query.Append(Filter_Text);
                }

                SQLDirectReader Lecteur = new SQLDirectReader(Contexte.Pool, Query.ToString());
                Lecteur.DatasTraitment += (Reader, SqlDataResult) =>
                {
                    while (SqlDataResult.DataReader.Read())
                    {
                        // Columns 0 to 3 go into Nom, 4 is the dictionary key, 5 the currency and
                        // 6 the symbol, following the SELECT order above.
                        object[] oNom = new object[4];

                        for (int i = 0; i < 4; i++)
                        {
                            oNom[i] = SqlDataResult.DataReader.GetValue(i);
                        }

                        InfoMagasin InfoMagasin = new InfoMagasin();
                        InfoMagasin.Nom = oNom;
                        InfoMagasin.No_Monnaies = SqlDataResult.DataReader.GetInt64(5);
                        InfoMagasin.Symbole = SqlDataResult.DataReader.GetString(6);
                        InfoMagasin.ActifPlan = Creation;

                        _DicNomMagasins.Add(SqlDataResult.DataReader.GetInt64(4), InfoMagasin);
                    }
                };
                Lecteur.Execute(Contexte.ProgressTraitment);
            }
        }

        #endregion

        #region ------ Methodes static internal

        #endregion

        #region ------ Methodes static public

        #endregion

        #region ------ Methodes static private

        #endregion

        /// <summary>
        /// Returns the codes of the attribute text, possibly several. Code 6 can appear once per
        /// selected store with bad dates, code 7 is added once at the first currency mismatch.
        /// GetMagasins is called here, so checking also creates missing store rows.
        /// </summary>
        [ErreurAttribut(@"1: Nom plan de solde non défini
        2 : Nombre de démarque non définie
        3 : Nombre de démarque hors champs
        4 : Periode non définie
        5 : Aucun magasin de sélectionné
        6 : Toutes les période ne sont pas définient pour tout les magasins
        7 : La monnaies n'est pas identique pour chaque magasin.")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            List<int> Lst = new List<int>();

            // ---
            if (GetSoldeEnteteLibelle() == "" || GetSoldeEnteteLibelle() == null)
                Lst.Add(1);

            //---
            if (_SoldeEntete["ndemarque"] == null)
            {
                Lst.Add(2);
            }
            else if (((int)_SoldeEntete["ndemarque"] < 1 || (int)_SoldeEntete["ndemarque"] > 6))
            {
                Lst.Add(3);
            }
            else
            {
                // Only the lengths up to ndemarque - 1 must be positive; one bad period adds code
                // 4 once and stops the loop.
                for (int i = 1; i < (int)_SoldeEntete["ndemarque"]; i++)
                {
                    string key = "periode" + i;
                    if (_SoldeEntete[key] == null || (int)_SoldeEntete[key] <= 0)
                    {
                        Lst.Add(4);
                        break;
                    }
                }
            }
            //---
            int NbrHeader = 0;
            long No_MonnaiesRef = 0;

            foreach (MetierSolde.SoldeMagasin MagasinPlanLigne in GetMagasins())
            {
                if (MagasinPlanLigne.SelectMagasin)
                {
                    NbrHeader++;
                    if (MagasinPlanLigne.Date1 == DateTime.MinValue || MagasinPlanLigne.DateFin == DateTime.MinValue || MagasinPlanLigne.Date1 > MagasinPlanLigne.DateFin)
                        Lst.Add(6);
                    // The first selected store sets the reference currency; example: currencies 3
                    // and 3 pass, 3 then 5 gives code 7.
                    if (No_MonnaiesRef == 0)
                        No_MonnaiesRef = MagasinPlanLigne.InfoMagasin.No_Monnaies;
                    else if (No_MonnaiesRef != MagasinPlanLigne.InfoMagasin.No_Monnaies)
                    {
                        Lst.Add(7);
                        break;
                    }
                }
            }

            if (NbrHeader == 0)
                Lst.Add(5);

            return Lst;
        }

		/// <summary>
		/// IOptionOArondi member; returns the rounding currently applied by SetSoldePrixPX.
		/// </summary>
		public TemplateObjet.ParamsControl.TypeParametre.Arrondi GetArrondi()
        {
            return GetSoldeEnteteTypeArrondi();
        }

		#region Sauvegarde massif

		/// <summary>
		/// Builds the critmod query for the bulk save from SQLQuerySoldeAuto and a user filter, and
		/// keeps the filter's XML for EvSauvegardeParFiltre. With a header number it excludes
		/// critmods that already have an active price row in this plan.
		/// </summary>
		public class CalCulQueryMassif
		{
			internal string _Query = "";
			internal string _XMLFilter = "";

			public CalCulQueryMassif(FilterComponent FilterComponent, long No_SoldeEntete)
			{
				FilterComponent.FilterQuery(SQLQuerySoldeAuto);
				_Query = SQLQuerySoldeAuto;
				_XMLFilter = FilterComponent.XMLFilter;
				string Filtre = FilterComponent.SQLFilter;

				// The first condition opens the WHERE clause and the filter joins it with AND;
				// without a header number the filter alone forms the WHERE.
				if (No_SoldeEntete != 0)
				{
					_Query += string.Format(" WHERE no_critmod NOT IN(SELECT distinct a.no_critmod FROM soldeprix AS sp LEFT JOIN article AS a ON(a.no_article = sp.no_article) LEFT JOIN soldemagasin AS sm ON(Sm.no_soldemagasin = sp.no_soldemagasin) WHERE sm.no_soldeentete = {0} and sp.quarantaine = 0 and sm.quarantaine = 0)", No_SoldeEntete);
					if (Filtre != "")
						_Query += " AND " + Filtre;
				}
				else if (Filtre != "")
					_Query += " WHERE " + Filtre;
			}
		}

		/// <summary>
		/// Exclusion only applies when asked and when the header is already saved, since an unsaved
		/// plan has no price rows to exclude.
		/// </summary>
		public CalCulQueryMassif GetCalCulQueryMassif(FilterComponent FilterComponent, bool ExcludLesModeleSolde)
		{
			long No_SoldeEntete = 0;
			if (ExcludLesModeleSolde && !IsCreation())
				No_SoldeEntete = (long)_SoldeEntete["no_soldeentete"];

			return new CalCulQueryMassif(FilterComponent, No_SoldeEntete);
		}

		/// <summary>
		/// Applies one InfoCalcul per period, index i to period i + 1, to every article of each
		/// listed critmod, all in one transaction. Nothing happens when no entry has Use set.
		/// </summary>
		public void Sauvegarde(ContexteMetier ContexteMetier, List<long> ListCritmod, List<InfoCalcul> InfoCalculs)
		{
			lock (MutexRead)
			{
				bool Check = false;
				foreach (InfoCalcul InfoCalcul in InfoCalculs)
					if (InfoCalcul.Use)
					{
						Check = true;
						break;
					}
						
				if (!Check)
					return;

				ContexteMetier.ProgressTraitment.Stats.ClearSteps();
				ContexteMetier.ProgressTraitment.Stats.AddStep(new ProgressStep(LoadPack.Translate("Pré-calcul des montants"),
																				LoadPack.Translate("Calcule les montants de chaque référence sélectionnée"), true));
				ContexteMetier.ProgressTraitment.Stats.AddStep(new ProgressStep(LoadPack.Translate("Enregistrement des données dans la base"),
																				LoadPack.Translate("Enregistre les données du plan dans la base.\nAucune donnée ne sera réellement enregistrée avant la fin de cette opération"), true));

				ContexteMetier.ProgressTraitment.Stats.ChangeToStep(0, ListCritmod.Count);
				// Every critmod is written inside this transaction; a CancelException rolls
				// everything back without rethrowing, any other error rolls back and rethrows.
				BeginTransation(ContexteMetier, true, true);
				try
				{
					foreach (long No_Critmod in ListCritmod)
					{
						LoadCritMod(ContexteMetier, No_Critmod);
						
						for (int i = 0; i < InfoCalculs.Count; i++)
						{
							InfoCalcul InfoCalcul = InfoCalculs[i];
							// IsFixe means Valeur is a sale price; otherwise it is a reduction
							// fraction. Only the last entry cascades to later periods, through
							// Intelligent. Example: [fixed 40, fraction 0.2] sets pvs1 = 40, then
							// p2 = 0.2, which also flows to periods 3 to 6 where it is cheaper.
							if (InfoCalcul.IsFixe)
							{
								SetSoldePrixPVSX(_GetAllSolde(), i + 1, InfoCalcul.Valeur, (i + 1) == InfoCalculs.Count, InfoCalcul.Use, false);
							}
							else
							{
								SetSoldePrixPX(_GetAllSolde(), i + 1, InfoCalcul.Valeur, (i + 1) == InfoCalculs.Count, InfoCalcul.Use, false);
							}
						}

						// Runs before the next LoadCritMod, which empties the store price
						// collections and replaces the model.
						BlockSauvegarde();
					}

					try
					{
						Commit();
					}
					catch (CancelException)
					{
						RollBack();
					}
					catch
					{
						RollBack();
						throw;
					}
				}
				catch (CancelException)
				{
					RollBack();
				}
				catch
				{
					RollBack();
					throw;
				}

			}
		}

		/// <summary>
		/// Reads the critmod numbers of the query, checking for cancellation on each row, runs the
		/// list save when any are found, then raises EvSauvegardeParFiltre with the filter XML even
		/// when the list was empty.
		/// </summary>
		public void Sauvegarde(ContexteMetier ContexteMetier, CalCulQueryMassif CalCulQueryMassif, List<InfoCalcul> InfoCalculs)
		{
			// Recherche les critmod
			List<long> listcritmod = new List<long>();
			SQLDirectReader Reader = new SQLDirectReader(ContexteMetier.Pool, CalCulQueryMassif._Query);
			Reader.DatasTraitment += ( Sender, data ) =>
			{
				while (data.DataReader.Read())
				{
					Sender.CancelCheck();
					listcritmod.Add(data.DataReader.GetInt64(0));
				}
			};
			Reader.Execute(ContexteMetier.ProgressTraitment);

			if (listcritmod.Count > 0)
				Sauvegarde(ContexteMetier, listcritmod, InfoCalculs);


			if (EvSauvegardeParFiltre != null)
				EvSauvegardeParFiltre(this, new FiltreEventArg(CalCulQueryMassif._XMLFilter));
		}

		/// <summary>
		/// Carries the XML filter used by a bulk save so listeners can keep or show it.
		/// </summary>
		public class FiltreEventArg : EventArgs
		{
			public readonly string XMLFilter = "";
			public FiltreEventArg(string XMLFilter)
			{
				this.XMLFilter = XMLFilter;
			}
		}

		/// <summary>
		/// Raised only by the query-based Sauvegarde, after its work.
		/// </summary>
		public EventHandler<FiltreEventArg> EvSauvegardeParFiltre;

		/// <summary>
		/// A l'inverse de la sauvegarde classique. Cette sauvegarde ne récupère aucun prix.
		/// Une nouvelle référence ne sera donc pas incluse dans les calculs.
		/// </summary>
		/// <param name="ContexteMetier"></param>
		/// <param name="ListCritModErr">Liste des critmod en erreur qui n'ont pas pu être sauvegardé</param>
		public void Sauvegarde(ContexteMetier ContexteMetier, List<long> ListCritModErr)
		{
			lock (MutexRead)
			{
				// Vérification des magasins ajouter
				// On regarde d'abord si des magasins ont  été rajouter à posteriori
				HashSet<long> HashCritmodErr = new HashSet<long>(); // Contient tout les critmod qui pose problème avec les modifs rétroactif
				List<long> No_Magasins = new List<long>(); // Contient les No des magasins ajouter à posteriori
				// Added stores are selected stores whose row is new or was in quarantine; their
				// articles need prices copied from the stores already in the plan.
				foreach (MetierSolde.InfoMagasin InfoMagasin in _DicNomMagasins.Values)
				{
					if (InfoMagasin.ActifPlan)
					{
						if (InfoMagasin.SoldeMagasin.IsCreation || (int)InfoMagasin.SoldeMagasin["quarantaine"] == 1)
							No_Magasins.Add((long)InfoMagasin.SoldeMagasin["no_magasin"]);
					}
				}

				// Without added stores this is the ordinary save of the base class.
				if (No_Magasins.Count == 0) // Aucun magasins à ajouter
				{
					Sauvegarde(ContexteMetier, true);
					return;
				}

				ContexteMetier.ProgressTraitment.Stats.ClearSteps();
				ContexteMetier.ProgressTraitment.Stats.AddStep(new ProgressStep(LoadPack.Translate("Recherche...."), LoadPack.Translate("Recherche des références ajoutées"), false));
				ContexteMetier.ProgressTraitment.Stats.ChangeToStep(0, 0);
				ContexteMetier.ProgressTraitment.Stats.AddStep(new ProgressStep(LoadPack.Translate("Pré-calcul des montants"), LoadPack.Translate("Calcule les montants pour chaque magasins ajoutés"), true));
				ContexteMetier.ProgressTraitment.Stats.AddStep(new ProgressStep(LoadPack.Translate("Enregistrement des données dans la base"), LoadPack.Translate("Enregistre les données du plan dans la base.\nAucune donnée ne sera réellement enregistrée avant la fin de cette opération"), true));

				// Initialisation des paramétres pour le lancement de la recherche
				List<long> ListCritmod = new List<long>(); // Liste des critmod qui doivent passés en sauvegarde forcée
				// Critmods that have articles in an added store and already have price rows in
				// this plan; with an unsaved header the number is 0 and the subquery matches
				// nothing.
				StringBuilder Query = new StringBuilder();
				Query.Append("SELECT distinct a.no_critmod ");
				Query.Append("FROM article AS a ");
				Query.AppendFormat("WHERE a.no_magasin In({0}) ", StringSQL.GenerationIN(No_Magasins));
				Query.Append("AND a.no_critmod IN(");
				Query.Append("SELECT distinct a.no_critmod ");
				Query.Append("FROM soldeprix AS sp ");
				Query.Append("LEFT JOIN soldemagasin AS sm ON(sm.no_soldemagasin = sp.no_soldemagasin) ");
				Query.Append("LEFT JOIN article AS a ON(sp.no_article = a.no_article) ");
				Query.AppendFormat("WHERE sm.no_soldeentete = {0} ", GetSoldeEnteteNoSoldeEntete());
				Query.Append(")");
				// Fin

				// Execution de la recherche.
				var Reader = new SQLDirectReader(ContexteMetier.Pool, Query.ToString());
				Reader.DatasTraitment += (sender, data) =>
											{
												while (data.DataReader.Read())
												{
													sender.CancelCheck();
													ListCritmod.Add(data.DataReader.GetInt64(0));
												}
											};
				Reader.Execute(ContexteMetier.ProgressTraitment);
				// fin

				// Debut du calcul et sauvegarde
				ContexteMetier.ProgressTraitment.Stats.ChangeToStep(1, ListCritmod.Count);

				BeginTransation(ContexteMetier, true, true);
				try
				{
					foreach (long No_Critmod in ListCritmod) // Pour chaque critmod à mettre à jours
					{
						LoadCritMod(ContexteMetier, No_Critmod);

						// On trie article par pva
						Dictionary<decimal, _DonneeSolde> Hash = new Dictionary<decimal, _DonneeSolde>();

						// Groups the articles of the critmod by pva so prices are only copied
						// between articles with the same full price.
						foreach (TClassTable Critmod in _ModeleEnCours.GetTables("critmod"))
						{
							foreach (TClassTable Article in Critmod.GetTables("article"))
							{
								_DonneeSolde DonneeSolde = null;

								decimal PVA = (decimal)Article["pva"];
								TClassTable SoldePrix = Article.GetTable("soldeprix");

								if (Hash.ContainsKey(PVA))
									DonneeSolde = Hash[PVA];
								else
								{
									DonneeSolde = new _DonneeSolde();
									Hash.Add(PVA, DonneeSolde);
								}

								DonneeSolde.Modele = _ModeleEnCours;
								if (!DonneeSolde.HashCritmod.Contains(Critmod))
									DonneeSolde.HashCritmod.Add(Critmod);
								DonneeSolde.ListArticle.Add(Article);
							}
						}//- fin du tri
						// On parcourt les pva par critmod
						foreach (_DonneeSolde DonneeSolde in Hash.Values)
						{
							// On garde en memoire le premier PV différent de null pour l'appliquer au référence qui nécessite une initialisation.
							bool TestErr = false;
							// DataMagasin and DataMagasinP keep the six prices and fractions of
							// the first article outside the added stores that has a pvs1, read
							// once per group.
							object[] DataMagasin = new object[6];
							object[] DataMagasinP = new object[6];
							List<TClassTable> Critmod_Article_ForceCalcul = new List<TClassTable>();
							foreach (TClassTable Article in DonneeSolde.ListArticle)
							{
								bool Calcul = false;
								// An article of an added store receives the copied prices later; a
								// null pvs1 on it marks a possible error.
								foreach (long No_Magasin in No_Magasins)
								{
									if ((long)Article["no_magasin"] == No_Magasin)
									{
										if (Article.GetTable("soldeprix")["pvs1"] == null)
										{
											TestErr = true;
										}
										Calcul = true;
										Critmod_Article_ForceCalcul.Add(Article);
										break;
									}
								}
								if (!Calcul && DataMagasin[0] == null)// Sinon on calcul et log les pv à appliquer à ceux null (on fait ça 1 fois)
								{
									TClassTable SoldePrix = Article.GetTable("soldeprix");
									if (SoldePrix["pvs1"] != null)
									{
										for (int i = 0; i < 6; i++)
										{
											DataMagasin[i] = SoldePrix["pvs" + (i + 1)];
										}
										for (int i = 0; i < 6; i++)
										{
											DataMagasinP[i] = SoldePrix["p" + (i + 1)];
										}
									}
								}
							}
							// No donor in the group: the critmod is reported once in
							// ListCritModErr, but only when an added-store article had no price;
							// otherwise the group is left as is.
							if (DataMagasin[0] == null)
							{
								if (!HashCritmodErr.Contains(No_Critmod) & TestErr)
								{
									HashCritmodErr.Add(No_Critmod);
									ListCritModErr.Add(No_Critmod);
								}
							}
							else
							{
								// et on affecte
								foreach (TClassTable Critmod_Article in Critmod_Article_ForceCalcul)
								{
									// Copies all six prices and fractions, including nulls, so
									// added-store articles match the donor exactly.
									TClassTable SoldePrix = Critmod_Article.GetTable("soldeprix");
									for (int i = 0; i < 6; i++)
									{
										SoldePrix["pvs" + (i + 1)] = DataMagasin[i];
									}
									for (int i = 0; i < 6; i++)
									{
										SoldePrix["p" + (i + 1)] = DataMagasinP[i];
									}
								}
							}
						}
						// Same reason as in the list save: the next LoadCritMod empties the price
						// rows of the current model.
						BlockSauvegarde();
					}
					try
					{
						Commit();
					}
					catch (CancelException)
					{
						RollBack();
					}
					catch
					{
						RollBack();
						throw;
					}
				}
				catch (CancelException)
				{
					RollBack();
				}
				catch
				{
					RollBack();
					throw;
				}
			}
		}

		/// <summary>
		/// One entry per period, in order. Use = false only initializes missing prices; IsFixe
		/// chooses whether Valeur is a sale price or a reduction fraction.
		/// </summary>
		public class InfoCalcul
		{
			public readonly bool IsFixe;
			public readonly decimal Valeur;
			public readonly bool Use;

			private InfoCalcul()
			{
			}

			public InfoCalcul(bool Use, bool IsFixe, decimal Valeur)
			{
				this.Use = Use;
				this.IsFixe = IsFixe;
				this.Valeur = Valeur;
			}
		}

		#endregion

		/// <summary>
		/// Base query of CalCulQueryMassif; its first column is read as the critmod number and
		/// conditions are appended after it.
		/// </summary>
		public const string SQLQuerySoldeAuto = "SELECT c.no_critmod FROM modele AS m LEFT JOIN critmod AS c ON(m.no_modele = c.no_modele)";


        /// <summary>
        /// Deletes a whole plan directly in SQL: price rows, then store rows, then the header, so
        /// children go before their parents. Nothing is done when IsDeleteMasseSQL refuses, and any
        /// error rolls back the transaction and is rethrown.
        /// </summary>
        static public void MasseDelete(ContexteMetier ContexteMetier, long no)
        {
            if (!IsDeleteMasseSQL(ContexteMetier, "soldeentete", no))
                return;

            ContexteMetier.Transaction(true);
            try
            {
                DeleteMasseSQL(ContexteMetier, string.Format("SELECT no_soldeprix  FROM soldeprix LEFT JOIN soldemagasin using (no_soldemagasin) WHERE no_soldeentete = {0}", no),"soldeprix");
                DeleteMasseSQL(ContexteMetier, string.Format("SELECT no_soldemagasin  FROM soldemagasin  WHERE no_soldeentete = {0}", no), "soldemagasin");
                DeleteMasseSQL(ContexteMetier, "soldeentete", no);
                ContexteMetier.Commit();
            }
            catch (Exception ex)
            {
                ContexteMetier.RollBack();
                throw ex;
            }
        }
    }
}
