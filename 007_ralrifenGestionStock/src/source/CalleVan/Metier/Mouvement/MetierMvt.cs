/*
 * Builds the list of stores a movement can involve and loads one model with its existing movement
 * lines merged per store and size. GetNomMagasin reads every store that is not in quarantine, with
 * its currency, depot and per-store options, into _DicNomMagasins. GetMagasinFiltre reads from
 * that dictionary, so LoadMagasins must fill it before filtering. The filtered sets give
 * _Magasins, and when Creation is true they also feed _HashMagasin, which _LoadPartiel later uses
 * to limit which article rows are read with the movement lines. Loading, clearing and currency
 * refresh all run under MutexRead. The static helpers only build insert or update instructions for
 * enttrabar and tracode rows.
 */
#region Using

using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Npgsql;
using RepGestionSQL;
using RepGestionBase;
using RepGestionBase.Replication;
using RepCommon;
using RepMetier;
using Filters;
using norteRo.Metier.BaseSetup;


#endregion

namespace norteRo.Metier.Mouvement
{
    public partial class MetierMvt : CMetier, IOptionOArondi
    {
        /// <summary>
        /// Returns one InfoMagasin per store with quarantaine = 0, keyed by no_magasin. The reader
        /// reads columns by position, so the SELECT order must match the indexes used below.
        /// Dictionary.Add throws if the same no_magasin comes back twice.
        /// </summary>
        static Dictionary<long, InfoMagasin> GetNomMagasin(ContexteMetier Contexte)
        {
            Dictionary<long, InfoMagasin> dicnommagasins = new Dictionary<long, InfoMagasin>();

            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT m.code_magasin, m.nom, m.ville, m.t_nomsociete, m.no_magasin, m.no_monnaies, m.t_symbole, m.code_depot ");
            // The five sub-selects become columns 8 to 12 in the order they are appended: 8
            // optionscoeflocal, 9 optionscoefdepot, 10 optionscoefmagasin, 11 the local cession
            // policy, 12 the store cession policy. A store with no matching params_magasin row
            // gets NULL there, and that option then keeps its default value.
            sb.Append(", (select params_value FROM params_magasin WHERE params_key = 'optionscoeflocal' AND params_magasin.no_magasin = m.no_magasin) ");
            sb.Append(", (select params_value FROM params_magasin WHERE params_key = 'optionscoefdepot' AND params_magasin.no_magasin = m.no_magasin) ");
            sb.Append(", (select params_value FROM params_magasin WHERE params_key = 'optionscoefmagasin' AND params_magasin.no_magasin = m.no_magasin) ");

            sb.Append(", (select params_value FROM params_magasin WHERE params_key = 'optionspolitiqueprixcessionvtelocal' AND params_magasin.no_magasin = m.no_magasin) ");
            sb.Append(", (select params_value FROM params_magasin WHERE params_key = 'optionspolitiqueprixcessionvtemagasin' AND params_magasin.no_magasin = m.no_magasin) ");

            sb.Append("FROM magasin AS m ");
            sb.Append("WHERE m.quarantaine = 0");

            Contexte.SQLReader(sb.ToString(), delegate(SQLReaderResult SqlDataResult)
            {
                // Columns 0 to 3 (code_magasin, nom, ville, t_nomsociete) are kept as raw values
                // in Nom, so a DBNull can appear in that array.
                object[] datas_nom = new object[4];
                for (int i = 0; i < 4; i++)
                    datas_nom[i] = SqlDataResult.DataReader.GetValue(i);

                InfoMagasin info = new InfoMagasin();
                info.Nom = datas_nom;
                // no_magasin is column 4 and code_magasin is column 0, read as Int32. no_monnaies
                // and t_symbole are columns 5 and 6.
                info.No_Magasin = SqlDataResult.DataReader.GetInt64(4);
                info.Code_Magasin = SqlDataResult.DataReader.GetInt32(0);
                info.No_Monnaies = SqlDataResult.DataReader.GetInt64(5);
                info.Symbole = SqlDataResult.DataReader.GetString(6);

                // code_depot may be NULL, and No_MagasinDepot is then left at its default.
                if (!SqlDataResult.DataReader.IsDBNull(7))
                    info.No_MagasinDepot = SqlDataResult.DataReader.GetInt64(7);


                if (!SqlDataResult.DataReader.IsDBNull(8))
                    info.OptionsCoefLocal = Convert.ToBoolean(SqlDataResult.DataReader.GetString(8));

                if (!SqlDataResult.DataReader.IsDBNull(9))
                    info.OptionsCoefDepot = StringSQL.SQLToDecimal(SqlDataResult.DataReader.GetString(9));

                if (!SqlDataResult.DataReader.IsDBNull(10))
                    info.OptionsCoefMagasin = StringSQL.SQLToDecimal(SqlDataResult.DataReader.GetString(10));

                if (!SqlDataResult.DataReader.IsDBNull(11))
                    info.OptionsPolitiquePrixCessionVteLocal = Convert.ToBoolean(SqlDataResult.DataReader.GetString(11));

                if (!SqlDataResult.DataReader.IsDBNull(12))
                    info.OptionsPolitiquePrixCessionVteMagasin = (PolitiquePrixCession)Enum.Parse(typeof(PolitiquePrixCession), SqlDataResult.DataReader.GetString(12), true);
                

                // Every store starts inactive. GetMagasinFiltre is what later marks stores active.
                info.ActifPlan = false;

                dicnommagasins.Add(SqlDataResult.DataReader.GetInt64(4), info);
            });

            return dicnommagasins;
        }
        /// <summary>
        /// Fills _HashMagEmis and _HashMagRecept for the configured movement type, then rebuilds
        /// _Magasins. With Load false, the store dictionary and its ActifPlan flags are kept, and
        /// _InitMagasin marks every store in _HashMagasin active again. _HashMagasin is not emptied
        /// here, so ids added by earlier calls stay in it.
        /// </summary>
        protected void LoadMagasins(ContexteMetier Contexte, bool Creation, bool Load = true)
        {
            lock (MutexRead)
            {
                if(Load)
                    _DicNomMagasins = GetNomMagasin(Contexte);

                switch (GetMvtEntTypeEntConfiguration())
                {
                    case TypeRealMvt.Devis:
                    case TypeRealMvt.CommmandeClient:
                    case TypeRealMvt.VenteClient:
                            // Client-side types use one unfiltered store list for both directions,
                            // read with Creation false. Every store returned is therefore set
                            // inactive and none is added to _HashMagasin.
                            _HashMagEmis = GetMagasinFiltre(Contexte, "", false);
                            _HashMagRecept = _HashMagEmis;
                        break;
                    case TypeRealMvt.CommandeInterne:
                    case TypeRealMvt.EmissionStock:
                    case TypeRealMvt.ReceptionStock:
                            // Internal orders, issues and receipts read the sending stores from
                            // the "d" view and the receiving stores from the "c" view. Creation
                            // decides whether those stores become active.
                            _HashMagEmis = GetMagasinFiltre(Contexte, "d", Creation);
                            _HashMagRecept = GetMagasinFiltre(Contexte, "c", Creation);
                        break;
                    default:
                            _HashMagEmis = GetMagasinFiltre(Contexte, "", false);
                            _HashMagRecept = _HashMagEmis;
                        break;
                }

                _InitMagasin(Load);
            }
        }
        /// <summary>
        /// Sets _Magasins to the union of the sending and receiving stores: sending stores first,
        /// then receiving stores that are not already listed. Order inside each set follows HashSet
        /// enumeration.
        /// </summary>
        void _InitMagasin(bool Load = true)
        {
            HashSet<long> magasins = new HashSet<long>();

            foreach (long id in _HashMagEmis)
                magasins.Add(id);

            foreach (long id in _HashMagRecept)
            {
                if (!magasins.Contains(id))
                    magasins.Add(id);
            }

            _Magasins.Clear();
            _Magasins.AddRange(magasins);

            // Restores the active flags when the dictionary was not reloaded. An id in
            // _HashMagasin that is missing from _DicNomMagasins throws KeyNotFoundException.
            if (!Load)
            {
                foreach (long id in _HashMagasin)
                    _DicNomMagasins[id].ActifPlan = true;
            }
        }
        /// <summary>
        /// Runs a store query limited by the user filter and returns the distinct store ids. Sens
        /// "" reads "SELECT m.no_magasin FROM magasin". Sens "d" reads "SELECT m.no_magasind FROM
        /// _view_magasind", so the view must expose a column with that suffix. The filter text,
        /// when not empty, is appended after " AND ".
        /// </summary>
        HashSet<long> GetMagasinFiltre(ContexteMetier Contexte, string Sens, bool Creation)
        {
            UserFilterComponent filterC = Contexte.CreateFilter();
            StringBuilder sb = new StringBuilder();
            
            sb.AppendFormat("SELECT m.no_magasin{0} ", Sens);

            if (Sens == "")
                sb.Append("FROM magasin AS m ");
            else sb.AppendFormat("FROM _view_magasin{0} AS m ", Sens);

            sb.Append("WHERE m.quarantaine = 0");
            string filtre = String.Empty;

            (filterC as FilterComponent).FilterQuery(sb.ToString());

            filtre = (filterC as FilterComponent).SQLFilter;

            if (filtre != "")
            {
                sb.Append(" AND ");
                sb.Append(filtre);
            }
            
            HashSet<long> hastmagasin = new HashSet<long>();

            // Each returned id must already exist in _DicNomMagasins, or the indexer throws. The
            // store's ActifPlan is overwritten with Creation, and only active stores are added to
            // _HashMagasin.
            Contexte.SQLReader(sb.ToString(), delegate(SQLReaderResult SqlDataResult)
            {
                long magasin = SqlDataResult.DataReader.GetInt64(0);

                if (!hastmagasin.Contains(magasin))
                    hastmagasin.Add(magasin);

                InfoMagasin info = _DicNomMagasins[magasin];
                info.ActifPlan = Creation;

                if (info.ActifPlan)
                    _HashMagasin.Add(info.No_Magasin);
            });

            return hastmagasin;
        }


