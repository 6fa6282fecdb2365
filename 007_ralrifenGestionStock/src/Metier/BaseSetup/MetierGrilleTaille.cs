/*
 * Manages one size grid record and its child size rows (libtaille): loading, reading and writing
 * fields, laying rows out over order slots, validating, and filling the grid from a list of
 * labels. Every accessor reads _GrilleTaille, which is set only by NewClass, so a grid must be
 * built or loaded before any other call. GetLibTailles puts one row on each order slot from 1 to
 * NombreMaxTaille, and CompleteGrille builds on that list to place new labels. Before a save, a
 * change to any row's order flags every row's order as changed, and each TLibTaille then queues a
 * write that clears its order first.
 */
using System;
using System.Collections.Generic;

namespace norteRo.Metier.BaseSetup
{
	public class MetierGrilleTaille : RepMetier.CMetier
	{
		/// <summary>
		/// Supplies NombreMaxTaille, the upper bound for a row's order, used by SetLibTailleOrdre
		/// and GetLibTailles.
		/// </summary>
		private TemplateObjet.ParamsControl.IParamsValues _ParamsValues;

		//Les Tables
		RepMetier.TClassTable _GrilleTaille;

		public MetierGrilleTaille(TemplateObjet.ParamsControl.IParamsValues ParamsValues)
		{
			TransactionClient = false;
			RepPriorities = RepCommon.Constantes.RepPriorities.BackGround;
			_ParamsValues = ParamsValues;
			// If any one size row's "ordre" changed, every row is flagged, so each existing row
			// goes through the order-clearing write in TLibTaille.ConstructionWrite.
			EvAvantSauvegarde += (sender, e) =>
			{
				bool modifForAll = false;
				foreach (var libt in _GrilleTaille.GetTables("libtaille"))
				{
					modifForAll |= libt.GetIsModifDonnee("ordre");
				}
				if (modifForAll)
				{
					foreach (var libt in _GrilleTaille.GetTables("libtaille"))
					{
						libt.SetModifDonnee("ordre");
					}
				}
			};
		}
		
		/// <summary>
		/// Builds the root grid table; Ref_GrilleTaille attaches the libtaille child collection
		/// when the table is constructed.
		/// </summary>
		protected override RepMetier.TClassTable[] NewClass(RepMetier.TClassTable Parent, RepMetier.CMetier.ContexteCMetier ContexteCMetier)
		{
			_GrilleTaille = new RepMetier.TClassTable(Parent, new Ref_GrilleTaille(), ContexteCMetier);
			return new RepMetier.TClassTable[] { _GrilleTaille };
		}

		/*****Grille de Taille************************/
		public long GetGrilleTailleNoGrilleTaille()
		{
			long? aRet;
			aRet = (long?)_GrilleTaille["no_grille_taille"];
			// A null number makes .Value throw InvalidOperationException instead of returning 0.
			return aRet.Value;
		}
		public string GetGrilleTailleLibelle()
		{
			// A null label comes back as "", so callers can compare against "" only.
			string aRet = (string)_GrilleTaille["libelle"];
			if (aRet == null)
			{
				return "";
			}
			return aRet;
		}

		/*****Grille de Taille************************/
		public string GetLibTailleLibelle(RepGestionBase.Replication.MagicNumber MagicLibtaille)
		{
			// The MagicNumber picks the child row; a null label is returned as "".
			string aRet = (string)_GrilleTaille.GetTables("libtaille")[MagicLibtaille]["libelle"];
			if (aRet == null)
			{
				return "";
			}
			return aRet;
		}

		public int GetLibTailleOrdre(RepGestionBase.Replication.MagicNumber MagicLibtaille)
		{
			// A null order is returned as 0, which is outside the valid 1..NombreMaxTaille range.
			int? aRet = (int?)_GrilleTaille.GetTables("libtaille")[MagicLibtaille]["ordre"];
			if (aRet == null)
			{
				return 0;
			}
			return aRet.Value;
		}

		public long GetLibTailleNoLibTaille(RepGestionBase.Replication.MagicNumber MagicLibtaille)
		{
			long? aRet = (long?)_GrilleTaille.GetTables("libtaille")[MagicLibtaille]["no_libtaille"];
			if (aRet == null)
			{
				return 0;
			}
			return aRet.Value;
		}


		public void SetGrilleTailleLibelle(string Libelle)
		{
			// Labels are stored trimmed and lower-cased; a null argument throws on Trim.
			_GrilleTaille["libelle"] = Libelle.Trim().ToLower();
		}

