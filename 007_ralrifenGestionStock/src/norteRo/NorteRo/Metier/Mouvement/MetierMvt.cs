using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;

using RepCommon;
using RepGestionBase;
using RepMetier;
using TemplateObjet;
using TemplateObjet.API;
using static TemplateObjet.ProgressTraitment;
using RepGestionBase.Replication;
using RepGestionSQL;
using logger;
using LoadResources;

namespace norteRo.Metier.Mouvement
{
	/// <summary>
	/// Classe mère de tout les types métiers d'un mouvement.En effet RALRIFEN gère de nombreux types d'entités métier qui sont capables de faire des mouchement de stock mais la nature de l'entité métier ne changent rien au mouvement de stock, ce principe de base est traduit par ce type métier
	/// Il est à noter que le type d'une entité métier peut changer au sein d'un même mouvement
	/// </summary>
	/// <remarks>
	/// La classe implémente les méthodes qui servent dans le cas de la transformation de mouvements pour créer des transfert ou des avoirs.
	/// </remarks>
	public partial class MetierMvt : CMetier, IOptionOArondi
	{
		/// <summary>
		/// Met à jour les tailles et les virtuels de la table des préparations de tranferts à partir de l'entête des préparations de transferts
		/// </summary>
		/// <param name="ContexteMetier">Le contexte tel qu'il est avant l'appel de cette méthode mais qui forc&eacute;ment en &eacute;tat de modification des donn&eacute;es de Ralrifen_Gestion</param>
		/// <param name="DicTra">Dictionnaire des infotras trié par critméod-magasinréception-ordre</param>
		/// <param name="DicCodeErreur">Dictionnaire des erreurs</param>
		/// <param name="Cpt">Compteur à incrémenter pour chaque tailles</param>
		/// <param name="Cpt2">Compteur à incrémenter pour chaque barre lue sur une ligne ok</param>
		/// <param name="No_EntTraBar">Entête sur laquelle calculer les tailles à importer</param>
		private static void CalculInfoTra(ContexteMetier ContexteMetier, Dictionary<string, Dictionary<int, List<InfoTra>>> DicTra, Dictionary<string, int> DicCodeErreur, ref int Cpt, ref int Cpt2, string No_EntTraBar)
		{
			// The ref counters are copied into locals because a lambda cannot capture a ref
			// parameter. They are written back only after the whole read, so the caller sees no
			// partial count.
			int cpt = Cpt;
			int cpt2 = Cpt2;

			long noEntTraBar;
			// A value that does not parse leaves noEntTraBar at 0, and 0 is what the WHERE clause
			// then uses.
			long.TryParse(No_EntTraBar, out noEntTraBar);

			StringBuilder tSQL = new StringBuilder();

			tSQL.Append("SELECT c.no_critmod, t.no_magasinlien, t.no_magasin, lt.ordre, t.qte_d, t.qte_m, t.no_tracode, t.code, lt.no_libtaille, e.coef_pa ");
			tSQL.Append("FROM enttrabar AS e ");
			tSQL.Append("LEFT JOIN tracode AS t ON(e.no_enttrabar = t.no_enttrabar) ");
			// A barcode also matches a type 2 code equal to it minus its last character. For
			// example, a read "ABC1234" finds the code "ABC123".
			tSQL.AppendFormat("LEFT JOIN code AS co ON((co.code = t.code AND {0}) or (co.code = substr(t.code ,1 , length(btrim(t.code)) - 1) and co.type = 2)) ", ConditionCode.RetourWhereArticle("co"));
			tSQL.Append("LEFT JOIN critcode AS cc ON(co.no_code = cc.no_code) ");
			tSQL.Append("LEFT JOIN critmod AS c ON(c.no_critmod = cc.no_critmod) ");
			tSQL.Append("LEFT JOIN libtaille AS lt ON(lt.no_libtaille = cc.no_libtaille) "); ;
			// Only barcode lines with a positive qte_d and quarantaine 0 are read.
			tSQL.AppendFormat("WHERE e.no_enttrabar = {0} AND t.qte_d > 0 and t.quarantaine = 0", noEntTraBar);

			ContexteMetier.SQLReader(tSQL.ToString(),
				(SqlDataResult) =>
				{
					// A null no_critmod means the LEFT JOINs found no model for the code. Its
					// qte_d is added to the error total of the trimmed code and no InfoTra is
					// built. cpt still counts the row; cpt2 does not.
					if (SqlDataResult.DataReader.IsDBNull(0))
					{
						string t = SqlDataResult.DataReader.GetString(7).Trim();
						if (!DicCodeErreur.ContainsKey(t))
							DicCodeErreur.Add(t, 0);
						DicCodeErreur[t] += SqlDataResult.DataReader.GetInt32(4);
					}
					else
					{
						InfoTra itMvtStock = new InfoTra(
							SqlDataResult.DataReader.GetInt64(0),	
							SqlDataResult.DataReader.GetInt64(1),	
							SqlDataResult.DataReader.GetInt64(2),	
							SqlDataResult.DataReader.GetInt32(3),
							SqlDataResult.DataReader.GetInt32(4),
							SqlDataResult.DataReader.GetInt32(5),
							SqlDataResult.DataReader.GetInt64(6),
							SqlDataResult.DataReader.GetInt64(8),
							0,
							SqlDataResult.DataReader.GetInt64(1),
							SqlDataResult.DataReader.GetDecimal(9),
							0,
							null,
							null			
						);

						// The key is "critmod-E-R". For example, model 12 from store 3 to store 7
						// gives "12-3-7". Inside a key, rows are grouped by size order.
						string strCle = String.Format("{0}-{1}-{2}", itMvtStock.No_Critmod, itMvtStock.No_MagasinE, itMvtStock.No_MagasinR);

						if (!DicTra.ContainsKey(strCle))
							DicTra.Add(strCle, new Dictionary<int, List<InfoTra>>());

						if (!DicTra[strCle].ContainsKey(itMvtStock.Ordre))
							DicTra[strCle].Add(itMvtStock.Ordre, new List<InfoTra>());

						DicTra[strCle][itMvtStock.Ordre].Add(itMvtStock);
						cpt2++;
					}

					cpt++;
				} );
			// Written back only here, so an exception raised while reading leaves the caller's
			// counters as they were.
			Cpt = cpt;
			Cpt2 = cpt2;
		}