        /// <summary>
        /// Convert.ToInt64 throws on text that is not a number, unlike LoadModele and LoadMvtLig,
        /// which fall back to 0.
        /// </summary>
        public void LoadCritMod(ContexteMetier Contexte, string No_CritMod)
        {
            LoadCritMod(Contexte, Convert.ToInt64(No_CritMod));
        }
        /// <summary>
        /// Data {1, No_CritMod} selects case 1 in _LoadPartiel. The where clauses limit the model
        /// to the one owning this critmod, and the critmod rows to this one.
        /// </summary>
        public void LoadCritMod(ContexteMetier Contexte, long No_CritMod)
        {
            base.LoadPartiel(Contexte, new object[] { 1, No_CritMod }, new ChampWhere[]{
                new ChampWhere("modele", String.Format("modele.no_modele = (SELECT no_modele FROM critmod WHERE no_critmod = {0})", No_CritMod)),
                new ChampWhere("critmod", String.Format("critmod.no_critmod = {0}", No_CritMod))});

        }
        public void LoadModele(ContexteMetier Contexte, string No_Modele)
        {
            // If parsing fails, no_Modele stays 0 and the query asks for modele 0. No Data array
            // is passed here.
            long no_Modele;
            long.TryParse(No_Modele, out no_Modele);
            base.LoadPartiel(Contexte, null, new ChampWhere[]{
                new ChampWhere("modele", String.Format("modele.no_modele = {0}", no_Modele))});
        }
        public void LoadMvtLig(ContexteMetier Contexte, string No_MvtLig)
        {
            long no_MvtLig;
            long.TryParse(No_MvtLig, out no_MvtLig);
            // Data {2, no_MvtLig} selects case 2 in _LoadPartiel. The model and critmod rows are
            // limited to the critmod used by that movement line.
            base.LoadPartiel(Contexte, new object[] { 2, no_MvtLig }, new ChampWhere[]{
                new ChampWhere("modele", String.Format("modele.no_modele = (SELECT no_modele FROM critmod WHERE no_critmod IN(SELECT DISTINCT no_critmod FROM mvtlig WHERE no_mvtlig = {0}))", no_MvtLig)),
                new ChampWhere("critmod", String.Format("critmod.no_critmod IN(SELECT DISTINCT no_critmod FROM mvtlig WHERE no_mvtlig = {0})", no_MvtLig))});
        }