		public void SetLibTailleLibelle(RepGestionBase.Replication.MagicNumber MagicLibtaille, string Libelle)
		{
			_GrilleTaille.GetTables("libtaille")[MagicLibtaille]["libelle"] = Libelle.Trim().ToLower();
		}

		public void SetLibTailleOrdre(RepGestionBase.Replication.MagicNumber MagicLibtaille, int Ordre)
		{
			// Accepts only 1 to NombreMaxTaille inclusive; with a maximum of 10, the value 0 or 11
			// throws and leaves the row's order unchanged.
			if (Ordre > 0 && Ordre <= _ParamsValues.LocalComportement.NombreMaxTaille)
			{
				_GrilleTaille.GetTables("libtaille")[MagicLibtaille]["ordre"] = Ordre;
			}
			else
			{
				throw new logger.UEG_Exception(16777378, LoadResources.LoadPack.StringFormat("L'ordre doit être comprise entre 1 et {0}", _ParamsValues.LocalComportement.NombreMaxTaille));
			}
		}

		/// <summary>
		/// Wraps one libtaille row so callers can use properties instead of field names; MagicRef
		/// gives the key the MagicNumber-based methods expect.
		/// </summary>
		public class LibTaille : RepMetier.MetierData
		{
			private RepMetier.TClassTable _LibTaille;

			public RepGestionBase.Replication.MagicNumber MagicRef { get { return _LibTaille.MagicNumber; } }

			internal LibTaille(RepMetier.TClassTable LibTaille)
				: base(LibTaille)
			{
				_LibTaille = LibTaille;
			}
			public string Libelle
			{
				get
				{
					return (string)_LibTaille["libelle"];
				}
				set
				{
					_LibTaille["libelle"] = value.Trim().ToLower();
				}
			}
			public int Ordre
			{
				get
				{
					// A null order makes this cast throw, unlike GetLibTailleOrdre, which returns
					// 0.
					return (int)_LibTaille["ordre"];
				}
				set
				{
					_LibTaille["ordre"] = value;
				}
			}
			
			public RepCommon.TypeQuarantaine Quarantaine
			{
				get
				{
					return (RepCommon.TypeQuarantaine)_LibTaille["quarantaine"];
				}
				set
				{
					_LibTaille["quarantaine"] = value;
				}
			}
		}

		/// <summary>
		/// Returns exactly NombreMaxTaille wrappers, indexed by order. For example, with a maximum
		/// of 3 and rows ordered 1, 1, 3, the second row with order 1 is deleted, a blank row is
		/// created for 2, and the list is [first 1, new 2, 3].
		/// </summary>
		public List<LibTaille> GetLibTailles()
		{
			List<LibTaille> aRetour = new List<LibTaille>();
			Dictionary<int, RepMetier.TClassTable> LibTailles = new Dictionary<int, RepMetier.TClassTable>();

			foreach (var P in _GrilleTaille.GetTables("libtaille"))
			{
				// The first row seen for an order is kept and any later row with the same order is
				// deleted.
				if (!LibTailles.ContainsKey((int)P["ordre"]))
				{
					LibTailles.Add((int)P["ordre"], P);
				}
				else
				{
					P.Delete();
				}
			}

			var Tables = _GrilleTaille.GetTables("libtaille");

			// Rows whose order lies outside 1..NombreMaxTaille stay in the table but are not
			// returned.
			for (int i = 1; i <= _ParamsValues.LocalComportement.NombreMaxTaille; i++)
			{
				if (!LibTailles.ContainsKey(i))
				{
					// A missing slot gets a new row with an empty label, which CompleteGrille
					// treats as free and ListCheckData deletes if it is still empty.
					RepMetier.TClassTable Libtaille = Tables.AddNewClassTable();
					Libtaille["ordre"] = i;
					Libtaille["libelle"] = "";
					aRetour.Add(new LibTaille(Libtaille));
				}
				else
				{
					aRetour.Add(new LibTaille(LibTailles[i]));
				}
			}
			return aRetour;
		}

		public RepGestionBase.Replication.MagicNumber AddLibTaille()
		{
			var aRetour = _GrilleTaille.GetTables("libtaille").AddNewClassTable();
			return aRetour.MagicNumber;
		}


		public RepGestionBase.Replication.MagicNumber AddLibTaille(string Libelle, int Ordre)	
		{
			var aRetour = _GrilleTaille.GetTables("libtaille").AddNewClassTable();
			SetLibTailleLibelle(aRetour.MagicNumber, Libelle);
			SetLibTailleOrdre(aRetour.MagicNumber, Ordre );
			return aRetour.MagicNumber;
		}

