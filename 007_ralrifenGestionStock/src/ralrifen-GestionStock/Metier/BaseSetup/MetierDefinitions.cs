/*
 * Stores report-related definitions (analyses, charts, reports, SQL bricks, operation bricks and
 * browse sequences) as XML rows of the definitions table, each row carrying the XML in def
 * together with its md5, uid, label, path, revision, category bits and selector. The kind of an
 * XML text is found by looking for the opening tag recorded on each Category value. Import methods
 * serialize an object, derive a FileDescriptor from the XML with ResolveFileDescription, reuse the
 * row found by UID through LoadFromDefinitions or start a new one, copy the descriptor fields and
 * save. ListFiles turns its filters into one SQL query that returns FileDescriptor snapshots. A
 * static cache, guarded by a lock, keeps the highest revision of each browse sequence;
 * LoadBrowseDefinition fills it and GetParameBrowseSequence reads it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Data;

using RepGestionSQL;
using RepGestionBase;
using RepMetier;
using TemplateObjet;
using TemplateObjet.API;
using TemplateObjet.Interfaces;

using IOLicence;


using ManagedReports;
using ManagedReports.Elements;
using ManagedReports.Params;

using LoadResources;

namespace norteRo.Metier.BaseSetup
{
	public class MetierDefinitions : CMetier
	{
		private TClassTable _Definitions;

		#region static Cache parammetre browse

		/// <summary>
		/// Keyed by browse GuidBrowse; shared by all instances and always accessed under a lock on
		/// the dictionary itself.
		/// </summary>
		private static Dictionary<string, RepCommon.ParameBrowseSequence> DicParameBrowseSequence = new Dictionary<string, RepCommon.ParameBrowseSequence>();


		#endregion

		/// <summary>
		/// Attribute that attaches to each Category value the opening XML tag that identifies that
		/// kind of definition.
		/// </summary>
		public class TagCategory : Attribute, IAttributeEnum
		{
			private string _Tag = "";

			public TagCategory(String Tag)
			{
				_Tag = Tag;
			}

			public TagCategory()
			{
			}

			public object Tag
			{
				get
				{
					return _Tag;
				}
			}

			/// <summary>
			/// Looks up the tag declared on the given enum value, e.g. Category.Rapport gives
			/// "&lt;CustomReportDesc ".
			/// </summary>
			public static string Return(Category Category)
			{
				return (string)AttributeEnum<TagCategory>.Return(Category);
			}
		}

		/// <summary>
		/// Read-only snapshot of one definitions row, or of one XML text when built by
		/// ResolveFileDescription (then NoInterne and Profil are null and Revision is 0).
		/// </summary>
		public class FileDescriptor
		{
			public readonly string NoInterne;
			public readonly string UID;
			public readonly string Libelle;
			public readonly string Path;
			public readonly int Revision;
			public readonly string MD5;
			public readonly Category Category;
			public readonly string Selector;
			public readonly string Profil;
			public readonly bool Protected;

			internal FileDescriptor(string no_interne, string uid, string libelle, int revision, string path, Category category, string md5, string selector, string creator, bool isProtected)
			{
				this.NoInterne = no_interne;
				this.UID = uid;
				this.Libelle = libelle;
				this.Revision = revision;
				this.Path = path;
				this.Category = category;
				this.MD5 = md5;
				this.Selector = selector;
				this.Profil = creator;
				this.Protected = isProtected;
			}

			/// <summary>
			/// For example, label "ventes" and uid "abc" give "ventes(abc)".
			/// </summary>
			public override string ToString()
			{
				return this.Libelle + "(" + this.UID + ")";
			}
		}
		
		/// <summary>
		/// Binds the business object to the table named "definitions".
		/// </summary>
		private class Ref_Definitions : TRefTable
		{
			public Ref_Definitions()
				: base("definitions")
			{
					base.EvConstruction += (sender, e) => {  };
			}
		}

		public MetierDefinitions()
		{
			TransactionClient = false;
			RepPriorities = RepCommon.Constantes.RepPriorities.None;
		}
		
		/// <summary>
		/// Creates the single table accessor for this object and keeps it in _Definitions for the
		/// accessors below.
		/// </summary>
		protected override RepMetier.TClassTable[] NewClass(RepMetier.TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
		{
			_Definitions = new RepMetier.TClassTable(Parent, new Ref_Definitions(), ContexteCMetier);
			return new RepMetier.TClassTable[] { _Definitions };
		}

		/// <summary>
		/// Builds a snapshot from the current row's columns; note that the argument order of the
		/// constructor differs from the field order (revision before path).
		/// </summary>
		public FileDescriptor GetDefinitionsFileDescriptor()
		{
			return new FileDescriptor(GetDefinitionsNoDefinitions(), GetDefinitionsUID(), GetDefinitionsLibelle(),GetDefinitionsRevision(), GetDefinitionsPath(), GetDefinitionsCategory(), GetDefinitionsMD5(), GetDefinitionsSelector(), GetDefinitionsCreator(), GetDefinitionsIsProtected());
		}

		public string GetDefinitionsNoDefinitions() { return Convert.ToString(_Definitions["no_definitions"]); }
		public string GetDefinitionsCreator() { return (string)_Definitions["no_profil"]; }
		public bool GetDefinitionsIsProtected() { return Convert.ToBoolean(_Definitions["protected"]); }
		/// <summary>
		/// A direct cast, so a row whose revision is still null throws here; IncDefinitionsRevision
		/// checks for null first for that reason.
		/// </summary>
		public int GetDefinitionsRevision() { return (int)_Definitions["revision"]; }
		public Category GetDefinitionsCategory() { return (Category)(int)_Definitions["category"]; }
		public string GetDefinitionsUID() { return (string)_Definitions["uid"]; }
		public string GetDefinitionsDef() { return (string)_Definitions["def"]; }

		/// <summary>
		/// Picks the type to parse by sniffing the def text for a known tag rather than by the
		/// category column; GetFileRemoteDesc does the opposite.
		/// </summary>
		public object GetDefinitionsObjectFromDef()
		{
			string content = (string)_Definitions["def"];
			Category category = GetCategoryFromContentString(content);

			switch (category)
			{
				case Category.Analyse:
					return SerializableXml<EMEdition>.LoadFromXMLWithError(content);
				case Category.Graphique:
					return SerializableXml<CustomReports.Charts.CustomChartDesc>.LoadFromXMLWithError(content);
				case Category.Rapport:
					return SerializableXml<CustomReports.Description.CustomReportDesc>.LoadFromXMLWithError(content);
				case Category.Brique:
					return ManagedReports.Elements.EMSQLElement.FromXml(content);
				case Category.CalculBrique:
					return ManagedReports.Elements.EMOperationElement.FromXml(content);
				case Category.Browse:
					return SerializableXml<RepCommon.ParameBrowseSequenceXml>.LoadFromXML(content);
			}

			throw new NotImplementedException(LoadPack.Translate("Type de définition inconnu !"));
		}


		public string GetDefinitionsLibelle() { return (string)_Definitions["libelle"]; }
		public string GetDefinitionsPath() { return (string)_Definitions["path"]; }
		public string GetDefinitionsSelector() { return (string)_Definitions["selector"]; }
		public string GetDefinitionsMD5() { return (string)_Definitions["md5"]; }
		public bool GetDefinitionsEnabled() { return Convert.ToBoolean(_Definitions["enabled"]); }
		public bool GetDefinitionsQuarantaine() { return Convert.ToBoolean(_Definitions["quarantaine"]); }

		/// <summary>
		/// Stored trimmed and lower-cased, so "  Admin " is saved as "admin".
		/// </summary>
		public void SetDefinitionsCreator(string profil) { _Definitions["no_profil"] = profil.Trim().ToLower(); }
		public void SetDefinitionsRevision(int revision) { _Definitions["revision"] = revision; }
		/// <summary>
		/// A null revision starts at 0; otherwise the stored value goes up by one, e.g. 3 becomes
		/// 4.
		/// </summary>
		public void IncDefinitionsRevision()
		{
			if (_Definitions["revision"] == null) 
				_Definitions["revision"] = 0; 
			else
				_Definitions["revision"] = GetDefinitionsRevision() + 1; 
		}
		public void SetDefinitionsCategory(Category category) { _Definitions["category"] = (int)category; }
		/// <summary>
		/// The uid is normalized by FormatString.SimpleUID before it is stored.
		/// </summary>
		public void SetDefinitionsUID(string uid) { _Definitions["uid"] = FormatString.SimpleUID(uid); }

		/// <summary>
		/// Rewrites the identifier embedded inside the stored XML, as opposed to SetDefinitionsUID
		/// which changes only the uid column; the object is parsed, changed and serialized back
		/// into def. def is written directly, so the md5 column keeps the value it had unless
		/// SetDefinitionsDef is called afterwards.
		/// </summary>
		public void SetDefinitionsContentUid(string uid)
		{

			string content = (string)_Definitions["def"];
			Category category = GetCategoryFromContentString(content);

			switch (category)
			{
				case Category.Analyse:
					EMEdition analyse = SerializableXml<EMEdition>.LoadFromXMLWithError(content);
					analyse.EditionUID = uid;
					_Definitions["def"] = analyse.ToXml();
					return;
				case Category.Graphique:
					CustomReports.Charts.CustomChartDesc graphique = SerializableXml<CustomReports.Charts.CustomChartDesc>.LoadFromXMLWithError(content);
					graphique.Id = uid;
					_Definitions["def"] = graphique.ToXml();
					return;
				case Category.Rapport:
					CustomReports.Description.CustomReportDesc rapport = SerializableXml<CustomReports.Description.CustomReportDesc>.LoadFromXMLWithError(content);
					rapport.Id = uid;
					_Definitions["def"] = rapport.ToXml();
					return;
				case Category.Brique:
					EMSQLElement brique = EMSQLElement.FromXml(content);
					brique.UID = uid;
					_Definitions["def"] = brique.ExportToXml();
					return;
				case Category.CalculBrique:
					EMOperationElement calcul = EMOperationElement.FromXml(content);
					calcul.UID = uid;
					_Definitions["def"] = calcul.ExportToXml();
					return;
				case Category.Browse:
					RepCommon.ParameBrowseSequenceXml browse = SerializableXml<RepCommon.ParameBrowseSequenceXml>.LoadFromXML(content);
					browse.ParameBrowseSequence.UID = uid;
					_Definitions["def"] = browse.ToXml();
					return;
			}

			throw new NotImplementedException(LoadPack.Translate("Type de définition inconnu !"));

		}

		/// <summary>
		/// Stored as 0 or 1 (Int16); read back with Convert.ToBoolean.
		/// </summary>
		public void SetDefinitionsIsProtected(bool isProtected = true) { _Definitions["protected"] = Convert.ToInt16(isProtected); }
		/// <summary>
		/// A null text is stored as an empty string, and md5 is always recomputed from the UTF-8
		/// bytes of the same text, so def and md5 stay in step through this setter.
		/// </summary>
		public void SetDefinitionsDef(string def) { if (def == null) { def = ""; } _Definitions["def"] = def; _Definitions["md5"] = Md5Hash.HexaHash(Encoding.UTF8.GetBytes(def)); }
		public void SetDefinitionsLibelle(string libelle) { _Definitions["libelle"] = libelle.Trim().ToLower(); }
		public void SetDefinitionsPath(string path) { _Definitions["path"] = path; }
		public void SetDefinitionsEnabled(bool enabled) { _Definitions["enabled"] = Convert.ToInt16(enabled); }
		public void SetDefinitionsSelector(string selector) { _Definitions["selector"] = selector; }
		/// <summary>
		/// Copies only label, path, revision, uid, category and selector; creator, def, md5 and
		/// protection are set by the caller. Because ResolveFileDescription always yields revision
		/// 0, every import through it resets the row's revision to 0.
		/// </summary>
		public void SetDefinitionsFileDescriptor(FileDescriptor fileDesc)
		{
			SetDefinitionsLibelle(fileDesc.Libelle);
			SetDefinitionsPath(fileDesc.Path);
			SetDefinitionsRevision(fileDesc.Revision);
			SetDefinitionsUID(fileDesc.UID);
			SetDefinitionsCategory(fileDesc.Category);
			SetDefinitionsSelector(fileDesc.Selector);
		}

		/// <summary>
		/// Upserts a custom report keyed by its Id: an existing row with that uid is updated,
		/// otherwise a new one is created, then saved.
		/// </summary>
		public static void Import(ContexteMetier ctx, CustomReports.Description.CustomReportDesc customReport)
		{
			string description = customReport.ToXml();

			MetierDefinitions definitions = LoadFromDefinitions(ctx, customReport.Id);
			if (definitions == null)
				definitions = new MetierDefinitions();

			definitions.SetDefinitionsFileDescriptor(ResolveFileDescription(description));

			definitions.SetDefinitionsCreator("%nil%");
			definitions.SetDefinitionsDef(description);
			definitions.Sauvegarde(ctx, false);
		}

		public static void Import(ContexteMetier ctx, EMEdition managedReport)
		{
			// The Default option bits are added before serialization, so the stored XML always
			// carries them.
			managedReport.EMOptions |= ManagedReports.Constantes.EMEditionOptions.Default;
			
			string description = managedReport.ToXml();

			MetierDefinitions definitions = LoadFromDefinitions(ctx, managedReport.EditionUID);
			if (definitions == null)
				definitions = new MetierDefinitions();

			definitions.SetDefinitionsFileDescriptor(ResolveFileDescription(description));

			definitions.SetDefinitionsCreator("%nil%");
			definitions.SetDefinitionsDef(description);
			// The row is marked protected when the AutoResessayerCout option bit is set on the
			// edition.
			definitions.SetDefinitionsIsProtected((managedReport.EMOptions & ManagedReports.Constantes.EMEditionOptions.AutoResessayerCout) > 0);
			definitions.Sauvegarde(ctx, false);
		}

		public static void Import(ContexteMetier ctx, EMElement elt)
		{

			string description = elt.ExportToXml();

			MetierDefinitions definitions = new MetierDefinitions();
			// Looks the row up by uid directly instead of through LoadFromDefinitions, so the uid
			// is used as given, without SimpleUID.
			definitions.Load(ctx, new ChampWhere("definitions", "definitions.uid = '" + FormatString.SqlEscape(elt.UID) + "'"));

			if (definitions == null)
				definitions = new MetierDefinitions();

			definitions.SetDefinitionsFileDescriptor(ResolveFileDescription(description));

			definitions.SetDefinitionsCreator("%nil%");
			definitions.SetDefinitionsDef(description);
			// Protection follows the element's Original flag.
			definitions.SetDefinitionsIsProtected(elt.Original);
			definitions.Sauvegarde(ctx, false);
		}

		/// <summary>
		/// Generic import of any recognized XML; the category is detected from the text, so an
		/// unknown text throws NotImplementedException before anything is saved.
		/// </summary>
		public static void Import(ContexteMetier ctx, string Xml, string ForcedUid = "")
		{
			FileDescriptor defDesc = ResolveFileDescription(Xml);

			MetierDefinitions definitions = LoadFromDefinitions(ctx, defDesc.UID);
			if (definitions == null)
				definitions = new MetierDefinitions();

			definitions.SetDefinitionsFileDescriptor(defDesc);

			definitions.SetDefinitionsCreator("%nil%");
			definitions.SetDefinitionsDef(Xml);
			definitions.SetDefinitionsIsProtected(defDesc.Protected);

			// ForcedUid replaces only the uid column after the lookup by the XML's own UID; the
			// identifier inside the stored XML keeps its parsed value (SetDefinitionsContentUid is
			// what rewrites that).
			if (ForcedUid != "")
				definitions.SetDefinitionsUID(ForcedUid);

			definitions.Sauvegarde(ctx, false);
		}

		public static ManagedReport CreateReport(ContexteMetier ctx, string noOrUid, EMElementLibrary library = null)
		{
			MetierDefinitions definitions = LoadFromDefinitions(ctx, noOrUid);
			return definitions.CreateReport(ctx, library);
		}

		/// <summary>
		/// Always parses def as an EMEdition whatever the row's category; an empty def returns null
		/// without creating a report.
		/// </summary>
		public ManagedReport CreateReport(ContexteMetier ctx, EMElementLibrary library = null)
		{
			string definitions = GetDefinitionsDef();
			if (definitions == null || definitions == "")
				return null;
				
			ManagedReport report = new ManagedReport(ctx, library);

			report.Parametres = SerializableXml<EMEdition>.LoadFromXMLWithError(definitions);
			// Ties the loaded parameters to this row's no_definitions before the report is loaded.
			report.Parametres.No_Interne = this.GetDefinitionsNoDefinitions();

			report.LoadReport(ctx.ProgressTraitment, null);

			return report;
		}

		/// <summary>
		/// Builds "WHERE (uid IN (...) OR (true AND filters...)) AND quarantaine = 0": UIDs listed
		/// in addUIDs bypass the profile, selector, category and location filters but not the
		/// quarantine filter. For example, no_profil "p1" and categories Rapport give "(true AND
		/// (no_profil IS NULL OR no_profil = 'p1') AND (category &amp; 8) &gt; 0)".
		/// </summary>
		public static FileDescriptor[] ListFiles(ContexteMetier ctx, string no_profil = null, Category categories = Category.All, bool includeQuarantaine = false, string forLocation = null, string[] forSelector = null, string[] addUIDs = null)
		{
			List<FileDescriptor> files = new List<FileDescriptor>();

			StringBuilder strQuery = new StringBuilder();
			strQuery.Append("SELECT d.uid, d.md5, d.libelle, d.revision, d.path, d.category, d.selector, d.no_profil, d.no_definitions, d.protected FROM definitions AS d WHERE (");

			if (addUIDs != null && addUIDs.Length > 0)
			{
				strQuery.Append("uid IN (");
				strQuery.Append(RepCommon.StringSQL.GenerationINCote(addUIDs));
				strQuery.Append(") OR ");
			}

			strQuery.Append("(true");
			
			if (no_profil != null && no_profil != "")
			{
				strQuery.AppendFormat(" AND (no_profil IS NULL OR no_profil = '{0}')", FormatString.SqlEscape(no_profil));
			}

			if (forSelector != null && forSelector.Length > 0)
			{
				// Analyses always pass the selector filter; other kinds pass only when their
				// selector is one of the given names.
				strQuery.AppendFormat(" AND ((category & {0}) > 0 OR selector IN ({1}))", (int)Category.Analyse, RepCommon.StringSQL.GenerationINCote(forSelector));
			}

			// Category is a flags value, so passing Rapport | Graphique keeps rows whose category
			// has either bit (category & 12 > 0).
			if (categories != Category.All)
			{
				strQuery.AppendFormat(" AND (category & {0}) > 0", (int)categories);
			}

			if (forLocation != null && forLocation != "")
			{
				// The location filter uses the given no_profil, or the current user's profile when
				// none is given.
				strQuery.AppendFormat(" AND no_definitions IN (SELECT mrp.no_definitions FROM mini_report_profil AS mrp WHERE mrp.no_profil = '{0}' AND mrp.location = '{1}')", FormatString.SqlEscape(Convert.ToString(no_profil != null && no_profil != "" ? no_profil : ctx.UserParams.No_Profil)), FormatString.SqlEscape(forLocation));
			}

			strQuery.Append("))");

			if (!includeQuarantaine)
			{
				strQuery.Append(" AND quarantaine = 0");
			}

			ctx.SQLReader(strQuery.ToString(),
				(result) =>
				{
					// Column indexes follow the SELECT list (8 is no_definitions, 0 uid, 2
					// libelle, 3 revision, 4 path, 5 category, 1 md5); only selector and no_profil
					// are checked for NULL.
					files.Add(new FileDescriptor(result.DataReader.GetString(8), result.DataReader.GetString(0), result.DataReader.GetString(2), result.DataReader.GetInt32(3), result.DataReader.GetString(4), (Category)result.DataReader.GetInt32(5), result.DataReader.GetString(1), (result.DataReader.IsDBNull(6) ? null : result.DataReader.GetString(6)), (result.DataReader.IsDBNull(7) ? null : result.DataReader.GetString(7)), result.DataReader.GetBoolean(9)));
				}
			);

			return files.ToArray();
		}

		/// <summary>
		/// Lists every row, quarantined ones included; when several rows share a uid, the one read
		/// last replaces the others.
		/// </summary>
		public static Dictionary<string, FileDescriptor> ListAllFilesByUID(ContexteMetier ctx)
		{
			Dictionary<string, FileDescriptor> dico = new Dictionary<string, FileDescriptor>();

			foreach (FileDescriptor file in MetierDefinitions.ListFiles(ctx, null, Category.All, true, null))
			{
				if (dico.ContainsKey(file.UID))
					dico[file.UID] = file;
				else
					dico.Add(file.UID, file);
			}
			return dico;
		}

		/// <summary>
		/// Values are tried in ascending order (Divers, Analyse, Graphique, ...) and the first tag
		/// found anywhere in the text wins, so an XML containing both "&lt;EMEdition " and
		/// "&lt;EMSQLElement " is classed as Analyse. Divers has an empty tag and is skipped; if no
		/// tag matches, NotImplementedException is thrown.
		/// </summary>
		public static Category GetCategoryFromContentString(string content)
		{
			foreach (Category category in Enum.GetValues(typeof(Category)))
			{
				string tag = TagCategory.Return(category);
				if (tag != "" && tag != null && content.Contains(tag))
				{
					return category;
				}
			}
			throw new NotImplementedException(LoadPack.Translate("Type de définition inconnu !"));
		}



		/// <summary>
		/// Chooses the parser from the stored category column, so a category that does not match
		/// the def content makes the parse fail.
		/// </summary>
		public IRemoteFileDesc GetFileRemoteDesc()
		{
			switch (GetDefinitionsCategory())
			{
				case Category.Analyse:
					return SerializableXml<EMEdition>.LoadFromXMLWithError(GetDefinitionsDef());
				case Category.Graphique:
					return SerializableXml < CustomReports.Charts.CustomChartDesc>.LoadFromXMLWithError(GetDefinitionsDef());
				case Category.Rapport:
					return SerializableXml<CustomReports.Description.CustomReportDesc>.LoadFromXMLWithError(GetDefinitionsDef());
				case Category.Brique:
					return EMSQLElement.FromXml(GetDefinitionsDef());
				case Category.CalculBrique:
					return EMOperationElement.FromXml(GetDefinitionsDef());
				case Category.Browse:
					return SerializableXml<RepCommon.ParameBrowseSequenceXml>.LoadFromXML(GetDefinitionsDef());
			}

			throw new NotImplementedException(LoadPack.Translate("Type de définition inconnu !"));
		}

		/// <summary>
		/// Each kind is a separate bit so that SQL can test membership with "category &amp; n"; All
		/// combines the seven bits (127).
		/// </summary>
		[Flags()]
		public enum Category
		{
			[TagCategory("")]
			Divers = 1,
			[TagCategory("<EMEdition ")]
			Analyse = 2,
			[TagCategory("<CustomChartDesc ")]
			Graphique = 4,
			[TagCategory("<CustomReportDesc ")]
			Rapport = 8,
			[TagCategory("<EMSQLElement ")]
			Brique = 16,
			[TagCategory("<EMOperationElement ")]
			CalculBrique = 32,
			[TagCategory("<ParameBrowseSequenceXml ")]
			Browse = 64,
			All = Category.Divers | Category.Analyse | Category.Graphique | Category.Rapport | Category.Brique | Category.CalculBrique | Category.Browse,
		}

		/// <summary>
		/// Parses the XML once to read its uid, translated title, path, selector and protection;
		/// md5 uses the same UTF-8 hash as SetDefinitionsDef, so an imported row's md5 matches its
		/// def. Charts, reports and browse sequences are always protected; analyses follow the
		/// AutoResessayerCout bit and bricks their Original flag.
		/// </summary>
		public static FileDescriptor ResolveFileDescription(string content)
		{
			string uid = "";
			string libelle = "";
			string path = "";
			string md5 = "";
			string selector = "";
			bool isProtected = false;

			Category category = GetCategoryFromContentString(content);

			switch (category)
			{
				case Category.Analyse:
					EMEdition analyse = SerializableXml<EMEdition>.LoadFromXMLWithError(content);
					uid = analyse.EditionUID;
					libelle = analyse.Title.Translate();
					path = analyse.Path.Translate();
					isProtected = (analyse.EMOptions & ManagedReports.Constantes.EMEditionOptions.AutoResessayerCout) == ManagedReports.Constantes.EMEditionOptions.AutoResessayerCout;
					selector = analyse.Selector;
					break;
				case Category.Graphique:
					CustomReports.Charts.CustomChartDesc graphique = SerializableXml<CustomReports.Charts.CustomChartDesc>.LoadFromXMLWithError(content);
					uid = graphique.Id;
					libelle = (graphique.Title == null ? "" : graphique.Title.Translate());
					path = (graphique.Path == null ? "" : graphique.Path.Translate());
					isProtected = true;
					break;
				case Category.Rapport:
					category = Category.Rapport;
					CustomReports.Description.CustomReportDesc rapport = SerializableXml<CustomReports.Description.CustomReportDesc>.LoadFromXMLWithError(content);
					uid = rapport.Id;
					libelle = (rapport.Title == null ? "" : rapport.Title.Translate());
					path = (rapport.Path == null ? "" : rapport.Path.Translate());
					selector = (rapport.SelectorName == null ? "" : rapport.SelectorName);
					isProtected = true;
					break;
				case Category.Brique:
					category = Category.Brique;
					EMSQLElement brique = EMSQLElement.FromXml(content);
					uid = brique.UID;
					libelle = (brique.Title == null ? "" : brique.Title.Translate());
					path = "";
					isProtected = brique.Original;
					break;
				case Category.CalculBrique:
					category = Category.CalculBrique;
					EMOperationElement calcul = EMOperationElement.FromXml(content);
					uid = calcul.UID;
					libelle = (calcul.Title == null ? "" : calcul.Title.Translate());
					path = "";
					isProtected = calcul.Original;
					break;
				case Category.Browse:
					category = Category.Browse;
					RepCommon.ParameBrowseSequenceXml browse = SerializableXml<RepCommon.ParameBrowseSequenceXml>.LoadFromXML(content);
					uid = browse.ParameBrowseSequence.UID;
					// An empty GuidBrowse is filled from GuildBrowse, and the result becomes the
					// label; LoadBrowseDefinition applies the same fallback so both use the same
					// key.
					if (browse.ParameBrowseSequence.GuidBrowse == "")
						browse.ParameBrowseSequence.GuidBrowse = browse.ParameBrowseSequence.GuildBrowse;
					libelle = browse.ParameBrowseSequence.GuidBrowse;
					path = "browse";
					isProtected = true;
					break;
				default:
					throw new NotImplementedException(LoadPack.Translate("Type de définition inconnu !"));
			}

			md5 = IOLicence.Md5Hash.HexaHash(Encoding.UTF8.GetBytes(content));

			return new FileDescriptor(null, uid, libelle, 0, path, category, md5, selector, null, isProtected); 
		}

		/// <summary>
		/// Null or empty input returns null; otherwise a new object is returned after Load, whether
		/// or not a row matched.
		/// </summary>
		public static MetierDefinitions LoadFromDefinitions(ContexteMetier Contexte, string NoOrUID)
		{
			if (NoOrUID == null || NoOrUID == "") return null;

			MetierDefinitions definitions = new MetierDefinitions();

			// A value starting with "{" or containing "-" is treated as a UID and normalized with
			// SimpleUID; anything else, e.g. "42", is matched against no_definitions.
			if (NoOrUID.StartsWith("{") || NoOrUID.Contains("-"))
			{
				definitions.Load(Contexte, new ChampWhere("definitions", "definitions.uid = '" + FormatString.SqlEscape(FormatString.SimpleUID(NoOrUID)) + "'"));
			}
			else
			{
				definitions.Load(Contexte, new ChampWhere("definitions", "definitions.no_definitions = '" + FormatString.SqlEscape(NoOrUID) + "'"));
			}

			return definitions;
		}

		/// <summary>
		/// Empties and refills the browse cache from every Browse row while holding the lock, so
		/// readers never see a half-filled dictionary.
		/// </summary>
		public static void LoadBrowseDefinition(ContexteMetier Contexte)
		{
			lock (DicParameBrowseSequence)
			{
				DicParameBrowseSequence.Clear();
				Contexte.SQLReader(string.Format("SELECT def, revision FROM definitions WHERE category = {0}", (int)Category.Browse),
					(RepGestionSQL.SQLReaderResult data) =>
					{

						RepCommon.ParameBrowseSequenceXml browseXml = null;
						try
						{
							browseXml = TemplateObjet.SerializableXml<RepCommon.ParameBrowseSequenceXml>.LoadFromXML(data.DataReader.GetString(0));
						}
						catch (Exception ex)
						{
							// A row whose XML cannot be parsed is logged as a warning and skipped;
							// the other rows still load.
							Contexte.Logs.Warning(string.Format("Erreur de lecture des paramétres de browse :\n{0}\n{1}\n", data.DataReader.GetString(0), ex));
							return;
						}

						int Revision = data.DataReader.GetInt32(1);

						if (browseXml.ParameBrowseSequence.GuidBrowse == "")
							browseXml.ParameBrowseSequence.GuidBrowse = browseXml.ParameBrowseSequence.GuildBrowse;

						// When several rows share one GuidBrowse, only the highest revision is
						// kept; with equal revisions the first row read stays. The row's revision
						// is copied into the cached sequence.
						if (DicParameBrowseSequence.ContainsKey(browseXml.ParameBrowseSequence.GuidBrowse))
						{
							if (DicParameBrowseSequence[browseXml.ParameBrowseSequence.GuidBrowse].Revision < Revision)
							{
								browseXml.ParameBrowseSequence.Revision = Revision;
								DicParameBrowseSequence[browseXml.ParameBrowseSequence.GuidBrowse] = browseXml.ParameBrowseSequence;
							}
						}
						else
						{
							browseXml.ParameBrowseSequence.Revision = Revision;
							DicParameBrowseSequence.Add(browseXml.ParameBrowseSequence.GuidBrowse, browseXml.ParameBrowseSequence);
						}
					});
			}
		}
		/// <summary>
		/// Returns null for an unknown key, including before LoadBrowseDefinition has run.
		/// </summary>
		public static RepCommon.ParameBrowseSequence GetParameBrowseSequence(string GUILD)
		{
			lock (DicParameBrowseSequence)
			{
				if (DicParameBrowseSequence.ContainsKey(GUILD))
				{
					return DicParameBrowseSequence[GUILD];
				}
			}
			return null;
		}

		public void Delete() { _Definitions.Delete(); }

		/// <summary>
		/// Returns the codes listed in the attribute: 1 when the label is empty or null, 2 for the
		/// uid, 3 for def; an empty list means every check passed.
		/// </summary>
		[ErreurAttribut("1 : Titre non défini\r\n                         2 : UID non défini\r\n                         3 : définitions non définie")]
		public override List<int> ListCheckData(ContexteMetier ContexteMetier)
		{
			List<int> Out = new List<int>();
			if (GetDefinitionsLibelle() == "" || GetDefinitionsLibelle() == null) Out.Add(1);
			if (GetDefinitionsUID() == "" || GetDefinitionsUID() == null) Out.Add(2);
			if (GetDefinitionsDef() == "" || GetDefinitionsDef() == null) Out.Add(3);
			return Out;
		}
	}

	
}