		/// <summary>
		/// Rajoute &agrave; la liste les articles du mouvement dont le critère modèle correspond &agrave; celui des codes-barres lus
		/// </summary>
		/// <param name="ContexteMetier">Le contexte tel qu'il est avant l'appel de cette méthode mais qui forc&eacute;ment en &eacute;tat de modification des donn&eacute;es de Ralrifen_Gestion</param>
		/// <param name="DicTra">Dictionnaire des infotras trié par critméod-magasinréception-ordre</param>
		/// <param name="DicCodeErreur">Dictionnaire des erreurs</param>
		/// <param name="Cpt">Compteur à incrémenter pour chaque tailles</param>
		/// <param name="Cpt2">Compteur à incrémenter pour chaque barre lue sur une ligne ok</param>
		/// <param name="dicbarres">Dictionnaire du résultat du lien lecteur code bare mouvement</param>
		/// <param name="No_MvtMagasin">Entete de mouvement</param>
		private static void CalculInfoTra(ContexteMetier ContexteMetier, Dictionary<string, Dictionary<int, List<InfoTra>>> DicTra, Dictionary<string, int> DicCodeErreur, ref int Cpt, ref int Cpt2, 
			Dictionary<string, CodeQte> dicbarres, long No_MvtMagasin)
		{
			// The IN list is built from each entry's Code, while the lookup below uses the
			// dictionary key against the trimmed code.
			List<string> lstBarres = new List<string>();
			foreach (CodeQte cq in dicbarres.Values)
			{
				lstBarres.Add(cq.Code);
			}

			int cpt = Cpt;
			int cpt2 = Cpt2;

			StringBuilder tSQL = new StringBuilder();

			tSQL.Append("SELECT c.no_critmod, mm.no_magasinlien, mm.no_magasin, lt.ordre, 0, 0, 0, co.code, lt.no_libtaille, mm.coef_pa, mm.no_collection ");
			tSQL.Append("FROM code AS co ");
			tSQL.Append("LEFT JOIN critcode AS cc ON(co.no_code = cc.no_code) ");
			tSQL.Append("LEFT JOIN critmod AS c ON(c.no_critmod = cc.no_critmod) ");
			tSQL.Append("LEFT JOIN libtaille AS lt ON(lt.no_libtaille = cc.no_libtaille) ");
			tSQL.AppendFormat("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = {0}) ", No_MvtMagasin);
			tSQL.Append("LEFT JOIN mvtent AS e USING(no_mvtent) ");
			tSQL.AppendFormat("WHERE co.code IN({0})", RepCommon.StringSQL.GenerationINCote(lstBarres));

			ContexteMetier.SQLReader(tSQL.ToString(),
				(SqlDataResult) =>
				{
					string t = SqlDataResult.DataReader.GetString(7).Trim();
					int qteLue = 0;

					if (dicbarres.ContainsKey(t))
					{
						qteLue = dicbarres[t].Qte;
						// The entry is removed once it is used, and this changes the caller's
						// dictionary. A code returned by several rows gives its read quantity to
						// the first row only; later rows get 0.
						dicbarres.Remove(t);
					}

					if (SqlDataResult.DataReader.IsDBNull(0))
					{
						if (!DicCodeErreur.ContainsKey(t))
							DicCodeErreur.Add(t, 0);
						DicCodeErreur[t] += qteLue;
					}
					else
					{
						InfoTra itMvtStock = new InfoTra(
							SqlDataResult.DataReader.GetInt64(0),
							SqlDataResult.DataReader.GetInt64(1),
							SqlDataResult.DataReader.GetInt64(2),
							SqlDataResult.DataReader.GetInt32(3),
							qteLue,
							0,
							0,
							SqlDataResult.DataReader.GetInt64(8),
							0,
							SqlDataResult.DataReader.GetInt64(1),
							SqlDataResult.DataReader.GetDecimal(9),
							SqlDataResult.DataReader.GetInt64(10),
							null,
							null
						);

						string strCle = String.Format("{0}-{1}-{2}", itMvtStock.No_Critmod, itMvtStock.No_MagasinE, itMvtStock.No_MagasinR);

						if (!DicTra.ContainsKey(strCle))
							DicTra.Add(strCle, new Dictionary<int, List<InfoTra>>());

						if (!DicTra[strCle].ContainsKey(itMvtStock.Ordre))
							DicTra[strCle].Add(itMvtStock.Ordre, new List<InfoTra>());

						DicTra[strCle][itMvtStock.Ordre].Add(itMvtStock);
						cpt2++;
					}

					cpt++;
				});

			// What is left are entries that no returned row used, such as a code absent from the
			// code table. Their read quantities go to the error totals, so each read quantity is
			// counted once.
			foreach (CodeQte code in dicbarres.Values)
			{
				if (!DicCodeErreur.ContainsKey(code.Code))
					DicCodeErreur.Add(code.Code, 0);
				DicCodeErreur[code.Code] += code.Qte;
			}

			Cpt = cpt;
			Cpt2 = cpt2;
		}

