/*
 * Describes the stock movement record tree and turns a transfer into receptions on open supplier
 * orders. Nested reference classes register child tables when their table is built: mvtent holds
 * mvtmagasin, mvtcde and mvtrec, and mvtmagasin holds mvtlig, which holds mvtdet. They also set
 * column values and auto-calculated codes. MetierDiff carries one parsed CSV row, and MetierAction
 * loads mvtmagasin rows by number to edit their action column. MiseAJourDesCde spreads the current
 * movement's quantities for the receiving store over open lines of the orders keyed in _DicCde,
 * then writes reception headers, lines and details through SendToReplicateur and records a mvtrec
 * row per written header in _MvtEnt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GestionBase.ClassWrite;
using RepGestionBase;
using RepGestionBase.Replication;
using RepMetier;
using RepCommon;
using GestionBase;
using RepGestionSQL;

namespace norteRo.Metier.Mouvement
{
    /// <summary>
    /// Classe metier des mouvements
    /// </summary>
    public partial class MetierMvt : CMetier, IOptionOArondi
    {
        /// <summary>
        /// Definition des tables de référence pour les entete 
        /// </summary>
        private class Ref_MvtEnt : RepMetier.TRefTable
        {
            /// <summary>
            /// Constructeur
            /// </summary>
            public Ref_MvtEnt(long no_collection)
                : base("mvtent")
            {
                // The handler runs when an mvtent table is built. It captures no_collection from
                // the constructor, so this table and the mvtmagasin tables declared under it get
                // the same collection number.
                this.EvConstruction += delegate(object sender, RepMetier.TRefTable.EventArgsConstruction e)
                {                
                    // déclaration des tables mouvements magasin
                    new RepMetier.TClassTables(e.Parent, new MetierMvt.Ref_MvtMagasin(no_collection));
                    // déclaration des tables de commande
                    new RepMetier.TClassTables(e.Parent, new MetierMvt.Ref_MvtCde());
                    // déclaration des tables de reception
                    new RepMetier.TClassTables(e.Parent, new MetierMvt.Ref_MvtRec());

                    e.Parent.SetLecture("libelle", string.Empty);
                    e.Parent.SetLecture("textinfo", string.Empty);
                    e.Parent.SetLecture("frais", decimal.Zero);
                    e.Parent.SetLecture("coef_pa", decimal.One);
                    e.Parent.SetLecture("parite", decimal.One);
                    e.Parent.SetLecture("multi", false);
                    e.Parent.SetLecture("tarification", 0);
                    // Unlike the SetLecture calls around it, no_collection is written straight
                    // into the row, using the value passed to the constructor.
                    e.Parent["no_collection"] = no_collection;
                    // Lecture seule
                    e.Parent.SetLecture("autocoef", false);
                };
            }
        }

        /// <summary>
        /// Defintion des tables de reference pour commande
        /// </summary>
        private class Ref_MvtCde : RepMetier.TRefTable
        {
            /// <summary>
            /// On attache les evenement 
            /// </summary>
            public Ref_MvtCde()
                : base("mvtcde")
            {
                // The handler has no body, so building an mvtcde table adds no child tables and
                // sets no column values.
                this.EvConstruction += delegate(object sender, RepMetier.TRefTable.EventArgsConstruction e)
                {
                };
            }
        }

        /// <summary>
        /// Definition des tables de refence pour reception
        /// </summary>
        private class Ref_MvtRec : RepMetier.TRefTable
        {
            /// <summary>
            /// On attache les evenement 
            /// </summary>
            public Ref_MvtRec()
                : base("mvtrec")
            {
                // The handler has no body. MiseAJourDesCde still adds mvtrec rows through
                // AddNewClassTable, filling only no_entmvt and no_magasin.
                this.EvConstruction += delegate(object sender, RepMetier.TRefTable.EventArgsConstruction e)
                {
                };
            }
        }

        /// <summary>
        /// Definition des tables de reference pour mouvement magasin
        /// </summary>
        private class Ref_MvtMagasin : RepMetier.TRefTable
        {
            /// <summary>
            /// Constructeur
            /// </summary>
            public Ref_MvtMagasin(long no_collection)
                : base("mvtmagasin")
            {
                // Runs when an mvtmagasin table is built, with no_collection captured from the
                // constructor of the owning mvtent reference.
                this.EvConstruction += delegate(object sender, RepMetier.TRefTable.EventArgsConstruction e)
                {
                    // Line tables under a store movement are built with TypeRW.Write here,
                    // whatever mode the header itself was loaded in.
                    new RepMetier.TClassTables(e.Parent, new MetierMvt.Ref_MvtLig(RepCommon.TypeRW.Write));
                    // Same collection number as the owning mvtent, so the AutoCode registered
                    // below can take no_collection as its second argument.
                    e.Parent["no_collection"] = no_collection;
                    e.Parent.SetLecture("flag", 0);
                    e.Parent.SetLecture("maj", 0);
                    e.Parent.SetLecture("annulation", false);
                    e.Parent.SetLecture("anciencode", string.Empty);
                    e.Parent.SetLecture("tag", string.Empty);
                    e.Parent.SetLecture("sens", 0);
                    e.Parent.SetLecture("action", false);
                    e.Parent.SetLecture("coef_pa", decimal.One);

                    // AutoCode is registered with code_ent as its first argument and no_collection
                    // and typeent as the next two. The code is left to the table's
                    // auto-calculation list rather than being assigned here.
                    e.Parent.AddAutoCalcul(new RepGestionBase.Replication.AutoCode("code_ent", "no_collection", "typeent", string.Empty));
                };
            }
        }

        /// <summary>
        /// Definition des tables de reference pour mouvement magasin
        /// </summary>
        private class Ref_MvtMagasinLien : RepMetier.TRefTable
        {
            /// <summary>
            /// Constructeur
            /// </summary>
            public Ref_MvtMagasinLien() : base("mvtmagasinlien")
            {
                // IWUpdateInsert is set on the reference before the construction handler is
                // attached, and only mvtmagasinlien among the tables declared here gets it.
                this.TypeInsWrite = RepMetier.TypeInsWrite.IWUpdateInsert;
                this.EvConstruction += delegate(object sender, RepMetier.TRefTable.EventArgsConstruction e)
                {
                    e.Parent.SetLecture("tag", string.Empty);
                };
            }
        }

        /// <summary>
        /// Definition des tables de reference pour ligne de mouvement
        /// </summary>
        private class Ref_MvtLig : RepMetier.TRefTable
        {
            /// <summary>
            /// Constructeur
            /// </summary>
            public Ref_MvtLig(RepCommon.TypeRW TypeRW)
                : base("mvtlig")
            {
                // The mode is stored on the reference and also captured by the handler. The
                // handler hands the same mode to the nested mvtdet reference, so a line table and
                // its details share one read/write mode.
                this.TypeRW = TypeRW;
                this.EvConstruction += delegate(object sender, RepMetier.TRefTable.EventArgsConstruction e)
                {
                    new RepMetier.TClassTables(e.Parent, new MetierMvt.Ref_MvtDet(TypeRW));
                    e.Parent.SetLecture("flag", 0);
                    e.Parent.SetLecture("maj", 0);
                    // code_ligne is computed with no_mvtmagasin as its second argument, and
                    // ligmulti gets its own AutoMulti calculation. Both are added after the flag
                    // and maj columns are set.
                    e.Parent.AddAutoCalcul(new RepGestionBase.Replication.AutoCode("code_ligne", "no_mvtmagasin", string.Empty, string.Empty));
                    e.Parent.AddAutoCalcul(new RepGestionBase.Replication.AutoMulti("ligmulti"));
                };
            }
        }

        /// <summary>
        /// Classe metier des diffusion des mouvement entre magasin
        /// </summary>
        public class MetierDiff : IMetierData
        {
            #region ImetierData

            /// <summary>
            /// Les colonnes des modalité de critérisation dans le csv
            /// </summary>
            private object[] _ModCrit;
            /// <summary>
            /// Les libelle de taille dans le csv
            /// </summary>
            private object[] _Taille;
            /// <summary>
            /// le message d'erreur dans le csv 
            /// </summary>
            private string _Erreur;
            /// <summary>
            /// le type de ligne 
            /// </summary>
            private RepGestionBase.Utilitaire.Typeligne _Typeligne;
            /// <summary>
            /// la qte dans le csv 
            /// </summary>
            private int _Qte;
            /// <summary>
            /// le nom de la collection dans le csv 
            /// </summary>
            private string _Collection;
            /// <summary>
            /// le code commande dans le csv 
            /// </summary>
            private long _Code_Bon;
            /// <summary>
            /// Les modalités de critérisation
            /// </summary>
            public object[] ModCrit { get { return _ModCrit; } }
            /// <summary>
            /// Les libellé de taiile
            /// </summary>
            public object[] Taille { get { return _Taille; } }
            /// <summary>
            /// le code d'erreur
            /// </summary>
            public string Erreur { get { return _Erreur; } }
            /// <summary>
            /// type de ligne
            /// </summary>
            public RepGestionBase.Utilitaire.Typeligne Typeligne { get { return _Typeligne; } }
            /// <summary>
            /// qte dans le csv 
            /// </summary>
            public int Qte { get { return _Qte; } }
            /// <summary>
            /// nom de la collection 
            /// </summary>
            public string Collection { get { return _Collection; } }
            /// <summary>
            /// code bon de commande dans le csv 
            /// </summary>
            public long Code_Bon { get { return _Code_Bon; } }

            /// <summary>
            /// Constructeur qui permet de renseigner tous les champs 
            /// </summary>
            /// <param name="ModCrit">Les colonnes des modalité de critérisation dans le csv</param>
            /// <param name="Taille">Les libelle de taille dans le csv</param>
            /// <param name="Erreur">le message d'erreur dans le csv</param>
            /// <param name="Typeligne">le type de ligne</param>
            /// <param name="Qte">la qte dans le csv</param>
            /// <param name="Collection">le nom de la collection dans le csv</param>
            /// <param name="Code_Bon">le code commande dans le csv</param>            
            public MetierDiff(object[] ModCrit, object[] Taille, string Erreur, RepGestionBase.Utilitaire.Typeligne Typeligne, int Qte, string Collection = "", long Code_Bon = 0)
            {
                // Arrays are kept by reference, so later changes to the caller's ModCrit or Taille
                // arrays show through the properties. Collection defaults to an empty string and
                // Code_Bon to 0 when the caller omits them.
                this._ModCrit = ModCrit;
                this._Taille = Taille;
                this._Erreur = Erreur;
                this._Typeligne = Typeligne;
                this._Qte = Qte;
                this._Collection = Collection;
                this._Code_Bon = Code_Bon;
            }

            #endregion
        }

        /// <summary>
        /// Metier des actions pour des lignes mouvement
        /// </summary>
        public class MetierAction : RepMetier.CMetier
        {
            #region Ref_Action

            /// <summary>
            /// Ref des actions
            /// </summary>
            public class Ref_Action : RepMetier.TRefTable
            {
                #region Constructeur

                /// <summary>
                /// Constructeur
                /// </summary>
                public Ref_Action()
                    : base("mvtmagasin")
                {
                    this.EvConstruction += delegate(object sender, RepMetier.TRefTable.EventArgsConstruction e)
                    {
                        // ForceAll to None runs first, then two columns are reopened:
                        // no_mvtmagasin for reading and action as the only writable column.
                        // Reversing the order would let ForceAll undo the two exceptions.
                        e.Parent.Comportement.ForceAll(RepCommon.TypeRW.None);
                        e.Parent.Comportement.Force(RepCommon.TypeRW.Read, "no_mvtmagasin");
                        e.Parent.Comportement.Force(RepCommon.TypeRW.ReadWrite, "action");
                    };

                    // Rows created through AddNewClassTable must pass an object[] as Champs with
                    // at least three items, in the order no_mvtmagasin, no_magasin, action. Any
                    // other value fails the cast or dereference, and a shorter array throws
                    // IndexOutOfRangeException.
                    this.EvAddNewClassTable += delegate(object sender, RepMetier.TRefTable.EventArgsAddNewClassTable e)
                    {
                        //Nouvelle ligne avec le no_mvtmagasin passé en parammetre dans l'objet params
                        e.ClassTable["no_mvtmagasin"] = ((object[])e.Champs)[0];
                        e.ClassTable["no_magasin"] = ((object[])e.Champs)[1];
                        e.ClassTable["action"] = ((object[])e.Champs)[2];
                    };
                }

                #endregion
            }

            #endregion
            /// <summary>
            /// Protected method to define the class tables
            /// </summary>
            /// <param name="Parent"></param>
            /// <param name="ContexteCMetier"></param>
            /// <returns></returns>
            protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
            {
                // A single collection is returned, so ClassTables[0] in the methods below always
                // designates the Ref_Action rows of mvtmagasin.
                return new[] { new TClassTables(Parent, new Ref_Action(), ContexteCMetier) };
            }

            /// <summary>
            /// load les lignes de magasin
            /// </summary>
            /// <param name="Nos">liste des no_mvtmagasin a load</param>
            /// <param name="CM">Contexte metier</param>
            public void Load(RepGestionBase.ContexteMetier CM, List<String> Nos)
            {
                // Builds a condition of the form alias.column IN(list) from the Ref_Action alias
                // and its NomNo_Interne, with the list produced by StringSQL.GenerationIN from
                // Nos, and passes it to the inherited Load. Example: Nos holding "12" and "15"
                // loads the rows whose internal number is 12 or 15.
                Load(CM, new ChampWhere((this.ClassTables[0].Comportement).Alias, String.Format("{0}.{1} IN({2})",
                    (this.ClassTables[0].Comportement).Alias,
                    (this.ClassTables[0].Comportement).NomNo_Interne,
                    StringSQL.GenerationIN(Nos)), "", ""));
            }

            /// <summary>
            /// Permet de changer la valeur du champs action pour tous les no_mvtmagain load
            /// </summary>
            /// <param name="Action">Action</param>
            public void SetAction(bool Action)
            {
                // Changes every row currently loaded, so Load must run first. With nothing loaded
                // the loop does nothing.
                foreach (RepMetier.TClassTable Table in this.ClassTables[0])
                {
                    Table["action"] = Action;
                }
            }

            /// <summary>
            /// Permet de changer la valeur du champs action pour un no_mvtmagain
            /// </summary>
            /// <param name="no_ent">no_mvtmagasin</param>
            /// <param name="Action">action</param>
            public void SetAction(String no_ent, bool Action)
            {
                foreach (RepMetier.TClassTable Table in this.ClassTables[0])
                {
                    // The assignment targets GetNo(no_ent), not the loop variable, so the row
                    // numbered no_ent receives Action. The loop only decides how many times that
                    // happens, and with no row loaded the value is never set.
                    this.ClassTables[0].GetNo(no_ent)["action"] = Action;
                }
            }

            /// <summary>
            /// Bool check data 
            /// </summary>
            /// <returns>Liste vide</returns>
            public override List<int> ListCheckData(RepGestionBase.ContexteMetier ContexteMetier)
            {
                // No check codes are produced; every call returns a new empty list.
                List<int> ret = new List<int>();
                return ret;
            }
        }

        /// <summary>
        /// creer le bon commande et valide la reception sur une transfert
        /// </summary>
        /// <param name="ContexteMetier">contexte metier</param>
        public void MiseAJourDesCde(RepGestionBase.ContexteMetier ContexteMetier)
        {
            // Tax sets are cached per no_groupe_taxe for the whole call, so each tax group is read
            // at most once across all critmod passes and order headers.
            Dictionary<long, LTaxes> _taxes = new Dictionary<long, LTaxes>();

            List<Int64> listcritmod = new List<long>();
            // Collects the distinct no_critmod of the current movement's lines. The LEFT JOINs
            // yield NULL for a store movement without lines, which the IsDBNull check skips. Each
            // value kept drives one full matching and writing pass below.
            ContexteMetier.SQLReader(string.Format(@"SELECT distinct no_critmod 
                                                            FROM mvtent 
                                                            LEFT JOIN mvtmagasin USING(no_mvtent) 
                                                            LEFT JOIN mvtlig USING(no_mvtmagasin) WHERE no_mvtent = {0}",
                                                            this.GetMvtEntNoMvtEnt()),
                    delegate(SQLReaderResult data)
                    {
                        if (!data.DataReader.IsDBNull(0))
                            listcritmod.Add(data.DataReader.GetInt64(0));
                    });

            Dictionary<Int64, REntMvt> dicEntMvt = new Dictionary<long, REntMvt>();
            // One reception header is prepared per order keyed in _DicCde, before any matching. It
            // is written only if one of that order's lines later receives a quantity.
            // Dictionary.Add throws if the same no_entcde comes back twice.
            ContexteMetier.SQLReader(string.Format("SELECT no_entcde, no_fournisseur FROM entcde WHERE no_entcde IN({0})",
                StringSQL.GenerationIN(this._DicCde.Keys)),
                   delegate(SQLReaderResult data)
                   {
                       Int64 no_fournisseur = data.DataReader.GetInt64(1);
                       Int64 no_entcde = data.DataReader.GetInt64(0);
                       REntMvt entmvt = new REntMvt();
                       // A zero coefficient from GetMvtCdeCoefPa is replaced by 1. The same zero
                       // test is used later to choose between PA_HC times this coefficient and the
                       // order's own PA.
                       if (GetMvtCdeCoefPa() != decimal.Zero)
                           entmvt.Coef_Pa = GetMvtCdeCoefPa();
                       else
                           entmvt.Coef_Pa = Decimal.One;
                       entmvt.Date_Ent = GetMvtEntDateValeur();
                       entmvt.Flag_Type = TypeMvt.Reception;
                       entmvt.No_Collection = GetMvtEntNoCollection().ToString();
                       entmvt.No_Fournisseur = no_fournisseur.ToString();
                       // The header belongs to the receiving store from GetMagasinReception. The
                       // supplier comes from the order and the date is the movement's value date.
                       entmvt.No_Magasin = GetMagasinReception().ToString();
                       entmvt.No_Entcde = no_entcde.ToString();
                       entmvt.Frais = decimal.Zero;
                       entmvt.Libelle = LoadResources.LoadPack.StringFormat("Réception sur transfert");
                       // MAJ starts at -1. Once a header has a number, the block at the end of
                       // each pass updates its maj to 2.
                       entmvt.MAJ = -1;
                       entmvt.TagMvt = string.Empty;
                       dicEntMvt.Add(no_entcde,entmvt);                       
                   });
            // Each critmod is handled on its own: transfer lines, open order lines and all
            // matching state are rebuilt per pass. dicEntMvt and _taxes are shared between passes.
            foreach (Int64 crit in listcritmod)
            {
                /// liste des transfert
                List<TransfertInfo> listinfotra = new List<TransfertInfo>();
                // Reads the current movement's transfer details for the receiving store and this
                // critmod. no_magasinlien becomes the requesting store, and lt.ordre is the size
                // position used to match order lines. Qt_Liv is not read here; only the matching
                // passes add to it.
                ContexteMetier.SQLReader(string.Format(@"SELECT qt_cde, mm.no_magasinlien, lt.ordre, lt.no_libtaille, a.no_critmod
                                                            FROM mvtent AS e
                                                            LEFT JOIN mvtmagasin AS mm USING(no_mvtent) 
                                                            LEFT JOIN mvtlig AS l USING(no_mvtmagasin)
                                                            LEFT JOIN mvtdet AS d USING(no_mvtlig) 
                                                            LEFT JOIN article AS a USING(no_article)
                                                            LEFT JOIN libtaille AS lt USING(no_libtaille)
                                                            WHERE e.no_mvtent = {0} and mm.no_magasin = {1} AND l.no_critmod = {2}", this.GetMvtEntNoMvtEnt(), this.GetMagasinReception(), crit),
                   delegate(SQLReaderResult data)
                   {
                       TransfertInfo t = new TransfertInfo();
                       t.Qt_Cde = data.DataReader.GetInt32(0);
                       t.No_MagasinDemande = data.DataReader.GetInt64(1);
                       t.Ordre = data.DataReader.GetInt32(2);
                       t.No_LibTaille = data.DataReader.GetInt64(3);
                       t.No_CritMod = data.DataReader.GetInt64(4);
                       listinfotra.Add(t);
                   });
                /// liste des cde en cours globale
                Dictionary<int, Dictionary<Int64, List<CdeArt>>> dicCde = new Dictionary<int, Dictionary<Int64, List<CdeArt>>>();
                /// liste des cde en cours sur critmod
                Dictionary<Int64, Dictionary<Int64, List<CdeArt>>> dicCdecrit = new Dictionary<Int64, Dictionary<Int64, List<CdeArt>>>();
                /// liste des cde a valider reception
                Dictionary<Int64, Dictionary<Int64, List<CdeArt>>> dicCdeRecep = new Dictionary<Int64, Dictionary<Int64, List<CdeArt>>>();
                // Reads the open order details for this critmod in the orders keyed in _DicCde.
                // The outstanding quantity is computed as qt_cde - qt_liv - qt_ann; for example,
                // 10 ordered, 4 delivered and 1 cancelled gives 5.
                ContexteMetier.SQLReader(string.Format(@"SELECT d.qt_cde - d.qt_liv - d.qt_ann, a.no_libtaille, d.no_detcde, d.pa_hc, d.pa, d.pv, lt.ordre, e.no_magasin, l.no_ligcde, e.no_entcde, c.pm, mo.no_groupe_taxe, l.no_critmod
                                                                FROM detcde AS d
                                                                LEFT JOIN ligcde AS l USING(no_ligcde)
                                                                LEFT JOIN entcde AS e USING(no_entcde)
                                                                LEFT JOIN critmod AS c USING(no_critmod)
                                                                LEFT JOIN modele AS mo USING(no_modele)
                                                                LEFT JOIN article AS a USING(no_article) 
                                                                LEFT JOIN libtaille AS lt USING(no_libtaille)
                                                                WHERE l.no_entcde IN({0}) AND l.no_critmod = {1}", 
                                                                StringSQL.GenerationIN(this._DicCde.Keys),crit),
                   delegate(SQLReaderResult data)
                   {
                       CdeArt c = new CdeArt();                       
                       c.QteCde = data.DataReader.GetInt32(0);
                       c.No_LibTaille = data.DataReader.GetInt64(1);
                       c.No_DetCde = data.DataReader.GetInt64(2);
                       c.PA_HC = data.DataReader.GetDecimal(3);
                       c.PA = data.DataReader.GetDecimal(4);
                       c.PV = data.DataReader.GetDecimal(5);
                       c.Order = data.DataReader.GetInt32(6);
                       c.No_Magasin = data.DataReader.GetInt64(7);
                       c.no_ligcde = data.DataReader.GetInt64(8);
                       c.no_entcde = data.DataReader.GetInt64(9);
                       c.PM = data.DataReader.GetBoolean(10);
                       c.no_groupe_taxe = data.DataReader.GetInt64(11);
                       c.no_critmod = data.DataReader.GetInt64(12);
                       // The same CdeArt object goes into three indexes: by size order then store,
                       // by order header then order line, and by critmod then libtaille. A
                       // quantity added to qteLiv through one index is seen through the other two.
                       if (!dicCde.ContainsKey(c.Order))
                           dicCde.Add(c.Order, new Dictionary<long, List<CdeArt>>());
                       if (!dicCde[c.Order].ContainsKey(c.No_Magasin))
                           dicCde[c.Order].Add(c.No_Magasin, new List<CdeArt>());
                       dicCde[c.Order][c.No_Magasin].Add(c);

                       if (!dicCdeRecep.ContainsKey(c.no_entcde))
                           dicCdeRecep.Add(c.no_entcde, new Dictionary<long, List<CdeArt>>());
                       if (!dicCdeRecep[c.no_entcde].ContainsKey(c.no_ligcde))
                           dicCdeRecep[c.no_entcde].Add(c.no_ligcde, new List<CdeArt>());
                       dicCdeRecep[c.no_entcde][c.no_ligcde].Add(c);

                       if (!dicCdecrit.ContainsKey(c.no_critmod))
                           dicCdecrit.Add(c.no_critmod, new Dictionary<long, List<CdeArt>>());
                       if (!dicCdecrit[c.no_critmod].ContainsKey(c.No_LibTaille))
                           dicCdecrit[c.no_critmod].Add(c.No_LibTaille, new List<CdeArt>());
                       dicCdecrit[c.no_critmod][c.No_LibTaille].Add(c);
                   });

                // pour chaque ligne du mvtent on essaye de trouver un cde en cours pour le même artilce (taille same magasin)
                foreach (TransfertInfo t in listinfotra)
                {
                    // The first pass uses only order lines of the same size order placed by the
                    // store that requested the transfer. A line whose open quantity covers the
                    // whole remaining transfer takes all of it; otherwise it takes what it still
                    // has open. Example: 5 to place over lines with 3 and 4 open gives 3 to the
                    // first and 2 to the second.
                    if ((t.Qt_Cde - t.Qt_Liv) > 0)
                    {
                        if (dicCde.ContainsKey(t.Ordre))
                        {
                            if (dicCde[t.Ordre].ContainsKey(t.No_MagasinDemande))
                            {
                                foreach (CdeArt c in dicCde[t.Ordre][t.No_MagasinDemande])
                                {
                                    // Once the transfer is fully placed its remaining quantity is
                                    // 0, so this branch still matches later lines but adds 0 to
                                    // them.
                                    if (c.QteCde - c.qteLiv >= t.Qt_Cde - t.Qt_Liv)
                                    {
                                        int qte = t.Qt_Cde - t.Qt_Liv;
                                        c.qteLiv += qte;
                                        t.Qt_Liv += qte;
                                    }
                                    else if (c.QteCde - c.qteLiv > 0 && t.Qt_Cde - t.Qt_Liv > 0)
                                    {
                                        int qte = c.QteCde - c.qteLiv;
                                        c.qteLiv += qte;
                                        t.Qt_Liv += qte;
                                    }
                                }
                            }
                        }
                    }
                }

                // pour chaque ligne du mvtent on essaye de trouver un cde en cours pour le même artilce (taille) 
                foreach (TransfertInfo t in listinfotra)
                {
                    // The second pass applies the same rule as the first, but over order lines
                    // from every store, and only for what the first pass could not place.
                    if ((t.Qt_Cde - t.Qt_Liv) > 0)
                    {
                        if (dicCde.ContainsKey(t.Ordre))
                        {
                            foreach (Int64 no_mag in dicCde[t.Ordre].Keys)
                            {
                                foreach (CdeArt c in dicCde[t.Ordre][no_mag])
                                {
                                    if (c.QteCde - c.qteLiv >= t.Qt_Cde - t.Qt_Liv)
                                    {
                                        int qte = t.Qt_Cde - t.Qt_Liv;
                                        c.qteLiv += qte;
                                        t.Qt_Liv += qte;
                                    }
                                    else if (c.QteCde - c.qteLiv > 0 && t.Qt_Cde - t.Qt_Liv > 0)
                                    {
                                        int qte = c.QteCde - c.qteLiv;
                                        c.qteLiv += qte;
                                        t.Qt_Liv += qte;
                                    }
                                }
                            }
                        }
                    }
                }

                // si on a pas de bon de commande on créer la ligne sur le libtaille sur un art trouver  component pour chaque ligne du mvtent on essaye de trouver un cde en cours pour le même artilce (taille) 
                foreach (TransfertInfo t in listinfotra)
                {
                    // The third pass places whatever is still left, without regard to the open
                    // quantities of the order lines.
                    if ((t.Qt_Cde - t.Qt_Liv) > 0)
                    {
                        if (dicCde.ContainsKey(t.Ordre))
                        {
                            foreach (Int64 no_mag in dicCde[t.Ordre].Keys)
                            {
                                foreach (CdeArt c in dicCde[t.Ordre][no_mag])
                                {
                                    // The first order line reached receives the whole remainder,
                                    // which then drops to 0, so later lines add 0. That line's
                                    // delivered quantity can therefore exceed what it had open.
                                    int qte = t.Qt_Cde - t.Qt_Liv;
                                    c.qteLiv += qte;
                                    t.Qt_Liv += qte;
                                }
                            }
                        }
                        else if (dicCdecrit.ContainsKey(t.No_CritMod) && !dicCdecrit[t.No_CritMod].ContainsKey(t.No_LibTaille))
                        {
                            // Reached only when no order line has this size order. If the critmod
                            // has order lines but none for this libtaille, the first line found
                            // for the critmod serves as a template for prices, tax group, store
                            // and order line.
                            CdeArt carchetype = null;
                            foreach(Int64 k in dicCdecrit[t.No_CritMod].Keys)
                            {
                                foreach (CdeArt c in dicCdecrit[t.No_CritMod][k])
                                {
                                    carchetype = c;
                                    break;
                                }
                                break;
                            }
                            if (carchetype != null)
                            {
                                // Every CdeArt in dicCdecrit is also in dicCdeRecep under its
                                // order and order line, so this test holds for any template taken
                                // above.
                                if (dicCdeRecep.ContainsKey(carchetype.no_entcde) && dicCdeRecep[carchetype.no_entcde].ContainsKey(carchetype.no_ligcde))
                                {
                                    // The new entry has no order detail (No_DetCde 0) and a zero
                                    // ordered quantity. It is registered under this libtaille and
                                    // appended to the template's order line, so the validation
                                    // loop writes it.
                                    CdeArt c = new CdeArt();
                                    c.no_critmod = carchetype.no_critmod;
                                    c.No_DetCde = 0;
                                    c.no_entcde = carchetype.no_entcde;
                                    c.no_groupe_taxe = carchetype.no_groupe_taxe;
                                    c.No_LibTaille = t.No_LibTaille;
                                    c.no_ligcde = carchetype.no_ligcde;
                                    c.No_Magasin = carchetype.No_Magasin;
                                    c.Order = t.Ordre;
                                    c.PA = carchetype.PA;
                                    c.PA_HC = carchetype.PA_HC;
                                    c.PM = carchetype.PM;
                                    c.PV = carchetype.PV;
                                    c.QteCde = 0;
                                    c.qteLiv = 0;
                                    List<CdeArt> listcde = new List<CdeArt>();
                                    listcde.Add(c);
                                    dicCdecrit[t.No_CritMod].Add(t.No_LibTaille, listcde);
                                    dicCdeRecep[carchetype.no_entcde][carchetype.no_ligcde].Add(c);
                                }
                                int qte = t.Qt_Cde - t.Qt_Liv;
                                // The remainder goes to the first entry for this libtaille, and
                                // t.Qt_Liv is left unchanged here.
                                dicCdecrit[t.No_CritMod][t.No_LibTaille][0].qteLiv += qte;
                            }
                        }
                    }
                }

                #region validation cde en cours (creation mvtent)

                // An order is validated only if at least one of its lines received a nonzero
                // quantity in this critmod pass.
                foreach (Int64 no_entcde in dicCdeRecep.Keys)
                {
                    Boolean avalider = false;
                    foreach (Int64 no_ligcde in dicCdeRecep[no_entcde].Keys)
                    {
                        foreach (CdeArt c in dicCdeRecep[no_entcde][no_ligcde])
                        {
                            if (c.qteLiv != 0)
                            {
                                avalider = true;
                                break;
                            }
                            if (avalider)
                                break;
                            
                        }
                    }
                    if (avalider)
                    {
                        REntMvts entmvts = new REntMvts();
                        entmvts.Add(dicEntMvt[no_entcde]);
                        // When ReadOk is false, the header is written first and the entmvt
                        // internal number returned by SendToReplicateur is stored on it. The lines
                        // written below reference that number through No_Interne, and later passes
                        // reuse the same REntMvt.
                        if (!dicEntMvt[no_entcde].ReadOk())
                        {
                            Instructions instructions = entmvts.InstructionWrite();                            
                            string no_interne = ContexteMetier.SendToReplicateur(instructions).ReturnNo_Interne("entmvt");
                            dicEntMvt[no_entcde].SetNoInterne(no_interne);
                        }
                        // ForceNew is applied to the collection after the header has its number
                        // and before any line is attached.
                        entmvts.ForceNew();
                        // Each order line is built and written on its own. An order line with
                        // nothing delivered still triggers a write of the header collection.
                        foreach (Int64 no_ligcde in dicCdeRecep[no_entcde].Keys)
                        {
                            avalider = false;
                            foreach (CdeArt c in dicCdeRecep[no_entcde][no_ligcde])
                            {
                                if (c.qteLiv != 0)
                                {
                                    avalider = true;
                                    break;
                                }
                            }
                            if (avalider)
                            {
                                // One reception line is created per order line, tied to the
                                // current critmod and to the header's internal number.
                                RLigMvt ligmvt = new RLigMvt();
                                ligmvt.No_Critmod = crit.ToString();
                                ligmvt.No_Ligcde = no_ligcde.ToString();
                                ligmvt.No_Entmvt = dicEntMvt[no_entcde].No_Interne;
                                dicEntMvt[no_entcde].LigMvts.Add(ligmvt);
                                foreach (CdeArt c in dicCdeRecep[no_entcde][no_ligcde])
                                {
                                    // A tax set is read on first use of its group, for the
                                    // header's date and the receiving store, and then cached in
                                    // _taxes.
                                    if (!_taxes.ContainsKey(c.no_groupe_taxe))
                                    {
                                        ContexteMetier.SQLReader(delegate(RepGestionSQL.SQLDirectReader Reader)
                                        {
                                            LGroupe_Taxe t = LGroupe_Taxe.CreateOnGroupe_Taxe(c.no_groupe_taxe.ToString(), dicEntMvt[no_entcde].Date_Ent, GetMagasinReception().ToString(), Reader);
                                            _taxes.Add(c.no_groupe_taxe, t.Taxes);
                                        });
                                    }
                                    // PM is copied from each detail in turn, so the last detail of
                                    // the order line decides the value.
                                    ligmvt.PM = c.PM;
                                    // Details with nothing delivered produce no reception detail.
                                    if (c.qteLiv != 0)
                                    {
                                        RDetMvt detmvt = new RDetMvt();
                                        Int64 no_article = 0;
                                        Decimal pa_hc = 0; Decimal pv = 0;
                                        // Looks for an existing article of this critmod in the
                                        // header's store with the same size order. If several rows
                                        // match, the last one read wins, and 0 means none was
                                        // found.
                                        ContexteMetier.SQLReader(string.Format(@"SELECT no_article, pa_hc, pva
                                                            FROM article AS a
                                                            LEFT JOIN libtaille AS lt USING(no_libtaille)
                                                            WHERE no_critmod = {0} and no_magasin = {1} AND ordre = {2}", crit, dicEntMvt[no_entcde].No_Magasin, c.Order),
                                           delegate(SQLReaderResult data)
                                           {                                                
                                               no_article = data.DataReader.GetInt64(0);  
                                               pa_hc =  data.DataReader.GetDecimal(1);
                                               pv =  data.DataReader.GetDecimal(2);
                                           });
                                        if (no_article != 0)
                                        {
                                            detmvt.No_Article = no_article.ToString();
                                            // For a PM entry built from a template (No_DetCde 0),
                                            // prices come from the found article: its pa_hc
                                            // becomes both PA_HC and PA, and its pva becomes PV.
                                            if (c.PM && c.No_DetCde == 0)
                                            {
                                                c.PA_HC = pa_hc;
                                                c.PA = pa_hc;
                                                c.PV = pv;
                                            }
                                        }
                                        else
                                        {
                                            // No article exists yet, so one is described from the
                                            // order line's prices and attached to the detail
                                            // through SetArticle.
                                            RArticle art = new RArticle();
                                            art.No_Critmod = ligmvt.No_Critmod;
                                            art.No_LibTaille = c.No_LibTaille.ToString();
                                            art.No_Magasin = dicEntMvt[no_entcde].No_Magasin;
                                            art.PA_HC = c.PA_HC;
                                            // Example: PA_HC 10 with a header coefficient of 2.5
                                            // gives PA 25. With a zero mvtcde coefficient the
                                            // order's PA is used as is.
                                            if (GetMvtCdeCoefPa() != decimal.Zero)
                                                art.PA = c.PA_HC * dicEntMvt[no_entcde].Coef_Pa;
                                            else
                                                art.PA = c.PA;
                                            art.PVA = c.PV;
                                            detmvt.SetArticle(art);
                                        }                                        
                                        // The quantity received is the total placed on this order
                                        // detail by the three passes.
                                        detmvt.Qt_Liv += c.qteLiv;
                                        // Entries built from a template have no order detail and
                                        // get an empty No_DetCde.
                                        if (c.No_DetCde != 0)
                                            detmvt.No_DetCde = c.No_DetCde.ToString();
                                        else
                                            detmvt.No_DetCde = string.Empty;
                                        detmvt.No_LibTaille = c.No_LibTaille.ToString();
                                        detmvt.PA_HC = c.PA_HC;
                                        if (GetMvtCdeCoefPa() != decimal.Zero)
                                            detmvt.PA = c.PA_HC * dicEntMvt[no_entcde].Coef_Pa;
                                        else
                                            detmvt.PA = c.PA;
                                        detmvt.PV = c.PV;
                                        // The cached set for this group is always present, because
                                        // the cache lookup above runs for every detail before the
                                        // qteLiv test.
                                        detmvt.SetTaxes(_taxes[c.no_groupe_taxe]);
                                        ligmvt.DetMvts.Add(detmvt);
                                    }
                                }
                            }                            

                            // The collection is written once per order line. LigMvts is cleared
                            // afterwards, so the next write does not resend lines already sent.
                            Instructions instructions = entmvts.InstructionWrite();
                            ContexteMetier.SendToReplicateur(instructions);
                            dicEntMvt[no_entcde].LigMvts.Clear();
                        }
                        {
                            // After each validated order, every numbered header without a mvtrec
                            // row is updated to maj = 2 in one batch, and a mvtrec row is added in
                            // memory for it.
                            Instructions iu = new Instructions();
                            foreach (REntMvt r in dicEntMvt.Values)
                            {
                                // The Any test runs against the mvtrec rows of _MvtEnt, including
                                // rows added just below. It keeps a header from being updated
                                // twice across orders and critmod passes.
                                if (r.ReadOk() && !this._MvtEnt.GetTables("mvtrec").Any(rec => Convert.ToString(rec["no_entmvt"]) == r.No_Interne))
                                {
                                    InstUpdateNoInterne iun = new RepGestionBase.Replication.InstUpdateNoInterne("entmvt", new RepGestionBase.Replication.Field("maj", 2), r.No_Interne);
                                    iu.Add(iun);

                                    //maj classtable (ecrans non rechargés)
                                    TClassTable table_rec = this._MvtEnt.GetTables("mvtrec").AddNewClassTable();
                                    // Keeps the loaded movement in step with the database, so
                                    // screens that are not reloaded show the reception.
                                    table_rec["no_entmvt"] = r.No_Interne;
                                    table_rec["no_magasin"] = GetMagasinReception();
                                }
                            }
                            // The batch is sent only when at least one header was updated.
                            if (iu.Count > 0)
                                ContexteMetier.SendToReplicateur(iu);
                        }
                    }
                }

                #endregion
            }
        }

        /// <summary>
        /// autorise plusieur fournisseur sur le cde transfert ou non
        /// </summary>
        /// <param name="OneFournisseur">true seulement un four false plusieurs</param>
        public void SetOneFournisseurEnCde(Boolean OneFournisseur)
        {
            // Only stores the flag; MiseAJourDesCde does not read it.
            this._OneFournisseurEnCde = OneFournisseur;
        }

        /// <summary>
        /// Public auto-property; MiseAJourDesCde builds its own REntMvts collections and does not
        /// use it.
        /// </summary>
        public TClassWrites<REntMvt> entmvt{ get; set; }
    }
}