		public void DeleteLibTaille(RepGestionBase.Replication.MagicNumber MagicLibTaille)
		{
			_GrilleTaille.GetTables("libtaille").Delete(MagicLibTaille);
		}

		/// <summary>
		/// A string that fails to parse leaves NoGrilleTaille at 0, so the query looks for grid
		/// number 0. The condition is formatted from a long, so only digits reach its text.
		/// </summary>
		public static MetierGrilleTaille LoadFromGrilleTaille(RepGestionBase.ContexteMetier Contexte, string No_Grille_Taille)
		{
			MetierGrilleTaille aRetour = new MetierGrilleTaille(Contexte.UserParams);
			long NoGrilleTaille;
			long.TryParse(No_Grille_Taille, out NoGrilleTaille);
			aRetour.Load(Contexte, new RepMetier.ChampWhere("grille_taille", string.Format("grille_taille.no_grille_taille = {0}", NoGrilleTaille), "", ""));
			return aRetour;
		}


		/// <summary>
		/// Only codes 1 and 6 are produced below; the other codes are marked obsolete.
		/// </summary>
		[RepMetier.ErreurAttribut(@"1 : Nom de la grille non défini
                         2 : Groupe de grille de tailles non défini //obsolète
                         3 : Grille de tailles non compatible //obsolète
                         4 : Grille de teste de compatibilité non défini  //obsolète
                         5 : Erreur sur le nombre de taille dans la grille  //obsolète
                         6 : Aucune taille de saisie")]
		public override List<int> ListCheckData(RepGestionBase.ContexteMetier ContexteMetier)
		{
			List<int> aRetour = new List<int>();


			//Nettoyage des tailles
			foreach (var t in _GrilleTaille.GetTables("libtaille"))
			{
				// Rows with an empty or null label are deleted, and Restore is called on every row
				// with a label.
				if ((string)t["libelle"] == "" || (string)t["libelle"] == null)
				{
					t.Delete();
				}
				else
				{
					t.Restore();
				}
			}

			//On controle nom de la grille
			if (GetGrilleTailleLibelle() == "" || GetGrilleTailleLibelle() == null)
			{
				aRetour.Add(1);
			}

			
			//Controle les lib tailles
			int NbTaille = 0;
			// Counts the rows listed in A_Afficher; if there are none, the grid has no size and
			// code 6 is reported.
			foreach (var libtaille in _GrilleTaille.GetTables("libtaille").A_Afficher)
			{
				TLibTaille L = (TLibTaille)libtaille;
				NbTaille++;
			}
			if (NbTaille == 0)
			{
				aRetour.Add(6);
			}

			return aRetour;
		}

		/// <summary>
		/// Falls back to the context's log when none is given, then logs either creation or
		/// modification depending on IsCreation.
		/// </summary>
		public void CompleteGrille(RepGestionBase.ContexteMetier ContexteMetier, System.Collections.Generic.List<string> LibelleTaille, logger.ULog uLog = null)
		{
			if (uLog == null)
			{
				uLog = ContexteMetier.Logs;
			}
			if (_GrilleTaille.IsCreation)
			{
				uLog.Info(LoadResources.LoadPack.StringFormat("Création de la grille de taille : {0}", GetGrilleTailleLibelle()));
			}
			else
			{
				uLog.Info(LoadResources.LoadPack.StringFormat("Modification de la grille de taille : {0}", GetGrilleTailleLibelle()));
			}
			// Uses GetLibTailles so every order slot exists first; free slots are therefore taken
			// in ascending order.
			List<LibTaille> libTaille = GetLibTailles();
			Dictionary<string, LibTaille> Match = new Dictionary<string, LibTaille>();
			List<LibTaille> LibDispo = new List<LibTaille>();
			List<LibTaille> LibSpecial = new List<LibTaille>();
			//1 - On controle ce qui existe
			foreach (LibTaille L in libTaille)
			{
				L.Libelle = L.Libelle.Trim().ToLower();
				// Sorts rows into three groups: empty or quarantined rows are free, "." and "?"
				// are placeholders, and any other label is a match. Only the first row with a
				// given label is recorded as a match.
				if (L.Libelle == "" || L.Quarantaine == RepCommon.TypeQuarantaine.Quarantaine)
				{
					LibDispo.Add(L);
				}
				else if (L.Libelle == "." || L.Libelle == "?")
				{
					LibSpecial.Add(L);
				}
				else if( !Match.ContainsKey(L.Libelle))
				{
					Match.Add(L.Libelle, L);
				}
			}
			//2 - On controle ce qu`il faut ajouter
			foreach (string Li in LibelleTaille)
			{
				string LibTaille = Li.Trim().ToLower();
				// Labels already present are left alone, and existing labels missing from the
				// request are never removed. Example: with slots "s", "", "?" and the request
				// ["S","m","l"], "s" matches, "m" fills slot 2, and "l" replaces "?".
				if (!Match.ContainsKey(LibTaille))
				{
					if (LibDispo.Count > 0)
					{
						LibDispo[0].Libelle = LibTaille;
						LibDispo[0].Quarantaine = RepCommon.TypeQuarantaine.Normal;
						Match.Add(LibTaille, LibDispo[0]);
						LibDispo.RemoveAt(0);
						uLog.Info(LoadResources.LoadPack.StringFormat("Ajout de la taille : {0}", LibTaille));
					}
					else if (LibSpecial.Count > 0)
					{
						// A placeholder is used only after all free rows are gone; its quarantine
						// state is left unchanged.
						LibSpecial[0].Libelle = LibTaille;
						Match.Add(LibTaille, LibSpecial[0]);
						LibSpecial.RemoveAt(0);
						uLog.Info(LoadResources.LoadPack.StringFormat("Remplacement de la taille \".\" ou \"?\" par: {0}", LibTaille));
					}
					else
					{
						// Thrown when free rows and placeholders run out, possibly after earlier
						// labels in the same call were already placed.
						throw new logger.UEG_Exception(16777378, "Débordement de taille");
					}
				}
			}
			if (_GrilleTaille.IsCreation)
			{
				uLog.Info(LoadResources.LoadPack.StringFormat("Fin de création de la grille de taille : {0}", GetGrilleTailleLibelle()));
			}
			else
			{
				uLog.Info(LoadResources.LoadPack.StringFormat("Fin de modification de la grille de taille : {0}", GetGrilleTailleLibelle()));
			}
		}

		#region RefTable et Tables


		/// <summary>
		/// On construction, attaches the TLibTailles child collection and forces "quarantaine"
		/// read-only on the constructed table.
		/// </summary>
		class Ref_GrilleTaille : RepMetier.TRefTable
		{
			public Ref_GrilleTaille()
				: base("grille_taille")
			{
				EvConstruction += (sender, e) =>
					{
						new TLibTailles(e.Parent);
						e.Parent.Comportement.Force(RepCommon.TypeRW.LectureSeule, "quarantaine");
					};
			}
		}
		class Ref_LibTaille : RepMetier.TRefTable
		{
			public Ref_LibTaille()
				: base("libtaille")
			{
				EvConstruction += (sender, e) =>
				{
					
				};
			}
		}

		class TLibTailles : RepMetier.TClassTables
		{
			public TLibTailles(RepMetier.TClassTable Parent)
				: base(Parent, new Ref_LibTaille())
			{

			}
			/// <summary>
			/// Makes every new child row a TLibTaille, so the order-clearing write in
			/// ConstructionWrite applies to it.
			/// </summary>
			public override RepMetier.TClassTable NewClassTable()
			{
				return new TLibTaille(this, _Parent, _RefTable, _ContexteCMetier);
			}
		}

		class TLibTaille : RepMetier.TClassTable
		{
			public TLibTaille(RepMetier.TClassTables ParentList, RepMetier.TClassTable Parent, RepMetier.TRefTable RefTable, RepMetier.CMetier.ContexteCMetier ContexteCMetier)
				: base(ParentList, Parent, RefTable, ContexteCMetier)
			{ }

			protected override void ConstructionWrite(RepGestionBase.Replication.Fields Fields, List<RepGestionBase.Replication.Instruction> EnCours, int Pos)
			{
				// Only existing rows whose order changed qualify; new rows are written directly.
				if (!IsCreation && GetIsModifDonnee("ordre"))
				{
					RepGestionBase.Replication.InsUpdateMagic UpdateLibtaille =
						new RepGestionBase.Replication.InsUpdateMagic("libtaille", new RepGestionBase.Replication.Field[] { new RepGestionBase.Replication.Field("ordre", "%nil%") }, this["no_libtaille"].ToString());
					// Inserting at index 0 puts the update that sets "ordre" to %nil% ahead of
					// every instruction already queued. As a result, each flagged row's order is
					// cleared before the new values are written.
					EnCours.Insert(0, UpdateLibtaille);
				}
				base.ConstructionWrite(Fields, EnCours, Pos);
			}
		}
	}
}

#endregion