		/// <summary>
		/// Recupère les informations d'un mouvement pour en effectuer un transfert
		/// </summary>
		/// <param name="ContexteMetier">Le contexte tel qu'il est avant l'appel de cette méthode mais qui forc&eacute;ment en &eacute;tat de modification des donn&eacute;es de Ralrifen_Gestion</param>
		/// <param name="No_MvtMagasins">Liste des mouvements réel concernés</param>
		/// <param name="Date">Date optionnelle du transfert</param>
		/// <param name="No_Collection">Collection du transfert</param>
		/// <param name="Libelle">Libelle du transfert de bon</param>
		/// <param name="Coef">Virtuelle du transfert de bon</param>
		/// <param name="Preparation">Indique que c'est une préparation de transfert que l'on souhaite générer</param>
		/// <param name="NoMvtEnts">Liste des entêtes destinations des transferts</param>
		/// <param name="ULog">Log optionnel de traitement </param>
		/// <returns>Log du traitement</returns>
		/// <remarks>
		/// Les mouvements réels doivent être des réceptions normale, un transfert, un réceptionAR
		/// </remarks>
		public static ULogInfo MiseTransfert(ContexteMetier ContexteMetier, List<long> No_MvtMagasins, DateTime? Date, long No_Collection, string Libelle, decimal Coef, bool Preparation, List<long> NoMvtEnts, ULog ULog = null)
		{
			StringBuilder tSQL = new StringBuilder();

			// For typeent 0x80 (128 as an int), columns 1 and 2 swap no_magasin and
			// no_magasinlien. CalculReliquats uses the same CASE, so both build keys the same way.
			tSQL.Append("SELECT c.no_critmod, CASE WHEN mm.typeent = x'80'::int THEN mm.no_magasinlien ELSE  mm.no_magasin END, CASE WHEN mm.typeent = x'80'::int THEN mm.no_magasin ELSE  mm.no_magasinlien END, lt.ordre, d.qt_cde - d.qt_mvtcde - d.qt_a, lt.no_libtaille, l.no_mvtlig, mm.no_magasin, mm.coef_pa, mm.datevaleur ");
			tSQL.Append("FROM mvtdet AS d ");
			tSQL.Append("LEFT JOIN mvtlig AS l ON(l.no_mvtlig = d.no_mvtlig) ");
			tSQL.Append("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = l.no_mvtmagasin) ");
			tSQL.Append("LEFT JOIN mvtent AS e ON(mm.no_mvtent = e.no_mvtent) ");
			tSQL.Append("LEFT JOIN article AS a ON(a.no_article = d.no_article) ");
			tSQL.Append("LEFT JOIN critmod AS c ON(c.no_critmod = a.no_critmod) ");
			tSQL.Append("LEFT JOIN libtaille AS lt ON(lt.no_libtaille = a.no_libtaille) ");
			// Only lines with a positive remaining quantity qt_cde - qt_mvtcde - qt_a are read.
			// For example, 10 ordered, 6 moved and 1 in qt_a leave 3. The ORDER BY keeps each list
			// in line order.
			tSQL.AppendFormat("WHERE mm.no_mvtmagasin IN({0}) AND d.qt_cde - d.qt_mvtcde - d.qt_a > 0 ORDER BY l.code_ligne", StringSQL.GenerationIN(No_MvtMagasins));

			int cpt = 0;
			Dictionary<string, Dictionary<int, List<InfoTra>>> dicTra = new Dictionary<string, Dictionary<int, List<InfoTra>>>();
			
			ContexteMetier.SQLReader(tSQL.ToString(),
				(SqlDataResult) =>
				{
					InfoTra itMvtStock = new InfoTra(SqlDataResult.DataReader.GetInt64(0),
						SqlDataResult.DataReader.GetInt64(1),
						SqlDataResult.DataReader.GetInt64(2),
						SqlDataResult.DataReader.GetInt32(3),
						SqlDataResult.DataReader.GetInt32(4),
						0,
						0,
						SqlDataResult.DataReader.GetInt64(5),
						SqlDataResult.DataReader.GetInt64(6),
						SqlDataResult.DataReader.GetInt64(7),
						SqlDataResult.DataReader.GetDecimal(8),
						0,
						SqlDataResult.DataReader.GetDateTime(9),
						null
					);

					String strCle = String.Format("{0}-{1}-{2}", itMvtStock.No_Critmod, itMvtStock.No_MagasinE, itMvtStock.No_MagasinR);

					if (!dicTra.ContainsKey(strCle))
						dicTra.Add(strCle, new Dictionary<int, List<InfoTra>>());

					if (!dicTra[strCle].ContainsKey(itMvtStock.Ordre))
						dicTra[strCle].Add(itMvtStock.Ordre, new List<InfoTra>());

					dicTra[strCle][itMvtStock.Ordre].Add(itMvtStock);
					cpt++;
				});
            
            // When there is no remaining quantity and the caller gave a log, the message ends the
            // call. Without one, the message goes to its own log scope and processing goes on.
            if (cpt == 0)
            {
                if (ULog == null)
                {
                    using (ContexteMetier.UseLog("Transfert", true, true, false, false))
                    {
                        ContexteMetier.Logs.Info(LoadResources.LoadPack.Translate("Aucune quantité a mettre à jour"));
                    }
                }
                else
                {
                    ULog.Info(LoadResources.LoadPack.Translate("Aucune quantité a mettre à jour"));
                    return SUlogInfo.GetUlogInfo(ULog);
                }
            }

			// Reliquat is passed as true because dicTra already holds the remaining quantities.
			// With false, the private overload would refill it through CalculReliquats with zero
			// quantities.
			return MiseTransfert(ContexteMetier, No_MvtMagasins, Date, No_Collection, Libelle, Coef, true, Preparation, dicTra, NoMvtEnts, ULog);	
		}

