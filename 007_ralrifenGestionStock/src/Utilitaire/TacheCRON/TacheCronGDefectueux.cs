/*
 * Runs as a scheduled task that turns returned sale lines flagged as defective into stock movement
 * documents and reports them in an HTML message. Run writes the greeting and signature and calls
 * MetierMvt.AjoutementDefectueux in between. That method reads the matching detvte rows and groups
 * them by store, critmod and article, splitting them by the supplier's gdefectueux mode into
 * outgoing corrective adjustments or per-supplier returns. It marks the rows through the
 * replicator, then builds one document per store inside a transaction. The msg builder and the
 * list of generated documents are shared with a closure handler that appends one line per created
 * document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ralrifen_Systeme.Utilitaire;
using Microsoft.Win32;
using RepGestionSQL;

using TemplateObjet;
using RepMetier;
using RepGestionBase;
using RepGestionBase.Replication;
using RepCommon;

namespace norteRo.Utilitaire
{
	public class TacheCronGDefectueux : ralrifen_Systeme.Utilitaire.CronTacheWithArgs<ParametreDefectueux>
	{
        /// <summary>
        /// IsError starts false and only the catch sets it true, so a normal return always reports
        /// success with the HTML body in Message.
        /// </summary>
        protected override void Run(ContexteReplicateur ctx, CronTache.CronTacheRunOutArgs OutArgs)
        {
            OutArgs.IsError = false;
            try
            {
                StringBuilder msg = new StringBuilder();
                msg.AppendLine("<p class=\"hello\">");
                msg.AppendLine(LoadResources.LoadPack.Translate("Bonjour,"));
                msg.AppendLine("</p>");

                msg.AppendLine("<p>");
                msg.AppendLine(LoadResources.LoadPack.StringFormat("Vous recevez ce message car vous êtes marqué comme étant le destinataire d'une tâche automatisée {0} consistant à produire un export de données."
                    , LoadResources.LoadPack.ProductName));
                msg.AppendLine("</p>");

                msg.AppendLine(LoadResources.LoadPack.Translate("Voici la liste des bons d'ajustements générés"));

                MetierMvt metier = new MetierMvt();
                // Appends to msg either one line per created document or a nothing-to-process
                // sentence, through the transaction closure handler registered inside this call.
                metier.AjoutementDefectueux(ctx, msg);

                msg.AppendLine("<p>");
                msg.AppendLine("</p>");

                msg.AppendLine("<p class=\"sign\">");
                msg.AppendLine(LoadResources.LoadPack.Translate("Le robot de tâches automatisées."));
                msg.AppendLine("</p>");
                OutArgs.Message = msg.ToString();
            }
            catch (Exception ex)
            {
                // The error flag is set before the exception is rethrown, so the caller can read
                // both the flag and the exception.
                OutArgs.IsError = true;
                throw ex;
            }
        }

		#region METIER TEMPLATE

		/// <summary>
		/// Business object over an entmvt row with ligmvt child rows and detmvt grandchild rows,
		/// whose structure comes from the ref_ classes below. The same type also drives the
		/// processing: the instance used by Run opens the outer transaction, and Reception creates
		/// one further instance per store.
		/// </summary>
		public class MetierMvt : RepMetier.CMetier
		{
			#region VARIABLES

			/// <summary>
			/// Root entmvt row, assigned only in NewClass; every getter and setter below
			/// dereferences it.
			/// </summary>
			private TClassTable _EntMvt;


			#endregion VARIABLES

			public MetierMvt()
			{

			}

			#region CLASS

			protected override RepMetier.TClassTable[] NewClass(RepMetier.TClassTable Parent, RepMetier.CMetier.ContexteCMetier ContexteCMetier)
			{
				// The ref_EntMvt construction event adds the ligmvt level, and that level adds
				// detmvt, so this single root carries the whole three-level tree.
				_EntMvt = new RepMetier.TClassTable(Parent, new ref_EntMvt(), ContexteCMetier);
				return new TClassTable[] { _EntMvt };
			}

			/// <summary>
			/// Returns an empty list, so this object reports no check codes.
			/// </summary>
			public override List<int> ListCheckData(RepGestionBase.ContexteMetier ContexteMetier)
			{
				return new List<int>();
			}

			#endregion CLASS

			public long GetMetierMvtNoEntMvt()
			{
				// Unboxes the column directly as long, so it throws if the value is null or boxed
				// as another numeric type.
				return (long)_EntMvt["no_entmvt"];
			}

			public void SetMetierMvtNoCollection(long No_Collection)
			{
				_EntMvt["no_collection"] = No_Collection;
			}

			public void SetMetierMvtNoMagasin(long No_Magasin)
			{
				_EntMvt["no_magasin"] = No_Magasin;
			}

			public void SetMetierMvtNoFournisseur(System.Nullable<long> No_Fournisseur)
			{
				_EntMvt["no_fournisseur"] = No_Fournisseur;
			}

			public void SetMetierMvtLibelle(string Libelle)
			{
				_EntMvt["libelle"] = Libelle;
			}

			public void SetMetierMvtDateEnt(DateTime DateEnt)
			{
				// Only the date part is kept; the time of day is dropped.
				_EntMvt["date_ent"] = DateEnt.Date;
			}

			public void SetMetierMvtType(TypeMvt TypeMvt)
			{
				// The enum is stored as its integer value in flag_type; maj is stored the same way
				// below.
				_EntMvt["flag_type"] = Convert.ToInt32(TypeMvt);
			}

			public void SetMetierMvtMaj(OpMaj OpMaj)
			{
				_EntMvt["maj"] = Convert.ToInt32(OpMaj);
			}

			/// <summary>
			/// The ligmvt row is addressed by the magic number that AddLigne returned.
			/// </summary>
			public void SetMetierMvtLigMvtNoCritMod(MagicNumber MagicLigMvt, long No_CritMod)
			{
				((RepMetier.TClassTable)_EntMvt.GetTables("ligmvt"))[MagicLigMvt]["no_critmod"] = No_CritMod;
			}

			public void SetMetierMvtDetMvtNoArticle(MagicNumber MagicLigMvt, MagicNumber MagicDetMvt, long No_Article)
			{
				((RepMetier.TClassTable)((RepMetier.TClassTable)_EntMvt.GetTables("ligmvt"))[MagicLigMvt].GetTables("detmvt"))[MagicDetMvt]["no_article"] = No_Article;
			}

			/// <summary>
			/// Parameter-to-column mapping: PCF goes to pa_hc, Pa to pa, Pv to pv and Qt_Liv to
			/// qt_liv; AddDet uses the same mapping.
			/// </summary>
			public void SetMetierMvtDetMvt(MagicNumber MagicLigMvt, MagicNumber MagicDetMvt, int Qt_Liv, decimal PCF, decimal Pa, decimal Pv, decimal Taxe1)
			{
				TClassTable TClassTable = ((RepMetier.TClassTable)((RepMetier.TClassTable)_EntMvt.GetTables("ligmvt"))[MagicLigMvt].GetTables("detmvt"));
				TClassTable[MagicDetMvt]["qt_liv"] = Qt_Liv;
				TClassTable[MagicDetMvt]["pa_hc"] = PCF;
				TClassTable[MagicDetMvt]["pa"] = Pa;
				TClassTable[MagicDetMvt]["pv"] = Pv;
				TClassTable[MagicDetMvt]["taxe1"] = Taxe1;
			}

		    /// <summary>
		    /// Creates a new ligmvt row under the root and returns its magic number, which AddDet
		    /// needs to place detail rows under it.
		    /// </summary>
		    public MagicNumber AddLigne(long No_Critmod)
			{
				RepMetier.TClassTable TClassTable = _EntMvt.GetTables("ligmvt").AddNewClassTable();
				TClassTable["no_critmod"] = No_Critmod;
				return TClassTable.MagicNumber;
			}

			/// <summary>
			/// Appends a detmvt row under the given ligmvt row and returns its magic number.
			/// </summary>
			public MagicNumber AddDet(MagicNumber MagicLigMvt, long No_Article, int Qt_Liv, decimal PCF, decimal Pa, decimal Pv, decimal Taxe1)
			{
				RepMetier.TClassTable TClassTable = (((RepMetier.TClassTable)_EntMvt.GetTables("ligmvt"))[MagicLigMvt].GetTables("detmvt")).AddNewClassTable();
				TClassTable["no_article"] = No_Article;
				TClassTable["qt_liv"] = Qt_Liv;
				TClassTable["pa_hc"] = PCF;
				TClassTable["pa"] = Pa;
				TClassTable["pv"] = Pv;
				TClassTable["taxe1"] = Taxe1;
				return TClassTable.MagicNumber;
			}

            #region AJUSTEMENT

            /// <summary>
            /// One query row; when ADD merges rows for the same article, only Qt_Vte is summed and
            /// every other field keeps the first row's value.
            /// </summary>
            class Ajustement
            {
                public long No_Magasin;
                public long No_Fournisseur;
                public long No_CritMod;
                public long No_Article;
                public decimal Pamp;
                public decimal PVA;
                public int Qt_Vte;
                public decimal PCF;
                public decimal Taxe1;
            }

            public void AjoutementDefectueux(ContexteReplicateur ctx, StringBuilder msg)
            {
                StringBuilder query = new StringBuilder();

                // Column order must match the ordinal indexes read in the reader callback, from 0
                // for gdefectueux to 10 for taxe1.
                query.Append("SELECT f.gdefectueux, d.no_detvte, a.no_magasin, f.no_fournisseur, c.no_critmod, d.no_article, a.pamp, a.pva, d.qt_vte, a.pa_hc, d.taxe1 ");
                query.Append("FROM detvte AS d ");
                query.Append("LEFT JOIN article AS a USING(no_article) ");
                query.Append("LEFT JOIN critmod AS c on(c.no_critmod = a.no_critmod) ");
                query.Append("LEFT JOIN modele AS m USING(no_modele) ");
                query.Append("LEFT JOIN lienfourmarque AS lf USING(no_marque) ");
                query.Append("LEFT JOIN fournisseur AS f on(f.no_fournisseur = lf.no_fournisseur) ");
                // Keeps only sale lines that are not quarantined, have an article, are flagged
                // defective, are not yet handled, have a negative quantity and have maj equal to
                // 2.
                query.Append("WHERE d.quarantaine = 0 AND d.no_article is not null AND d.defectueux AND not d.gdefectueux AND d.qt_vte < 0 AND d.maj = 2 ");
                // Only brands linked to exactly one link row with a non-quarantined supplier
                // qualify, so each kept sale line joins to a single supplier.
                query.Append("AND (SELECT count(*) FROM lienfourmarque LEFT JOIN fournisseur on(fournisseur.no_fournisseur = lienfourmarque.no_fournisseur) WHERE lienfourmarque.no_marque = m.no_marque AND fournisseur.quarantaine = 0) = 1 AND f.quarantaine = 0");

                List<long> listdetvte = new List<long>();

                // dicAjustement is keyed store, critmod, article; dicreturn adds the supplier as
                // an outer key so each supplier gets its own set of documents.
                Dictionary<long, Dictionary<long, Dictionary<long, Ajustement>>> dicAjustement = new Dictionary<long, Dictionary<long, Dictionary<long, Ajustement>>>();
                Dictionary<long, Dictionary<long, Dictionary<long, Dictionary<long, Ajustement>>>> dicreturn = new Dictionary<long, Dictionary<long, Dictionary<long, Dictionary<long, Ajustement>>>>();

                ctx.SQLReader(query.ToString(), data =>
                {
                    // Rows whose mode is neither Ajutement nor RetourFour fall to the default case
                    // and create no document, but their no_detvte is still added to listdetvte and
                    // therefore still gets marked.
                    Metier.BaseSetup.MetierFournisseur.GDefectueux Gdefectueux = (Metier.BaseSetup.MetierFournisseur.GDefectueux)data.DataReader.GetInt32(0);

                    long no_detvte = data.DataReader.GetInt64(1);
                    listdetvte.Add(no_detvte);

                    Ajustement ajustement = new Ajustement();
                    ajustement.No_Magasin = data.DataReader.GetInt64(2);
                    ajustement.No_Fournisseur = data.DataReader.GetInt64(3);
                    ajustement.No_CritMod = data.DataReader.GetInt64(4);
                    ajustement.No_Article = data.DataReader.GetInt64(5);
                    ajustement.Pamp = data.DataReader.GetDecimal(6);
                    ajustement.PVA = data.DataReader.GetDecimal(7);
                    ajustement.Qt_Vte = data.DataReader.GetInt32(8);
                    ajustement.PCF = data.DataReader.GetDecimal(9);
                    ajustement.Taxe1 = data.DataReader.GetDecimal(10);

                    switch (Gdefectueux)
                    {
                        case Metier.BaseSetup.MetierFournisseur.GDefectueux.Ajutement:
                            ADD(dicAjustement, ajustement);
                            break;
                        case Metier.BaseSetup.MetierFournisseur.GDefectueux.RetourFour:
                            if (!dicreturn.ContainsKey(ajustement.No_Fournisseur))
                            {
                                dicreturn.Add(ajustement.No_Fournisseur, new Dictionary<long, Dictionary<long, Dictionary<long, Ajustement>>>());
                            }
                            ADD(dicreturn[ajustement.No_Fournisseur], ajustement);
                            break;
                        default:
                            break;
                    }
                });

                // Outer transaction on this instance; the CancelException branch below ends it
                // with RollBack.
                RepMetier.CMetier.ContextTransaction transaction = this.BeginTransation(ctx, true, true);

                List<MetierMvt> ListMvtGenere = new List<MetierMvt>();
                // Runs when the transaction context closes and reads the no_entmvt of every
                // document collected by Reception, so that value must be set by then or the
                // unboxing getter throws.
                transaction.InterContexteTransaction.EvCloture += (sender, e) =>
                {
                    List<long> list = new List<long>();
                    foreach (var mvt in ListMvtGenere)
                    {
                        list.Add(mvt.GetMetierMvtNoEntMvt());
                    }

                    if (list.Count > 0)
                    {
                        query = new StringBuilder();
                        query.Append("SELECT e.code_ent, c.libelle ");
                        query.Append("FROM entmvt AS e ");
                        query.Append("LEFT JOIN collection AS c USING(no_collection) ");
                        // A single IN clause covers every generated document; each result row adds
                        // one line with the formatted code and the upper-cased collection label.
                        query.AppendFormat("WHERE no_entmvt IN({0}) ", StringSQL.GenerationIN(list));
                        ctx.SQLReader(query.ToString(), data =>
                        {
                            msg.AppendFormat(LoadResources.LoadPack.StringFormat("Création du bon {0} de la collection {1}\n"
                                    , ProcedureFormatage.PCode(null, null, data.DataReader.GetInt64(0))
                                    , data.DataReader.GetString(1).ToUpper()));
                        });
                    }
                    else
                    {
                        msg.Append(LoadResources.LoadPack.Translate("Aucun défectueux à traiter"));
                    }
                };

                try
                {
                    //update occurréfectueux
                    Instructions ins = new Instructions();
                    // Instructions are flushed in batches: once a batch holds 100 they are sent
                    // and the batch is cleared. For example, 250 lines go out as 100, 100, then 50
                    // after the loop.
                    foreach (var item in listdetvte)
                    {
                        // Sets gdefectueux to true for the sale line whose id is passed as a
                        // string, so the query's not-gdefectueux filter skips it on the next run.
                        ins.Add(new InsUpdateMagic("detvte", new Field[] { new Field("gdefectueux", true) }, item.ToString()));

                        if (ins.Count > 99)
                        {
                            ctx.SendToReplicateur(ins, RepCommon.Constantes.RepPriorities.Minimal, RepCommon.Constantes.JobTypes.atReplication, new string[0], false, false);
                            ins.Clear();
                        }
                    }

                    if (ins.Count > 0)
                    {
                        ctx.SendToReplicateur(ins, RepCommon.Constantes.RepPriorities.Minimal, RepCommon.Constantes.JobTypes.atReplication, new string[0], false, false);
                        ins.Clear();
                    }

                    //création AJUSTEMNT SORTANT
                    if (dicAjustement.Count > 0)
                    {
                        // A null supplier is passed, so each outgoing corrective document has no
                        // supplier and there is one document per store.
                        Reception(ctx, dicAjustement, TypeMvt.InventaireCorrectifSortant, null, ListMvtGenere);
                    }

                    if (dicreturn.Count > 0)
                    {
                        // Each supplier gets one RetourFournisseur document per store found under
                        // its key.
                        foreach (long nofour in dicreturn.Keys)
                        {
                            //création RETOUR FOURNISSEUR
                            Reception(ctx, dicreturn[nofour], TypeMvt.RetourFournisseur, nofour, ListMvtGenere);
                        }
                    }

                    this.Commit();

                }
                catch (CancelException)
                {
                    this.RollBack();
                }
                catch (Exception)
                {
                    ctx.RollBack();
                    throw;
                }
            }

            /// <summary>
            /// Builds the nested keys on demand and merges duplicates by summing quantities. For
            /// example, rows for store 1, critmod 5, article 9 with Qt_Vte -1 and -2 end up as a
            /// single entry with -3.
            /// </summary>
            private void ADD(Dictionary<long, Dictionary<long, Dictionary<long, Ajustement>>> dic, Ajustement Ajustement)
            {
                if (!dic.ContainsKey(Ajustement.No_Magasin))
                {
                    dic.Add(Ajustement.No_Magasin, new Dictionary<long, Dictionary<long, Ajustement>>());
                }
                if (!dic[Ajustement.No_Magasin].ContainsKey(Ajustement.No_CritMod))
                {
                    dic[Ajustement.No_Magasin].Add(Ajustement.No_CritMod, new Dictionary<long, Ajustement>());
                }
                if (!dic[Ajustement.No_Magasin][Ajustement.No_CritMod].ContainsKey(Ajustement.No_Article))
                {
                    dic[Ajustement.No_Magasin][Ajustement.No_CritMod].Add(Ajustement.No_Article, Ajustement);
                }
                else
                {
                    dic[Ajustement.No_Magasin][Ajustement.No_CritMod][Ajustement.No_Article].Qt_Vte += Ajustement.Qt_Vte;
                }
            }

            /// <summary>
            /// Creates one MetierMvt per store, sets its header, and fills it one critmod at a time
            /// under its own transaction. Quantities are copied as summed, so they keep the
            /// negative sign from the sale lines.
            /// </summary>
            private void Reception(ContexteReplicateur ctx, Dictionary<long, Dictionary<long, Dictionary<long, Ajustement>>> dic, TypeMvt TypeMvt, long? No_Fournisseur, List<MetierMvt> list)
            {
                foreach (var No_Magasin in dic.Keys)
                {
                    MetierMvt mvt = new MetierMvt();
                    // Added to the shared list before saving, so the closure handler reports it
                    // even if its own commit is cancelled.
                    list.Add(mvt);
                    mvt.SetMetierMvtNoMagasin(No_Magasin);
                    // The collection comes from the user's local default setting and not from the
                    // sale data.
                    mvt.SetMetierMvtNoCollection(Convert.ToInt64(ctx.UserParams.LocalComportement.CollectionDefaut));
                    mvt.SetMetierMvtDateEnt(DateTime.Now);
                    // The header starts with maj set to Manuel and is switched to Export after all
                    // lines are saved.
                    mvt.SetMetierMvtMaj(OpMaj.Manuel);
                    mvt.SetMetierMvtType(TypeMvt);
                    mvt.SetMetierMvtNoFournisseur(No_Fournisseur);

                    mvt.BeginTransation(ctx, true, true);
                    try
                    {
                        foreach (var No_CritMod in dic[No_Magasin].Keys)
                        {
                            MagicNumber num = mvt.AddLigne(No_CritMod);
                            foreach (var No_Article in dic[No_Magasin][No_CritMod].Keys)
                            {
                                Ajustement Ajustement = dic[No_Magasin][No_CritMod][No_Article];
                                mvt.AddDet(num, No_Article, Ajustement.Qt_Vte, Ajustement.PCF, Ajustement.Pamp, Ajustement.PVA, Ajustement.Taxe1);
                            }
                            // Each critmod is saved as soon as its line and details are added, and
                            // then the ligmvt collection is emptied. The next save therefore holds
                            // only the next critmod's line.
                            mvt.BlockSauvegarde();
                            mvt.Removeligne();
                        }

                        // A final save writes the header again with maj set to Export, after every
                        // line has been saved.
                        mvt.SetMetierMvtMaj(OpMaj.Export);
                        mvt.BlockSauvegarde();

                        // Cancellation during the commit rolls back only this store's document;
                        // the loop then moves on to the next store.
                        try
                        {
                            mvt.Commit();
                        }
                        catch (CancelException)
                        {
                            mvt.RollBack();
                        }
                        catch (Exception)
                        {
                            mvt.RollBack();
                            throw;
                        }
                    }
                    catch (CancelException)
                    {
                        mvt.RollBack();
                    }
                    catch (Exception)
                    {
                        mvt.RollBack();
                        throw;
                    }
                }
            }

            /// <summary>
            /// Empties the in-memory ligmvt collection of the root; the caller runs it right after
            /// a save.
            /// </summary>
            private void Removeligne()
            {
                _EntMvt.GetTables("ligmvt").RemoveAll();
            }

            #endregion AJUSTEMENT

			#region ENT MVT

			/// <summary>
			/// Describes the entmvt table. On construction it attaches the ligmvt level, computes
			/// code_ent from no_collection, adds the multi calculation, forces some columns
			/// read-only and registers values for many header columns through SetLecture.
			/// </summary>
			private class ref_EntMvt : TRefTable //RefEntMvt
			{
				public ref_EntMvt()
					: base("entmvt")
				{
					this.EvConstruction += (sender, e) =>
					{
						new TClassTables(e.Parent, new ref_LigMvt());
						e.Parent.AddAutoCalcul(new AutoCode("code_ent", "no_collection", "", ""));
						e.Parent.AddAutoCalcul(new AutoMulti("entmulti"));
						e.Parent.Comportement.Force(RepCommon.TypeRW.ReadOnly, new string[] { "qt_liv", "pa", "pv", "quarantaine", "pvht" });
						e.Parent.SetLecture("libelle", "");
						e.Parent.SetLecture("frais", 0m);
						e.Parent.SetLecture("multi", false);
						e.Parent.SetLecture("parite", 1m);
						e.Parent.SetLecture("coef_pa", 1m);
						e.Parent.SetLecture("flag", 0);
						e.Parent.SetLecture("flag2", 0);
						e.Parent.SetLecture("maj", 0);
						e.Parent.SetLecture("annulation", false);
						e.Parent.SetLecture("compta", false);
						e.Parent.SetLecture("action", false);
						e.Parent.SetLecture("tag", "");
					};
				}
			}

			/// <summary>
			/// Describes the ligmvt table. It attaches the detmvt level, computes code_ligne from
			/// no_entmvt, forces the quantity and price columns read-only and registers a flag
			/// value.
			/// </summary>
			private class ref_LigMvt : TRefTable //RefLigMvt
			{
				public ref_LigMvt()
					: base("ligmvt")
				{
					this.EvConstruction += (sender, e) =>
					{
						new TClassTables(e.Parent, new ref_DetMvt());
						e.Parent.AddAutoCalcul(new AutoCode("code_ligne", "no_entmvt", "", ""));
						e.Parent.AddAutoCalcul(new AutoMulti("ligmulti"));
						e.Parent.Comportement.Force(RepCommon.TypeRW.ReadOnly, new string[] { "qt_liv", "pa", "pv", "pvht" });
						e.Parent.SetLecture("flag", 0);
					};
				}
			}

			/// <summary>
			/// Describes the detmvt leaf table. It forces flag_type read-only and registers values
			/// for quantities, second prices, metrics and taxe2 through SetLecture.
			/// </summary>
			private class ref_DetMvt : TRefTable //RefDetMvt
			{
				public ref_DetMvt()
					: base("detmvt")
				{
					this.EvConstruction += (sender, e) =>
					{
						e.Parent.Comportement.Force(RepCommon.TypeRW.ReadOnly, new string[] { "flag_type" });
						e.Parent.SetLecture("qt_lcde", 0);
						e.Parent.SetLecture("pa_hc2", 0m);
						e.Parent.SetLecture("pa2", 0m);
						e.Parent.SetLecture("pv", 0m);
						e.Parent.SetLecture("qtegratuite", 0);
						e.Parent.SetLecture("metriqueqte", 1);
						e.Parent.SetLecture("metriquepv", 1);
						e.Parent.SetLecture("taxe2", 1m);
					};
				}
			}

			#endregion ENT MVT

		}

		#endregion METIER TEMPLATE
	}
}
