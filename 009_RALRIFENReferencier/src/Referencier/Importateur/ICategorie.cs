/*
 * Collects the distinct category codes of one level (1 to 4) from an import file. It then creates
 * a category and its ref_ link for each code that has none yet under the supplier settings. Init
 * resets the list and checks that the settings map a column for the level. Import adds one code
 * per line, and Fin stops the run when any line failed. Enregistrement then does one lookup per
 * code and sends all inserts in a single batch. The four subclasses only fix the level and the
 * import type.
 */
using System.Collections.Generic;
using LoadResources;
using mellaNia.Common;
using mellaNia.Utilitaire;
using RepGestionBase.Replication;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace mellaNia.Importateur
{
    /// <summary>
    /// Importation des catégories N (1 à 4) d'un fichier (colonne CategorieN) : chaque code du fournisseur qui n'a pas de catégorie
    /// dans la correspondance ref_categorieN du paramétrage en reçoit une, créée avec le code pour libellé (categorieN), et la
    /// correspondance est créée ou complétée. Les importations de modèles du même fichier trouvent ensuite leurs catégories.
    /// </summary>
    public abstract class ICategorie : Extracteur
    {
        /// <summary>
        /// The level, 1 to 4; it picks the enum field, the table names (categorieN, ref_categorieN)
        /// and the messages.
        /// </summary>
        readonly int _Niveau;
        /// <summary>
        /// Distinct non-empty codes in first-seen order, filled by Import and consumed by
        /// Enregistrement.
        /// </summary>
        readonly List<string> _Codes = new List<string>();

        protected ICategorie(int Niveau, IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier)
            : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, "", false, "")
        {
            _Niveau = Niveau;
        }

        /// <summary>
        /// Relies on Categorie1 to Categorie4 being consecutive enum values: level 3 gives
        /// Categorie1 + 2, that is Categorie3.
        /// </summary>
        ChampDImportation Champ { get { return ChampDImportation.Categorie1 + (_Niveau - 1); } }

        protected override void Init(ProgressTraitment Source)
        {
            Source.Stats.ClearSteps();
            Source.Stats.AddStep(new ProgressStep(LoadPack.StringFormat("Importation des catégories {0}", _Niveau), LoadPack.Translate("Traitement du fichier"), false));
            Source.Stats.Invalidate();
            // Emptied here so that a second run on the same instance does not reuse codes from an
            // earlier file.
            _Codes.Clear();
            // A missing column is reported as an error, but Init still returns; Import would then
            // only read an inactive field.
            if (!_InfoImportation[Champ].Actif)
                MessageErr(LoadPack.StringFormat("Le paramétrage n'a pas de colonne pour la catégorie {0}", _Niveau));
        }

        protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
        {
            // The raw column value is passed through ALaBonneTaille together with the
            // code_categorieN column definition of ref_categorieN, so the stored code matches that
            // column.
            string Code = ALaBonneTaille(_InfoImportation[Champ].Champ, IExtracteur.InfoTables.ReturnObject("ref_categorie" + _Niveau).Champs.ReturnObject("code_categorie" + _Niveau));
            // Blank codes are dropped and repeats are ignored, so a code found on 50 lines yields
            // one category.
            if (Code != "" && !_Codes.Contains(Code)) _Codes.Add(Code);
        }

        protected override void Fin(ProgressTraitment Source)
        {
            // A single failed line clears _ToBeContinue, so the file is rejected as a whole rather
            // than partly imported.
            if (CptError != 0) _ToBeContinue = false;
        }

        public override void Enregistrement(ProgressTraitment Source)
        {
            string Table = "categorie" + _Niveau;
            Instructions Instructions = new Instructions();
            int Crees = 0;
            foreach (string Code in _Codes)
            {
                // Single quotes are doubled because the code is put straight into the SQL string.
                string Echappe = Code.Replace("'", "''");
                // Looks only at active links (quarantaine = 0) of these settings; a quarantined
                // link does not count as an existing category.
                string No = IExtracteur.DonneeMoiLeNoDe(Source, string.Format("SELECT no_{0}::text FROM ref_{0} WHERE code_{0} = '{1}' AND no_param_referencier = '{2}' AND quarantaine = 0", Table, Echappe, _No_Param_Referencier));
                // Codes for which _AModifier returns true on the number found are skipped; the
                // others get a new category.
                if (_AModifier(No)) continue;
                // The same MagicField goes into both instructions, so the number generated for the
                // new categorieN row is the one written into the ref_ link.
                MagicField Categorie = new MagicField("no_" + Table, "");
                Instructions.Add(new InsInsertMagic(Table, Categorie, new Field("libelle", Code)));
                // InstInsToUpdate on the link table creates the link, or completes an existing
                // one, for this code and these settings.
                Instructions.Add(new InstInsToUpdate("ref_" + Table,
                    new Field("code_" + Table, Code),
                    new Field("no_param_referencier", _No_Param_Referencier),
                    Categorie,
                    new Field("quarantaine", 0)));
                Crees++;
            }
            // The control-file instruction travels in the same batch as the categories, even when
            // no category was created.
            Instructions.Add(AddControlFile());
            IExtracteur.SendToReplicateur(Source, Instructions);
            // Crees counts only the codes that got a new category, not the codes read.
            IExtracteur.Message(LoadPack.StringFormat("{0} catégorie(s) {1} créée(s)", Crees, _Niveau));
        }
    }

    /// <summary>
    /// The subclasses differ only in the level passed to the base constructor and in the TImp value
    /// returned; levels 2 to 4 follow the same pattern.
    /// </summary>
    public class ICategorie1 : ICategorie
    {
        public ICategorie1(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier) : base(1, IExtracteur, UserParams, OptionImp, No_Param_Referencier) { }
        public override TImp TypeImport { get { return TImp.Categorie1; } }
    }

    public class ICategorie2 : ICategorie
    {
        public ICategorie2(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier) : base(2, IExtracteur, UserParams, OptionImp, No_Param_Referencier) { }
        public override TImp TypeImport { get { return TImp.Categorie2; } }
    }

    public class ICategorie3 : ICategorie
    {
        public ICategorie3(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier) : base(3, IExtracteur, UserParams, OptionImp, No_Param_Referencier) { }
        public override TImp TypeImport { get { return TImp.Categorie3; } }
    }

    public class ICategorie4 : ICategorie
    {
        public ICategorie4(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier) : base(4, IExtracteur, UserParams, OptionImp, No_Param_Referencier) { }
        public override TImp TypeImport { get { return TImp.Categorie4; } }
    }
}