		/// <summary>
		/// Annule le traitement de réception de reliquat sur le mouvement réel passé en paramétre
		/// </summary>
		/// <param name="ContexteMetier">Le contexte tel qu'il est avant l'appel de cette méthode mais qui forc&eacute;ment en &eacute;tat de modification des donn&eacute;es de Ralrifen_Gestion</param>
		/// <param name="No_MvtMagasins">Entête du bon réel de reliquat à annuler</param>
		public static ULogInfo AnnulationReliquat(ContexteMetier ContexteMetier, long No_MvtMagasins)
		{
			List<long> lstNoMvts = new List<long>();
			lstNoMvts.Add(No_MvtMagasins);
			return AnnulationReliquat(ContexteMetier, lstNoMvts);
		}

		/// <summary>
		/// Annule le traitement de réception de reliquat sur les mouvements réels passés en paramétre
		/// </summary>
		/// <param name="ContexteMetier">Le contexte tel qu'il est avant l'appel de cette méthode mais qui forc&eacute;ment en &eacute;tat de modification des donn&eacute;es de Ralrifen_Gestion</param>
		/// <param name="No_MvtMagasins">Liste d'entêtes des bons réels des reliquats à annuler</param>
		public static ULogInfo AnnulationReliquat(ContexteMetier ContexteMetier, List<long> No_MvtMagasins)
		{
			// Reliquat false with an empty dictionary makes CalculReliquats rebuild every
			// remaining line with quantity 0. A null Date takes each line's date from the
			// movement's datevaleur.
			return MiseTransfert(ContexteMetier, No_MvtMagasins, null, 0, "", -1, false, false, new Dictionary<string, Dictionary<int, List<InfoTra>>>(), new List<long>(), null);
		}

		/// <summary>
		/// Génère un bon d'avoir a partir d'une entête de reliquat
		/// </summary>
		/// <param name="ContexteMetier">Le contexte tel qu'il est avant l'appel de cette méthode mais qui forc&eacute;ment en &eacute;tat de modification des donn&eacute;es de Ralrifen_Gestion</param>
		/// <param name="No_MvtMagasins">Entête de mouvement du bon de reliquat</param>
		public static void AvoirSurReliquat(ContexteMetier ContexteMetier, long No_MvtMagasins)
		{
			List<long> lstNoMvts = new List<long>();
			lstNoMvts.Add(No_MvtMagasins);
			AvoirSurReliquat(ContexteMetier, lstNoMvts);
		}
		