        /// <summary>
        /// Builds a text key "store-direction-link". For example, (12, 1, 7L) gives "12-1-7", and a
        /// null link gives "12-1-0". The link must be a boxed long, because unboxing a boxed int
        /// throws InvalidCastException.
        /// </summary>
        string _CleMag(long No_Magasin, int Sens = 0, object No_MagasinLien=null)
        {
            return String.Format("{0}-{1}-{2}", No_Magasin, Sens, No_MagasinLien==null?0:(long)No_MagasinLien);
        }
        /// <summary>
        /// Collects only the mvtmagasin rows that already have a no_mvtmagasin, meaning rows
        /// already stored. It fills both the id list and the id-to-row map. A repeated id would
        /// make Dictionary.Add throw.
        /// </summary>
        void _GetFiltreMagasin(Dictionary<long, TClassTable> DicMvtMagasin, List<long> MvtMagasins)
        {
            foreach (TClassTable mvt in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
            {
                object no_mvtmagasin = mvt["no_mvtmagasin"];

                if (no_mvtmagasin != null)
                {
                    MvtMagasins.Add((long)no_mvtmagasin);
                    DicMvtMagasin.Add((long)no_mvtmagasin, mvt);
                }
            }
        }

        /// <summary>
        /// Empties everything built from the last loaded model: the mvtlig children of each
        /// mvtmagasin, the model, the articles and the lookup maps. ClassTables is reset to the
        /// header table alone.
        /// </summary>
        void _ClearBuffer()
        {
            _IsSaisie = false;

            foreach (TClassTable tab_mvt in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
            {
                tab_mvt.GetTables("mvtlig").RemoveAll(); ;
            }

            if (_ModeleEnCours != null)
                Clear(_ModeleEnCours);

            _ModeleEnCours = null;

            if (_Articles != null)
                Clear(_Articles);

            _Articles = null;

            _DicMvtLig.Clear();
            _DicMvtDet.Clear();
            _DicMagasinPosTailleArticle.Clear();
            
            if(_Listaille != null)
                _Listaille.Clear();
            _DicDispo.Clear();
            _Listaille = null;
            
            ClassTables = new TClassTable[] { _MvtEnt };
        }
        /// <summary>
        /// Clears the loaded model under the lock and then notifies listeners. Handlers therefore
        /// see an empty model.
        /// </summary>
        public void ClearModele()
        {
            lock (MutexRead)
            {
                _ClearBuffer();

                if (EvChangedModele != null)
                    this.EvChangedModele(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Data must be an object[] whose element 0 is the boxed int load case (1 or 2) and whose
        /// element 1 is the id used in that case's where clause. Everything runs under MutexRead.
        /// Because C# lock is reentrant on the same thread, the nested lock in LoadMonnaies does
        /// not block.
        /// </summary>
        protected override void _LoadPartiel(ContexteMetier Contexte, object Data, params ChampWhere[] ChampWheres)
        {
            lock (MutexRead)
            {
                int InitLoad = (int)((object[])Data)[0];
                object whereexistclause = ((object[])Data)[1];

                Dictionary<long, TClassTable> _DicMvtMagasin = new Dictionary<long, TClassTable>();
                List<long> _MvtMagasins = new List<long>();

                // The previous model and lines are dropped first, so lines from two models are
                // never merged together.
                _ClearBuffer();
            
                List<ChampWhere> wheres = new List<ChampWhere>();
                wheres.AddRange(ChampWheres);
            
                LoadMonnaies(Contexte);
                // La lecture est générées
                ContexteDeLecture clmt = ContexteDeLecture.ReBuildContexteDeLecture( _MvtEnt );

                // On charge le modèle
                TClassTable tclass_modele = new TClassTable(null, new Ref_Modele(), _ContexteCMetier);
                // The model is read with the caller's clauses only. The article store restriction
                // is added to wheres later, so it applies to the movement-line read and not to
                // this one.
                tclass_modele.Read(Contexte, clmt, wheres);

                // Je génére ma table de compatibilité
                Dictionary<long, Dictionary<long, Dictionary<int, TClassTable>>> dicMagasinPosTailleArticle = new Dictionary<long, Dictionary<long, Dictionary<int, TClassTable>>>();

                List<long> _NoCrits = new List<long>();

                TClassTables tcritmods = tclass_modele.GetTables("critmod");

                // Maps store, then critmod magic number, then size order, to the article. This
                // lets each size of each variant in each store be found directly. The critmod ids
                // are also collected for the order query below.
                foreach (TClassTable tcritmod in tcritmods)
                {
                    foreach(TClassTable tarticle in tcritmod.GetTables("article"))
                    {
                        long No_Magasin = (long)tarticle["no_magasin"];
                        int OrdreTaille = (int)tarticle.GetTable("libtaille")["ordre"];

                        AddDicArticle(dicMagasinPosTailleArticle, No_Magasin, tcritmod.MagicNumber, OrdreTaille, tarticle);
                    }
                    _NoCrits.Add((long)tcritmod["no_critmod"]);
                }

                // Sums the quantity still due on the selected orders, computed as qt_cde - qt_ann
                // - qt_liv. The sums are grouped by critmod, size order and store.
                if (IsRecCdeParTra(null))
                {
                    _DicCritModPosTailleQteCde.Clear();
                    _DicCritModMagPosTailleQteCde.Clear();

                    string sqlCdeDispo = String.Format(@"SELECT sum(d.qt_cde - d.qt_ann - d.qt_liv), l.no_critmod, lt.ordre, e.no_magasin
                                                FROM detcde AS d
                                                LEFT JOIN article AS a USING(no_article)
                                                LEFT JOIN libtaille AS lt USING(no_libtaille)
                                                LEFT JOIN ligcde AS l USING(no_ligcde)
                                                LEFT JOIN entcde AS e USING(no_entcde)
                                                WHERE l.no_critmod IN({0}) AND l.no_entcde IN({1})
                                                GROUP BY l.no_critmod, lt.ordre, e.no_magasin", StringSQL.GenerationIN(_NoCrits), StringSQL.GenerationIN(GetNoCdes()));
                    
                    // Fills a total per critmod and size, and a split per store. For example, rows
                    // (critmod 5, order 2, store 10, 3) and (5, 2, 11, 4) give total[5][2] = 7,
                    // perStore[5][10][2] = 3 and perStore[5][11][2] = 4.
                    Contexte.SQLReader(sqlCdeDispo, delegate(SQLReaderResult data)
                    {
                        long NoCritmod = data.DataReader.GetInt64(1);
                        int OrdreTaille = data.DataReader.GetInt32(2);
                        int QteCde = data.DataReader.GetInt32(0);
                        long No_Magasin = data.DataReader.GetInt64(3);

                        if (!_DicCritModPosTailleQteCde.ContainsKey(NoCritmod))
                        {
                            _DicCritModPosTailleQteCde.Add(NoCritmod, new Dictionary<int, int>());
                            _DicCritModMagPosTailleQteCde.Add(NoCritmod, new Dictionary<long, Dictionary<int, int>>());
                        }

                        if (!_DicCritModMagPosTailleQteCde[NoCritmod].ContainsKey(No_Magasin))
                        {
                            _DicCritModMagPosTailleQteCde[NoCritmod].Add(No_Magasin, new Dictionary<int, int>());
                        }


                        if (!_DicCritModPosTailleQteCde[NoCritmod].ContainsKey(OrdreTaille))
                            _DicCritModPosTailleQteCde[NoCritmod].Add(OrdreTaille, QteCde);
                        else _DicCritModPosTailleQteCde[NoCritmod][OrdreTaille] += QteCde;

                        if(!_DicCritModMagPosTailleQteCde[NoCritmod][No_Magasin].ContainsKey(OrdreTaille))
                            _DicCritModMagPosTailleQteCde[NoCritmod][No_Magasin].Add(OrdreTaille, QteCde);
                        else _DicCritModMagPosTailleQteCde[NoCritmod][No_Magasin][OrdreTaille] += QteCde;
                    });
                }
            
                _GetFiltreMagasin(_DicMvtMagasin, _MvtMagasins);
            
                // Article rows read with the movement lines are limited to the stores in
                // _HashMagasin.
                wheres.Add(new ChampWhere("article", String.Format("article.no_magasin IN({0})", StringSQL.GenerationIN(_HashMagasin))));

                if (!IsCreation())
                {
                    // Case 1 limits the lines to one critmod, and case 2 to the critmods of one
                    // movement line. Both also limit the lines to the stored mvtmagasin rows. Any
                    // other value adds no mvtlig clause.
                    switch (InitLoad)
                    {

                        case 1:

                            wheres.Add(new ChampWhere("mvtlig", 
                                String.Format("mvtlig.no_critmod = {0} AND mvtlig.no_mvtmagasin IN({1})", whereexistclause, StringSQL.GenerationIN(_MvtMagasins))));
                            break;
                        case 2:
                            wheres.Add(new ChampWhere("mvtlig",
                                String.Format("mvtlig.no_critmod IN (SELECT DISTINCT no_critmod FROM mvtlig WHERE no_mvtlig = {0}) AND mvtlig.no_mvtmagasin IN({1})", whereexistclause, StringSQL.GenerationIN(_MvtMagasins))));
                            break;
                    }
                    TClassTable tclass_modeles = new TClassTables(null, new Ref_MvtLig(TypeRW.CustomRW), _ContexteCMetier);

                    tclass_modeles.Read(Contexte, clmt, wheres);

                    // Reset so that it ends up holding the manuel value of the last detail created
                    // below. It stays null when no detail is created.
                    _SaisiePrix = null;

                    foreach (TClassTable tclass in tclass_modeles)
                    {
                        TClassTable tclass_critmod = tcritmods.GetNo((long)tclass["no_critmod"]);
                        long no_mvtmagasin = (long)tclass["no_mvtmagasin"];

                        TClassTables tabs_article = tclass_critmod.GetTables("article");

                        // Lines whose mvtmagasin is not among the header's stored rows are
                        // skipped. Lines sharing the same _CleLigne key are merged into one
                        // displayed line.
                        if (_DicMvtMagasin.ContainsKey(no_mvtmagasin))
                        {
                            string key_Ligne = _CleLigne(_DicMvtMagasin[no_mvtmagasin], tclass_critmod.MagicNumber);
                            TClassTable mvt_ligne = null;

                            if (!_DicMvtLig.ContainsKey(key_Ligne))
                            {
                                mvt_ligne = _DicMvtMagasin[no_mvtmagasin].GetTables("mvtlig").AddNewClassTable();
                                mvt_ligne.LienTClassTable(clmt, tclass);

                                _DicMvtLig.Add(key_Ligne, mvt_ligne);
                            }
                            else
                            {
                                mvt_ligne = _DicMvtLig[key_Ligne];
                            }

                            TClassTables tabs_mvt_det = mvt_ligne.GetTables("mvtdet");

                            long no_magasin = (long)_DicMvtMagasin[no_mvtmagasin]["no_magasin"];
                            object no_magasinlien = _DicMvtMagasin[no_mvtmagasin]["no_magasinlien"];
                            int sens = (int)_DicMvtMagasin[no_mvtmagasin]["sens"];

                            foreach (TClassTable tclass_mvtdet in (TClassTable)tclass.GetTables("mvtdet"))
                            {
                                long No_Article = (long)tclass_mvtdet["no_article"];
                                TClassTable tclass_article = ((TClassTable)tabs_article).GetNo(No_Article);

                                TClassTable tclass_libtaille = tclass_article.GetTable("libtaille");
                                int ordre = (int)tclass_libtaille["ordre"];
                                long No_Libtaille = (long)tclass_libtaille["no_libtaille"];

                                long No_Magasin;
                                // _CleDetail returns the detail map for this line's store, link,
                                // variant, size and direction. It also returns in No_Magasin the
                                // key to look up in that map.
                                Dictionary<long, TClassTable> tclass_mvtdet_perm = _CleDetail(no_magasin, no_magasinlien, tclass_critmod.MagicNumber, ordre, sens, out No_Magasin);

                                // Détail non trouvé
                                if (!tclass_mvtdet_perm.ContainsKey(No_Magasin))
                                {
                                    // The first detail seen for a key becomes the displayed detail
                                    // and gets the size order and libtaille copied onto it.
                                    TClassTable tclass_mvtdet_init = tabs_mvt_det.AddNewClassTable();
                                    tclass_mvtdet_init.LienTClassTable(clmt, tclass_mvtdet);
                                    tclass_mvtdet_init["ordre"] = ordre;
                                    tclass_mvtdet_init["no_libtaille"] = No_Libtaille;

                                    // Initialise la saisiePrix
                                    _SaisiePrix = tclass_mvtdet_init["manuel"];
                                    _TarifcationEncours = tclass_mvtdet_init["tarification"];

                                    tclass_mvtdet_perm.Add(No_Magasin, tclass_mvtdet_init);
                                }
                                else
                                {
                                    // On crée le détail qui va venir s'ajouter.
                                    TClassTable tclass_mvtdet_init = new TClassTables(null, new Ref_MvtDet(TypeRW.Read), _ContexteCMetier);
                                    // Later details for the same key are only linked into a
                                    // temporary table so their values can be read. Their four
                                    // quantities are added to the existing detail. For example,
                                    // qt_mvt 3 plus an incoming 2 gives 5.
                                    tclass_mvtdet_init.LienTClassTable(clmt, tclass_mvtdet);
                                
                                    TClassTable MvtDetOrdTailleCoul = tclass_mvtdet_perm[No_Magasin];
                                    
                                    MvtDetOrdTailleCoul["qt_cde"] = (int)MvtDetOrdTailleCoul["qt_cde"] + (int)tclass_mvtdet_init["qt_cde"];
                                    MvtDetOrdTailleCoul["qt_mvt"] = (int)MvtDetOrdTailleCoul["qt_mvt"] + (int)tclass_mvtdet_init["qt_mvt"];
                                    MvtDetOrdTailleCoul["qt_mvtcde"] = (int)MvtDetOrdTailleCoul["qt_mvtcde"] + (int)tclass_mvtdet_init["qt_mvtcde"];
                                    MvtDetOrdTailleCoul["qt_a"] = (int)MvtDetOrdTailleCoul["qt_a"] + (int)tclass_mvtdet_init["qt_a"];
                                }

                            }
                        }
                    }
                }

                // The new maps and model are published only after all reads succeed. An exception
                // before this point leaves the cleared state from _ClearBuffer.
                _DicMagasinPosTailleArticle = dicMagasinPosTailleArticle;
                _ModeleEnCours = tclass_modele;
                _Articles = new TArticles(_ContexteCMetier);

                foreach (TClassTable tab_critmod in (TClassTable)_ModeleEnCours.GetTables("critmod"))
                {
                    long NoCritmod = (long)tab_critmod["no_critmod"];

                    foreach (TClassTable tab_dispoTaille in (TClassTable)tab_critmod.GetTables("dispotaille"))
                    {
                        long No_Libtaille = (long)tab_dispoTaille["no_libtaille"];

                        // Keyed "critmod-libtaille", for example "42-7". A repeated pair in the
                        // model would make Dictionary.Add throw, and _ClearBuffer empties this map
                        // before each load.
                        string key = String.Format("{0}-{1}", NoCritmod, No_Libtaille);
                        _DicDispo.Add(key, tab_dispoTaille);
                    }
                }
                // The event fires before ClassTables is updated, so handlers still see the
                // header-only array set by _ClearBuffer.
                if (EvChangedModele != null)
                    this.EvChangedModele(this, EventArgs.Empty);

                ClassTables = new TClassTable[] { _Articles, _MvtEnt, _ModeleEnCours };
            }
        }

        /// <summary>
        /// Creates the nested maps as needed and stores the article only when the size order is
        /// new. The first article found for a given store, variant and size is kept.
        /// </summary>
        void AddDicArticle(Dictionary<long, Dictionary<long, Dictionary<int, TClassTable>>> DicMagasinPosTailleArticle, long No_Magasin, MagicNumber MagicCritmod, int Ordre, TClassTable Article)
        {
            if (!DicMagasinPosTailleArticle.ContainsKey(No_Magasin))
                DicMagasinPosTailleArticle.Add(No_Magasin, new Dictionary<long, Dictionary<int, TClassTable>>());

            if (!DicMagasinPosTailleArticle[No_Magasin].ContainsKey((long)MagicCritmod.Magic))
                DicMagasinPosTailleArticle[No_Magasin].Add((long)MagicCritmod.Magic, new Dictionary<int, TClassTable>());

            if (!DicMagasinPosTailleArticle[No_Magasin][(long)MagicCritmod.Magic].ContainsKey(Ordre))
                DicMagasinPosTailleArticle[No_Magasin][(long)MagicCritmod.Magic].Add(Ordre, Article);
        }

        // Méthodes publiques
        public List<MvtMagasin> GetMagasins()
        {
            // Follows the order of _Magasins, with sending stores first. Every id must exist in
            // _DicNomMagasins.
            List<MvtMagasin> magasins = new List<MvtMagasin>();

            foreach (long Nomagasin in _Magasins)
            {
                magasins.Add(new MvtMagasin(_DicNomMagasins[Nomagasin], this));
            }
            return magasins;
        }
        public Dictionary<long, MvtMagasin> GetDicMagasins()
        {
            Dictionary<long, MvtMagasin> magasins = new Dictionary<long,MvtMagasin>();

            foreach (long Nomagasin in _Magasins)
                magasins.Add(Nomagasin, new MvtMagasin(_DicNomMagasins[Nomagasin], this));

            return magasins;
        }
        /// <summary>
        /// Scans the whole store dictionary, not just _Magasins, so it can include active stores
        /// outside the current sending and receiving sets.
        /// </summary>
        public List<long> GetMagasinsActif()
        {
            List<long> magasins = new List<long>();

            foreach (KeyValuePair<long, InfoMagasin> kvp in _DicNomMagasins)
            {
                if (kvp.Value.ActifPlan)
                    magasins.Add(kvp.Value.No_Magasin);
            }

            return magasins;
        }
        public List<string> GetMagasinsActifString()
        {
            List<string> magasins = new List<string>();

            foreach (KeyValuePair<long, InfoMagasin> kvp in _DicNomMagasins)
            {
                if (kvp.Value.ActifPlan)
                    magasins.Add(kvp.Value.No_Magasin.ToString());
            }

            return magasins;
        }

        /// <summary>
        /// SetMagasinCheck is called for every known store. SetMagasins silently ignores an unknown
        /// id.
        /// </summary>
        public void SetAllMagasins(bool Actif)
        {
            foreach (KeyValuePair<long, InfoMagasin> kvp in _DicNomMagasins)
                SetMagasinCheck(kvp.Value, Actif);
        }

        public void SetMagasins(long No_Magasin, bool Actif)
        {
            if (_DicNomMagasins.ContainsKey(No_Magasin))
                SetMagasinCheck(_DicNomMagasins[No_Magasin], Actif);
        }

        /// <summary>
        /// Returns each distinct code_ent once. The list order follows HashSet enumeration. Every
        /// mvtmagasin row must hold a non-null long code_ent.
        /// </summary>
        public List<long> GetListCodeEnt()
        {
            HashSet<long> hash = new HashSet<long>();

            foreach (TClassTable Table in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
            {
                long No = (long)Table["code_ent"];
                
                if(!hash.Contains(No))
                    hash.Add(No);
            }

            return hash.ToList();
        }

        /// <summary>
        /// Only sets the flag. The currencies are actually reread by the next LoadMonnaies call,
        /// which runs at the start of _LoadPartiel.
        /// </summary>
        public void ReloadMonnaies()
        {
            lock (MutexRead)
            {
                _ReloadMonnaies = true;
            }
        }
        
        /// <summary>
        /// Reads currencies once and then serves them from cache until ReloadMonnaies is called.
        /// Parities are loaded at _DateValeur only when more than one currency exists. With zero or
        /// one currency, the result is an empty dictionary, so callers must treat empty as a single
        /// currency.
        /// </summary>
        void LoadMonnaies(ContexteMetier Contexte)
        {
            lock (MutexRead)
            {
                if (!_ReloadMonnaies && _DicMonnaies != null)
                    return;
                HashSet<long> hashmonnaie = new HashSet<long>();

                Contexte.SQLReader("select no_monnaies FROM monnaies", delegate(SQLReaderResult data)
                {
                    long monnai = data.DataReader.GetInt64(0);

                    if (!hashmonnaie.Contains(monnai))
                        hashmonnaie.Add(monnai);
                });

                if (hashmonnaie.Count > 1)
                {
                    Dictionary<long, MetierMonnaiesParites> paritesmonnaie = new Dictionary<long, MetierMonnaiesParites>();

                    foreach (long no_monnaie in hashmonnaie)
                    {
                        MetierMonnaiesParites parite = MetierMonnaiesParites.LoadFromParite(Contexte, no_monnaie, _DateValeur);
                        paritesmonnaie.Add(no_monnaie, parite);
                    }

                    _DicMonnaies = paritesmonnaie;
                }
                else _DicMonnaies = new Dictionary<long, MetierMonnaiesParites>();

                _ReloadMonnaies = false;
            }
        }
        // On test si il y a des monnaies différentes
        public bool IsMonnaieUnique()
        {
            HashSet<long> primono = new HashSet<long>();

            foreach (KeyValuePair<long, InfoMagasin> kvp in _DicNomMagasins)
            {
                if (kvp.Value.ActifPlan)
                {
                    if (!primono.Contains(kvp.Value.No_Monnaies))
                        primono.Add(kvp.Value.No_Monnaies);
                }
            }
            
            if (primono.Count <= 1)
                return true;

            return false;
        }

        #region 28122015
        #region Fonctions SQL Static

        /// <summary>
        /// Builds an update of an enttrabar header. libelle is stored in lower case, so a null
        /// Libelle throws. The date and coefficient go through the StringSQL formatters, and the
        /// movement type is stored as its integer value.
        /// </summary>
        public static InstructionUpdate EntTraBar(string Libelle, string No_Collection, TypeUniversalMvt TypeUniversalMvt, DateTime Date, decimal Coef_PA, string no_EntTraBar)
        {
            return new InstructionUpdate("enttrabar", new Field("libelle", Libelle.ToLower()), new Field("no_collection", No_Collection), new Field("soustype", (int)TypeUniversalMvt), new Field("date", StringSQL.FormatSQLDate(Date)), new Field("coef_pa", StringSQL.FormatSQLDecimal(Coef_PA)), no_EntTraBar);
        }
        /// <summary>
        /// The sending store is written to no_magasinlien and the receiving store to no_magasin.
        /// The code is lower-cased and the quantity is stored as text in qte_d.
        /// </summary>
        public static InstructionUpdate TraCode(string Code, int Qte, string No_MagasinEme, string No_MagasinRec, string No_EntTraBar, string No_TraCode)
        {
            return new InstructionUpdate("tracode", new Field("code", Code.ToLower()), new Field("qte_d", Qte.ToString()), new Field("no_magasinlien", No_MagasinEme), new Field("no_magasin", No_MagasinRec), new Field("no_enttrabar", No_EntTraBar), No_TraCode);
        }

        /// <summary>
        /// Builds the header insert with maj -1 and one nested tracode insert in Instructions. The
        /// nested insert sets no no_enttrabar field itself. This overload takes the movement type
        /// after the coefficient, unlike the update overload.
        /// </summary>
        public static InstructionInsert EntTraBar(string Libelle, string No_Collection, 
                DateTime Date, decimal Coef_PA, TypeUniversalMvt TypeUniversalMvt, 
                string Code, int Qte, string No_MagasinD, string No_MagasinC)
        {
            InstructionInsert inst = new InstructionInsert("enttrabar", new Field("libelle", Libelle.ToLower()), new Field("no_collection", No_Collection), new Field("date", StringSQL.FormatSQLDate(Date)), new Field("coef_pa", StringSQL.FormatSQLDecimal(Coef_PA)), 
                    new Field("maj", -1), new Field("soustype", (int)TypeUniversalMvt));
            inst.Instructions.Add(new InstructionInsert("tracode", 
                new Field("code", Code.ToLower()), new Field("qte_d", Qte.ToString()), new Field("no_magasinlien", No_MagasinD), new Field("no_magasin", No_MagasinC)));

            return inst;
        }
        /// <summary>
        /// Builds a standalone tracode insert that names its header through the no_enttrabar value
        /// passed in.
        /// </summary>
        public static InstructionInsert TraCode(string Code, int Qte, string No_MagasinEme, string No_MagasinRec, string No_EntTraBar)
        {
            return new InstructionInsert("tracode", new Field("code", Code.ToLower()), new Field("qte_d", Qte.ToString()), new Field("no_magasinlien", No_MagasinEme), new Field("no_magasin", No_MagasinRec), new Field("No_enttrabar", No_EntTraBar));
        }

        /// <summary>
        /// Only changes the display flags when IsRecCdeParTra(null) is true. The Stock flag then
        /// brings in QtTotalCdeTra and QtCdeTra, and StockFin brings in the two Res flags. When
        /// Stock or StockFin is absent, its matching flags are cleared. For example, Stock|StockFin
        /// gains all four flags, while an input without either loses all four.
        /// </summary>
        MvtTransfert.TypeLigneAffiche AutoTypeLigneAffiche(MvtTransfert.TypeLigneAffiche TypeLigne)
        {
            if (IsRecCdeParTra(null))
            {
                if ((TypeLigne & MvtTransfert.TypeLigneAffiche.Stock) == MvtTransfert.TypeLigneAffiche.Stock)
                {
                    TypeLigne |= MvtTransfert.TypeLigneAffiche.QtTotalCdeTra;
                    TypeLigne |= MvtTransfert.TypeLigneAffiche.QtCdeTra;
                }
                else
                {
                    TypeLigne &= ~MvtTransfert.TypeLigneAffiche.QtTotalCdeTra;
                    TypeLigne &= ~MvtTransfert.TypeLigneAffiche.QtCdeTra;
                }

                if ((TypeLigne & MvtTransfert.TypeLigneAffiche.StockFin) == MvtTransfert.TypeLigneAffiche.StockFin)
                {
                    TypeLigne |= MvtTransfert.TypeLigneAffiche.QtTotalCdeTraRes;
                    TypeLigne |= MvtTransfert.TypeLigneAffiche.QtCdeTraRes;
                }
                else
                {
                    TypeLigne &= ~MvtTransfert.TypeLigneAffiche.QtTotalCdeTraRes;
                    TypeLigne &= ~MvtTransfert.TypeLigneAffiche.QtCdeTraRes;
                }
            }

            return TypeLigne;
        }
        #endregion
        #endregion
    }
}