		/// <summary>
		/// Génère un bon d'avoir a partir d'une liste d'entêtes de reliquat
		/// </summary>
		/// <param name="ContexteMetier">Le contexte tel qu'il est avant l'appel de cette méthode mais qui forc&eacute;ment en &eacute;tat de modification des donn&eacute;es de Ralrifen_Gestion</param>
		/// <param name="No_MvtMagasins">Passage des entêtes de mouvements</param>
		public static void AvoirSurReliquat(ContexteMetier ContexteMetier, List<long> No_MvtMagasins)
        {
            new NoReturns();
			GenerationAvoir(ContexteMetier, No_MvtMagasins, 0, "", new Dictionary<string, Dictionary<int, List<InfoTra>>>(), null);
		}

		/// <summary>
		/// Cette méthode doit récupérer le dictionnaire des tailles à mettre à jour sur le transfert
		/// </summary>
		private static void CalculReliquats(ContexteMetier ContexteMetier, List<long> No_MvtMagasins, Dictionary<string, Dictionary<int, List<InfoTra>>> DicTra, bool Qte = false)
		{
			StringBuilder tSQL = new StringBuilder();

			// GREATEST keeps the quantity at 0 or above. Combined with the WHERE clause, every row
			// read has at least 1.
			tSQL.Append("SELECT c.no_critmod, CASE WHEN mm.typeent = x'80'::int THEN mm.no_magasinlien ELSE  mm.no_magasin END, CASE WHEN mm.typeent = x'80'::int THEN mm.no_magasin ELSE  mm.no_magasinlien END, lt.ordre, GREATEST(d.qt_cde - d.qt_mvtcde - d.qt_a, 0), lt.no_libtaille, l.no_mvtlig, mm.no_magasin, mm.coef_pa, mm.no_collection, mm.datevaleur, mm.no_mvtmagasin ");
			tSQL.Append("FROM mvtdet AS d ");
			tSQL.Append("LEFT JOIN mvtlig AS l ON(l.no_mvtlig = d.no_mvtlig) ");
			tSQL.Append("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = l.no_mvtmagasin) ");
			tSQL.Append("LEFT JOIN mvtent AS e ON(mm.no_mvtent = e.no_mvtent) ");
			tSQL.Append("LEFT JOIN article AS a ON(a.no_article = d.no_article) ");
			tSQL.Append("LEFT JOIN critmod AS c ON(c.no_critmod = a.no_critmod) ");
			tSQL.Append("LEFT JOIN libtaille AS lt ON(lt.no_libtaille = a.no_libtaille) ");
			tSQL.AppendFormat("WHERE mm.no_mvtmagasin IN({0}) AND d.qt_cde - d.qt_mvtcde - d.qt_a > 0 ORDER BY l.code_ligne", StringSQL.GenerationIN(No_MvtMagasins));
			
			ContexteMetier.SQLReader(tSQL.ToString(),
				(SqlDataResult) =>
				{
					// Without Qte, only keys, sizes, dates and links are collected and every
					// quantity is 0. GenerationAvoir is the caller that asks for real quantities.
					InfoTra itMvtStock = new InfoTra(SqlDataResult.DataReader.GetInt64(0),
						SqlDataResult.DataReader.GetInt64(1),
						SqlDataResult.DataReader.GetInt64(2),
						SqlDataResult.DataReader.GetInt32(3),
						Qte ? SqlDataResult.DataReader.GetInt32(4) : 0,
						0,
						0,
						SqlDataResult.DataReader.GetInt64(5),
						SqlDataResult.DataReader.GetInt64(6),
						SqlDataResult.DataReader.GetInt64(7),
						SqlDataResult.DataReader.GetDecimal(8),
						SqlDataResult.DataReader.GetInt64(9),
						SqlDataResult.DataReader.GetDateTime(10),
						SqlDataResult.DataReader.GetInt64(11)
					);

					String strCle = String.Format("{0}-{1}-{2}", itMvtStock.No_Critmod, itMvtStock.No_MagasinE, itMvtStock.No_MagasinR);

					if (!DicTra.ContainsKey(strCle))
						DicTra.Add(strCle, new Dictionary<int, List<InfoTra>>());

					if (!DicTra[strCle].ContainsKey(itMvtStock.Ordre))
					{
						DicTra[strCle].Add(itMvtStock.Ordre, new List<InfoTra>());
					}
					DicTra[strCle][itMvtStock.Ordre].Add(itMvtStock);
				});
		}

		/// <summary>
		/// Génère un transfert à partir d'infos du mouvement
		/// </summary>
		/// <param name="ContexteMetier">Le contexte tel qu'il est avant l'appel de cette méthode mais qui forc&eacute;ment en &eacute;tat de modification des donn&eacute;es de Ralrifen_Gestion</param>
		/// <param name="Date">Date optionnelle du transfert</param>
		/// <param name="No_MvtMagasins">Me mouvement de sortie réel du mouvement</param>
		/// <param name="No_Collection">Collection du transfert</param>
		/// <param name="Libelle">Libelle du transfert de bon</param>
		/// <param name="Coef">Virtuelle du transfert de bon</param>
		/// <param name="Reliquat">Indique que l'on veut traiter les reliquats ou non</param>
		/// <param name="Preparation">Indique que c'est une préparation de transfert que l'on souhaite générer</param>
		/// <param name="DicTra">Dictionnaire des infotras trié par critméod-magasinréception-ordre</param>
		/// <param name="NoMvtEnts">Liste d'entêtes des <see cref="MetierTra"/> de destinations</param>
		/// <param name="ULog">Log optionnel de traitement </param>
		/// <returns>Log du traitement</returns>
		private static ULogInfo MiseTransfert(ContexteMetier ContexteMetier, List<long> No_MvtMagasins, DateTime? Date, long No_Collection, string Libelle, 
			decimal Coef, bool Reliquat, bool Preparation, Dictionary<string, Dictionary<int, List<InfoTra>>> DicTra, List<long> NoMvtEnts, ULog ULog = null)
		{	
			StringBuilder tSQL = null;
			// With Reliquat false, DicTra is filled here with zero quantities. With true, the
			// caller has already filled it.
			if (!Reliquat)
				CalculReliquats(ContexteMetier, No_MvtMagasins, DicTra);

			tSQL = new StringBuilder();
			tSQL.Append("SELECT mm.typeent, mm.datevaleur, mm.maj, e.libelle, mm.no_collection  ");
			tSQL.Append("FROM mvtmagasin AS mm ");
			tSQL.Append("LEFT JOIN mvtent AS e ON(e.no_mvtent = mm.no_mvtent) ");
			tSQL.AppendFormat("WHERE mm.no_mvtmagasin IN({0})", StringSQL.GenerationIN(No_MvtMagasins));

			bool cde = false;
				// A log scope is opened only when no log was given; using on a null value does
				// nothing. The finally block tests the same scope.
				using(LogSwitch log = ( (ULog==null) ? ContexteMetier.UseLog("Transfert", true, true, false, false) : null))
				{
					if (ULog == null)
					{
						ULog = ContexteMetier.Logs;
						ULog.Info(LoadPack.Translate("Mise à jour de transfert"));
					}

					ULog log2 = ULog;
				ContexteMetier.SQLReader(tSQL.ToString(),
					(SqlDataResult) =>
					{
						// The type checks only add warnings, and processing continues. A single
						// CommandeInterne header sends the whole batch through
						// ImportationTransfertAJourCommande.
						TypeRealMvt type = (TypeRealMvt)SqlDataResult.DataReader.GetInt32(0);
						OpMaj maj = (OpMaj)SqlDataResult.DataReader.GetInt32(2);

						// Once set, Libelle is no longer null, so the first header read supplies
						// it. A label passed by the caller is always kept.
						if (Libelle == null)
							Libelle = SqlDataResult.DataReader.GetString(3);

						if (type == TypeRealMvt.CommandeInterne)
						{
							cde = true;
							if (maj != OpMaj.Valide)
								log2.Warning(LoadResources.LoadPack.Translate("Les bons de préparations de transferts ou de commandes internes en brouillons ou en erreur ne peuvent être contrôlés ou validés"));
						}
						else if (type == TypeRealMvt.ReceptionStock)
						{
							if (maj != OpMaj.EnAttente)
								log2.Warning(LoadResources.LoadPack.Translate("Seuls les bons en attente de validation peuvent être contrôlés ou validés"));
						}
						else
							log2.Warning(LoadResources.LoadPack.Translate("Les bons doivent être des commandes internes ou des bons de réceptions de tranferts en attente de validation "));
					});

				Instructions instructions = new Instructions();
				Dictionary<string, LigneTra> dicLigne = new Dictionary<string, LigneTra>();
				Dictionary<string, MetierMvt> dicMetierMvt = new Dictionary<string, MetierMvt>();
                foreach (KeyValuePair<string, Dictionary<int, List<InfoTra>>> dicSurCle in DicTra)
		        {
                    foreach (KeyValuePair<int, List<InfoTra>> dicSurTaille in dicSurCle.Value)
			        {
						// The inner key is the size order, so Tailles is keyed by that order as
						// text. For example, ordre 4 becomes "4".
						string no_libtaille = dicSurTaille.Key.ToString();

                        foreach (InfoTra itMvtStock in dicSurTaille.Value)
				        {
					        // This is the same key as DicTra, so there is one LigneTra per model
					        // and store pair.
					        string strClé = String.Format("{0}-{1}-{2}", itMvtStock.No_Critmod, itMvtStock.No_MagasinE, itMvtStock.No_MagasinR);
					        if (!dicLigne.ContainsKey(strClé))
					        {
						        LigneTra ltRéceptionDet = new LigneTra();
						        ltRéceptionDet.No_MagasinE = itMvtStock.No_MagasinE.ToString();
						        ltRéceptionDet.No_MagasinR = itMvtStock.No_MagasinR.ToString();
						        ltRéceptionDet.No_CritMod = itMvtStock.No_Critmod.ToString();
								// Date, collection and coefficient come from the first row of each
								// key. Later rows only add quantities.
								ltRéceptionDet.DateTra = (Date == null) ? itMvtStock.DateValeur.Value : Date.Value;								
								ltRéceptionDet.No_Collection = No_Collection.ToString();
                                ltRéceptionDet.Coef_Pa = itMvtStock.Coef_Pa;
						        dicLigne.Add(strClé, ltRéceptionDet);
					        }

							if (!dicLigne[strClé].Tailles.ContainsKey(no_libtaille))
							{
								dicLigne[strClé].Tailles.Add(no_libtaille, new LigneTra.CTailles(itMvtStock.Ordre));
								dicLigne[strClé].Tailles[no_libtaille].Qte = 0;
								dicLigne[strClé].Tailles[no_libtaille].No_LibTaille = itMvtStock.No_LibTaille;
							}
                            // Quantities of one size are summed. For example, rows of 2 and 3 at
                            // order 4 give 5.
                            dicLigne[strClé].Tailles[no_libtaille].Qte += itMvtStock.Qte();
				        }
			        }
		        }

                Dictionary<string, RefErreur> dicModeleErreur = new Dictionary<string, RefErreur>();
				ContexteMetier.ContexteTransaction transaction = ContexteMetier.Transaction(true);
				try
				{
					if (cde)
						ImportationTransfertAJourCommande(ContexteMetier, dicLigne, dicMetierMvt, Libelle, Coef, No_MvtMagasins, Reliquat, Preparation,Date, dicModeleErreur, instructions, log2);
					else
						ImportationTransfertAJourTransfert(ContexteMetier, dicLigne, dicMetierMvt, Libelle, No_MvtMagasins, Reliquat, Date, dicModeleErreur, instructions, log2);

					//le journal après la validation des transferts créés (CreateTransfert les valide à la clôture) : les stocks négatifs sont ceux d'après les mouvements
					transaction.EvCloture += (sender, e) =>
					{
						EcritureJournal(ContexteMetier, dicMetierMvt, log2, No_MvtMagasins, true, cde, dicModeleErreur, NoMvtEnts);
					};
					ContexteMetier.Commit();
				}
				catch (CancelException)
				{
					// A CancelException is absorbed after the rollback and the log is still
					// returned. Any other exception is rethrown after the rollback.
					ContexteMetier.RollBack();
				}
				catch
				{
					ContexteMetier.RollBack();
					throw;
				}
				finally
				{
					if (log!=null)
					{
						// Written only when this call opened its own log scope.
						ULog.Info(LoadPack.Translate("Traitement terminé")); 
					}
				}
			}
			return SUlogInfo.GetUlogInfo(ULog);
		}

		/// <summary>
		/// Génère un bon d'avoir qui correspond au rettour en réception de la marchandise sur le mooutement réel du reliquat
		/// </summary>
		/// <param name="ContexteMetier">Le contexte tel qu'il est avant l'appel de cette méthode mais qui forc&eacute;ment en &eacute;tat de modification des donn&eacute;es de Ralrifen_Gestion</param>
		/// <param name="No_MvtMagasins">Réel du mouvement</param>
		/// <param name="No_Collection">Collection de l"avoir</param>
		/// <param name="Libelle">Libelle de l'avoir</param>
		/// <param name="DicTra">Dictionnaire des infotras trié par critméod-magasinréception-ordre</param>
		/// <param name="ULog">Log optionnel de traitement </param>
		/// <returns>Log du traitement</returns>
		private static ULogInfo GenerationAvoir(ContexteMetier ContexteMetier, List<long> No_MvtMagasins, long No_Collection, string Libelle, 
			Dictionary<string, Dictionary<int, List<InfoTra>>> DicTra, ULog ULog = null)
		{	
			StringBuilder tSQL = null;
			// Unlike the transfer update, real remaining quantities are collected here.
			CalculReliquats(ContexteMetier, No_MvtMagasins, DicTra, true);

			tSQL = new StringBuilder();

			tSQL.Append("SELECT mm.typeent, mm.datevaleur, mm.maj, e.libelle, mm.no_collection  ");
			tSQL.Append("FROM mvtmagasin AS mm ");
			tSQL.Append("LEFT JOIN mvtent AS e ON(e.no_mvtent = mm.no_mvtent) ");
			tSQL.AppendFormat("WHERE mm.no_mvtmagasin IN({0})", StringSQL.GenerationIN(No_MvtMagasins));

			bool cde = false;
			using (LogSwitch log = ((ULog == null) ? ContexteMetier.UseLog("Transfert", true, true, false, false) : null))
			{
				if (ULog == null)
				{
					ULog = ContexteMetier.Logs;
					ULog.Info(LoadPack.Translate("retour des reliquats de transfert dans le magasin émetteur"));
				}

				ULog log2 = ULog;

				ContexteMetier.SQLReader(tSQL.ToString(),
					(SqlDataResult) =>
					{
						int type = SqlDataResult.DataReader.GetInt32(0);
						OpMaj maj = (OpMaj)SqlDataResult.DataReader.GetInt32(2);

						if (Libelle == null)
							Libelle = SqlDataResult.DataReader.GetString(3);

						// Only typeent 0x80 headers pass without a warning, but the others are
						// still processed. cde is never set in this method, so the journal
						// receives false.
						if (type == 0x80)
						{
							if (maj != OpMaj.EnAttente)
								log2.Warning(LoadPack.Translate("Seuls les bons en attente de validation peuvent être contrôlés ou validés"));
						}
						else
							log2.Warning(LoadPack.Translate("Les bons doivent être des bons de réceptions de transfert en attente de validation "));
					});

				Instructions instructions = new Instructions();
				Dictionary<string, LigneTra> dicLigne = new Dictionary<string, LigneTra>();
				Dictionary<string, MetierMvt> dicMetierMvt = new Dictionary<string, MetierMvt>();
				foreach (KeyValuePair<string, Dictionary<int, List<InfoTra>>> dicSurCle in DicTra)
				{
					foreach (KeyValuePair<int, List<InfoTra>> dicSurTaille in dicSurCle.Value)
					{
						string no_libtaille = dicSurTaille.Key.ToString();

						foreach (InfoTra itMvtStock in dicSurTaille.Value)
						{
							// The store order is reversed and the collection and short date
							// ({4:d}) join the key. The return therefore goes from receiver to
							// emitter, and rows of different collections or days never share a
							// line.
							string strClé = String.Format("{0}-{1}-{2}-{3}-{4:d}", itMvtStock.No_Critmod, itMvtStock.No_MagasinR, itMvtStock.No_MagasinE, itMvtStock.No_Collection, itMvtStock.DateValeur);

							if (!dicLigne.ContainsKey(strClé))
							{
								LigneTra ltRéceptionDet = new LigneTra();
								// Swapped on purpose: the receiving store of the reliquat becomes
								// the emitter of the return.
								ltRéceptionDet.No_MagasinE = itMvtStock.No_MagasinR.ToString();
								ltRéceptionDet.No_MagasinR = itMvtStock.No_MagasinE.ToString();
								ltRéceptionDet.No_CritMod = itMvtStock.No_Critmod.ToString();
								ltRéceptionDet.DateTra = itMvtStock.DateValeur.Value;
								ltRéceptionDet.No_Collection = itMvtStock.No_Collection.ToString();
								ltRéceptionDet.Coef_Pa = itMvtStock.Coef_Pa;
								dicLigne.Add(strClé, ltRéceptionDet);
							}

							if (!dicLigne[strClé].Tailles.ContainsKey(no_libtaille))
							{
								dicLigne[strClé].Tailles.Add(no_libtaille, new LigneTra.CTailles(itMvtStock.Ordre));
								dicLigne[strClé].Tailles[no_libtaille].Qte = 0;
								dicLigne[strClé].Tailles[no_libtaille].No_LibTaille = itMvtStock.No_LibTaille;
							}
							dicLigne[strClé].Tailles[no_libtaille].Qte += itMvtStock.Qte();
							// The linked movement numbers of every row in a key accumulate on the
							// line.
							dicLigne[strClé].No_MvtMagasinsLien.AddRange(itMvtStock.No_MvtMagasinsLien);
						}
					}
				}

				Dictionary<string, RefErreur> dicModeleErreur = new Dictionary<string, RefErreur>();
				// The journal handler is attached before any work and runs when the transaction
				// closes, with an empty destination list.
				ContexteMetier.Transaction(true).EvCloture += (sender, e) =>
				{
					EcritureJournal(ContexteMetier, dicMetierMvt, log2, No_MvtMagasins, true, cde, dicModeleErreur, new List<long>());
				};
				try
				{

					// The public overload re-reads the remaining quantities for the same headers
					// with log2, so no second log scope is opened. It runs before the return
					// movement is imported, inside the same try.
					MiseTransfert(ContexteMetier, No_MvtMagasins, null, No_Collection, Libelle, -1, false, new List<long>(), log2);
					ImportationTransfert(ContexteMetier, dicLigne, dicMetierMvt, Libelle, 1, TypeUniversalMvt.EmissionRet, PolitiqueDeSaisie.TransfertDirect, null, log2, true);
					ContexteMetier.Commit();
				}
				catch (CancelException)
				{
					ContexteMetier.RollBack();
				}
				catch
				{
					ContexteMetier.RollBack();
					throw;
				}
				finally
				{
					if (log != null)
					{
						ULog.Info(LoadPack.Translate("Traitement terminé"));
					}
				}
			}
			return SUlogInfo.GetUlogInfo(ULog);
		}
	}
}
