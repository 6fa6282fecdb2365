/*
 * Manages one product model ("modele") row and the child rows loaded under it: its variant rows
 * (critmod), theme links, four category tables and a size grid. The static Load factories build
 * the WHERE clause, and the getters and setters read and write fields of the private _Modele
 * table, converting units through ConvertionMetrique. A size-grid change runs as a sequence.
 * GetTailles(ContexteMetier) caches the current sizes, GetTailles(ContexteMetier, long) builds the
 * target list, SetOrderNewTailles may reorder it, and ListCheckData validates it. The
 * constructor's event handlers then write the new grid number and remap article-related rows
 * before commit. The nested Fusion class only builds instruction lists that merge two levels,
 * categories, variants, articles or models into one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using RepMetier;
using logger;
using ralrifen_Systeme.Utilitaire;
using LoadResources;

namespace norteRo.Metier.Mouvement
{
    /// <summary>
    /// Métier concernant les modèles
    /// </summary>
    public class MetierModele : CMetier
    {
        #region " Constructor "

        /// <summary>
        /// Builds the object with no plugin list by passing null to the main constructor.
        /// </summary>
        public MetierModele()
            : this(null)
        { }

        /// <summary>
        /// Besides passing the plugins to the base class, wires the two handlers that carry out a
        /// pending size-grid change. That change is recorded in _NewNo_Grille_Taille by
        /// GetTailles(ContexteMetier, long) and cancelled by NewClearTailles.
        /// </summary>
        public MetierModele(List<PluginMetier> PluginMetiers)
            : base(PluginMetiers)
        {
            #region " EvMiseAjourVariable "

            // When a new grid has been selected, its number is copied into the modele field here,
            // so the modele row is stored with the target grid.
            EvMiseAjourVariable += (sender, e) =>
            {
                if (_NewNo_Grille_Taille != null)
                    SetModeleGrilleTaille(_NewNo_Grille_Taille.Value);
            };

            #endregion

            #region " EvApresSauvegardeAvantCommit "

            // Runs after saving and before commit, so the remapping belongs to the same save as
            // the modele row. It needs both a pending grid and a model number. The instructions
            // from _ModificationGrille are passed to SauvegardeParBlock with a block argument of
            // 1000.
            EvApresSauvegardeAvantCommit += (sender, e) =>
            {
                if (_NewNo_Grille_Taille != null)
                    if (GetModeleNoModele() != null)
                        SauvegardeParBlock(1000, _ModificationGrille(e.ContexteMetier, _NewNo_Grille_Taille.Value, GetModeleNoModele().Value));
            };

            #endregion
        }
        #endregion

        #region " Implementation "

        #region " Photos "

        /// <summary>
        /// Maps a critmod magic value to the number of the photo sequence copy saved for it by
        /// AffecteUnePhotoATousLesCriteres. DeleteCritMod removes the entry of a deleted critmod.
        /// </summary>
        private Dictionary<long, Int64> _SavedPhotos = new Dictionary<long, long>();

        /// <summary>
        /// Affecte le numéro de la photo à tous les critères du modèle en cours.
        /// La séquence est clonée et nouvelle pour tous les critères sauf ceux = MagicNumberCritMod
        /// </summary>
        /// <param name="ContexteMetier"></param>
        /// <param name="No_SequencePhoto">Numero du séquence photo à affecter</param>
        /// <param name="MagicNumberCritMod">Les critères ayant ce magic number ne seront pas pris en compte</param>
        public void AffecteUnePhotoATousLesCriteres(ContexteMetier ContexteMetier, Int64? No_SequencePhoto, MagicNumber MagicNumberCritMod = null)
        {
            // A null sequence number means there is nothing to assign, so nothing is loaded or
            // saved.
            if (No_SequencePhoto == null)
                return;

            // The source sequence is loaded once here, and each criterion below receives its own
            // saved copy of it.
            MetierSequencePhoto MetierSequencePhoto = new MetierSequencePhoto(ContexteMetier.UserParams);
            MetierSequencePhoto.Load(ContexteMetier, No_SequencePhoto.ToString());

            #region La la photo pour le critère ayant ce magic ne devra pas être modifié
            // The excluded criterion receives the original sequence number itself rather than a
            // copy.
            if (MagicNumberCritMod != null)
                SetCritModNoSequencePhoto(MagicNumberCritMod, No_SequencePhoto);
            #endregion

            foreach (CritMod _CritMod in GetCritMods())
            {
                // Criteria are compared by their Magic value. When no magic number is given, every
                // active criterion returned by GetCritMods gets a copy.
                if (MagicNumberCritMod == null || _CritMod.MagicCritMod.Magic != MagicNumberCritMod.Magic)
                {
                    // The copy is saved before its number is read, and that number is what gets
                    // recorded and assigned below.
                    MetierSequencePhoto _NewMetierSequencePhoto = MetierSequencePhoto.Clone();
                    _NewMetierSequencePhoto.CloneNew();
                    _NewMetierSequencePhoto.Sauvegarde(ContexteMetier, true);

                    #region Sauvegarde l'information
                    // Adds the entry or overwrites it, so a second call for the same criterion
                    // keeps only the latest copy's number.
                    if (_SavedPhotos.ContainsKey(_CritMod.MagicCritMod.Magic) == true)
                        _SavedPhotos[_CritMod.MagicCritMod.Magic] = _NewMetierSequencePhoto.GetSequencePhotoNoSequencePhoto();
                    else
                        _SavedPhotos.Add(_CritMod.MagicCritMod.Magic, _NewMetierSequencePhoto.GetSequencePhotoNoSequencePhoto());
                    #endregion

                    // Links the criterion to its own copy, so editing one criterion's photos does
                    // not touch another's sequence.
                    SetCritModNoSequencePhoto(_CritMod.MagicCritMod, _NewMetierSequencePhoto.GetSequencePhotoNoSequencePhoto());
                }
            }
        }

        #endregion

        #region " Tailles "

        /// <summary>
        /// Sizes of the grid the model was loaded with, cached by the first GetTailles call and
        /// never rebuilt while set. _ModificationGrille reads this list on another instance when
        /// remapping a different model.
        /// </summary>
        public List<Tailles> _EncoursListeTaille;
        /// <summary>
        /// Sizes of the target grid, padded and index-aligned with _EncoursListeTaille, so position
        /// i in both lists maps old size to new size.
        /// </summary>
        private List<Tailles> _NewListeTaille;
        /// <summary>
        /// Target grid number. A non-null value means a grid change is pending, which the
        /// constructor handlers and ListCheckData act on.
        /// </summary>
        private Int64? _NewNo_Grille_Taille;

        /// <summary>
        /// Returns the cached list when one exists, so ForceALLExiste only matters on the first
        /// build. When the model has no loaded grid, an empty list is returned and nothing is
        /// cached. Each entry holds the size id, its order, its label and Existe, which is true
        /// when an article of this model uses that size or when ForceALLExiste is set.
        /// </summary>
        public List<Tailles> GetTailles(ContexteMetier ContexteMetier, bool ForceALLExiste = false)
        {
            if (_EncoursListeTaille != null)
                return _EncoursListeTaille;

            //S'il n'y a pas de grille on ne peut pas récupérer les tailles
            //Dans le cas d'une mise à jour il peut y avoir un enregistrement avec no_grille_taille = null
            if (_Modele.GetOldValue("no_grille_taille") == null)
                return new List<Tailles>();

            List<Tailles> listeTailles = new List<Tailles>();

            // Uses the grid value as loaded (GetOldValue), not an edited one. A model with no
            // number passes 0, so no size is marked as existing. The subquery counts this model's
            // articles on each size, and "> 0" yields the boolean read by GetBoolean(3).
            // Quarantined sizes are excluded, and rows come back ordered by ordre.
            ContexteMetier.SQLReader(string.Format("SELECT no_libtaille, ordre, libelle, (SELECT count(*) FROM article LEFT JOIN critmod USING(no_critmod) WHERE no_modele = {1} and article.no_libtaille = libtaille.no_libtaille) > 0 FROM libtaille WHERE no_grille_taille = {0} and quarantaine = 0 " +
                " ORDER BY ordre", _Modele.GetOldValue("no_grille_taille"),
                GetModeleNoModele() == null ? 0 : GetModeleNoModele().Value),
                delegate(SQLReaderResult data)
                {
                    // Labels that trim to "." or "?" are skipped and do not take a position in the
                    // list.
                    if (data.DataReader.GetString(2).Trim() != "." && data.DataReader.GetString(2).Trim() != "?")
                        listeTailles.Add(new Tailles(data.DataReader.GetInt64(0), data.DataReader.GetInt32(1), data.DataReader.GetString(2), data.DataReader.GetBoolean(3) || ForceALLExiste));
                });

            // Pads with placeholder sizes up to LocalComportement.NombreMaxTaille. For example,
            // with a maximum of 5 and 3 real sizes, two entries are added with no id, labels "P#0"
            // and "P#1", and orders Comportement.NombreMaxTaille + 1 and + 2. Existe stays false
            // for them.
            if (listeTailles.Count < ContexteMetier.UserParams.LocalComportement.NombreMaxTaille)
                for (int i = ContexteMetier.UserParams.LocalComportement.NombreMaxTaille - listeTailles.Count, j = 0; j < i; j++)
                    listeTailles.Add(new Tailles(null, ContexteMetier.UserParams.Comportement.NombreMaxTaille + j + 1, "P#" + j.ToString()));

            // Caching here means later calls and _ModificationGrille see the same list, including
            // any placeholders.
            _EncoursListeTaille = listeTailles;
            return listeTailles;
        }

        /// <summary>
        /// Builds the size list of another grid. The current list is loaded first because its
        /// length drives the padding below.
        /// </summary>
        public List<Tailles> GetTailles(ContexteMetier ContexteMetier, long No_Grille_Taille)
        {
            if (_EncoursListeTaille == null)
                GetTailles(ContexteMetier);

            // Returns the cached target list only when the same grid is asked for again. Both
            // fields are set and cleared together, so .Value is reached only when a number is
            // stored.
            if (_NewListeTaille != null && No_Grille_Taille == _NewNo_Grille_Taille.Value)
                return _NewListeTaille;

            List<Tailles> listeTailles = new List<Tailles>();

            // Has no Existe column, so every entry of a target list has Existe false.
            ContexteMetier.SQLReader(string.Format("SELECT no_libtaille, ordre, libelle FROM libtaille WHERE no_grille_taille = {0} and quarantaine = 0" +
                " ORDER BY ordre", No_Grille_Taille),
                delegate(SQLReaderResult data)
                {
                    if (data.DataReader.GetString(2).Trim() != "." && data.DataReader.GetString(2).Trim() != "?")
                        listeTailles.Add(new Tailles(data.DataReader.GetInt64(0), data.DataReader.GetInt32(1), data.DataReader.GetString(2)));
                });
            // Recording the number marks the grid change as pending from this point on.
            _NewNo_Grille_Taille = No_Grille_Taille;

            // Pads the target list to the current list's length so indexes line up. For example,
            // with 6 current sizes and 4 target sizes, positions 5 and 6 get placeholders with a
            // null id. ListCheckData reports error 10 if a current size at such a position has
            // articles.
            if (listeTailles.Count < _EncoursListeTaille.Count)
                for (int i = _EncoursListeTaille.Count - listeTailles.Count, j = 0; j < i; j++)
                    listeTailles.Add(new Tailles(null, ContexteMetier.UserParams.Comportement.NombreMaxTaille + j + 1, "P#" + j.ToString()));

            _NewListeTaille = listeTailles;
            return listeTailles;
        }

        /// <summary>
        /// Returns the pending target grid number, or null when no change is pending.
        /// </summary>
        public Nullable<Int64> GetModeleleNewNo_Grille_Taille()
        {
            return _NewNo_Grille_Taille;
        }

        /// <summary>
        /// Reorders the target list by the caller's ordre values, which changes which new size each
        /// current position maps to in _ModificationGrille. Does nothing when no target list is
        /// built.
        /// </summary>
        public void SetOrderNewTailles(List<int> Order)
        {
            if (_NewListeTaille != null)
                _NewListeTaille.Sort(new TrieTailles(Order));
        }

        /// <summary>
        /// Ranks a size by the index of its OrdreTaille in the given list. Values not in the list
        /// rank as int.MaxValue, so they sort after every listed one. For example, with Order [3,
        /// 1], ordre 3 comes first, then 1, and ordre 2 goes last.
        /// </summary>
        private class TrieTailles : IComparer<Tailles>
        {
            private List<int> _Order;
            public TrieTailles(List<int> Order)
            {
                _Order = Order;
            }

            public int Compare(Tailles x, Tailles y)
            {
                var orderX = _Order.IndexOf(x.OrdreTaille);
                var orderY = _Order.IndexOf(y.OrdreTaille);
                // List.Sort is not stable, so sizes that are all absent from Order may end up in
                // any relative order.
                if (orderX < 0)
                    orderX = int.MaxValue;
                if (orderY < 0)
                    orderY = int.MaxValue;

                return orderX.CompareTo(orderY);
            }
        }

        /// <summary>
        /// Cancels a pending grid change. The cached current list is kept.
        /// </summary>
        public void NewClearTailles()
        {
            _NewListeTaille = null;
            _NewNo_Grille_Taille = null;
        }

        /// <summary>
        /// Builds the updates that move article, critcode, lotcomposant and dispotaille rows of a
        /// model's critmods from each used old size id to the new id at the same index. The target
        /// list always comes from this instance's _NewListeTaille, even when another model is
        /// loaded.
        /// </summary>
        private Instructions _ModificationGrille(ContexteMetier ContexteMetier, long NewNo_Grille_Taille, long NoModele)
        {
            MetierModele MetierModele = this;
            // For a model other than the one loaded here, that model is loaded and its current
            // sizes read, so its own Existe flags decide which positions are remapped.
            if (GetModeleNoModele() != NoModele)
            {
                MetierModele = LoadFromModele(ContexteMetier, NoModele.ToString(), null);
                MetierModele.GetTailles(ContexteMetier);
            }

            Instructions inst = new Instructions();
            // Walks the current sizes by index and uses the same index in the target list. A
            // position with articles whose target entry is a placeholder would hit .Value on a
            // null id, which ListCheckData is there to catch first.
            for (int i = 0; i < MetierModele._EncoursListeTaille.Count; i++)
            {
                if (MetierModele._EncoursListeTaille[i].Existe)
                {
                    foreach (string Table in new string[] { "article", "critcode", "lotcomposant", "dispotaille" })
                    {
                        // The condition limits the change to rows holding the old size id whose
                        // critmod belongs to the model, so other models sharing the grid keep
                        // their sizes.
                        InstructionUpdateWithCondition instUpdate = new InstructionUpdateWithCondition(
                                                Table,
                                                new Field[] { new Field("no_libtaille", _NewListeTaille[i].No_libtaille.Value) },
                                                "no_libtaille = {0} AND no_critmod IN(SELECT no_critmod FROM critmod WHERE no_modele = {1})",
                                                new Field[] { new Field("no_libtaille", MetierModele._EncoursListeTaille[i].No_libtaille.Value), new Field("no_modele", NoModele) });
                        instUpdate.ForceUpdateMaster = true;
                        instUpdate.Erreur = false;
                        inst.Add(instUpdate);
                    }
                }
            }

            return inst;
        }

        /// <summary>
        /// Public wrapper that also rewrites the modele row's grid number when the target model is
        /// not the one loaded here. For the loaded model, the grid number is set through
        /// SetModeleGrilleTaille in the EvMiseAjourVariable handler.
        /// </summary>
        public Instructions ModificationGrille(ContexteMetier ContexteMetier, long NewNo_Grille_Taille, long NoModele)
        {
            Instructions inst = new Instructions();
            inst.Add(_ModificationGrille(ContexteMetier, NewNo_Grille_Taille, NoModele));

            // The modele row is updated only when the remapping produced instructions.
            if (inst.Count > 0)
                if (GetModeleNoModele() != NoModele)
                    inst.Add(new InstructionUpdate("modele", new Field[] { new Field("no_grille_taille", NewNo_Grille_Taille) }, NoModele.ToString()));

            return inst;
        }

        #endregion

        #region " Themes "

        /// <summary>
        /// Returns the displayed theme links whose theme is active. A displayed link to a theme
        /// that is not active is deleted from the model while the list is built.
        /// </summary>
        public List<Theme> GetThemes()
        {
            List<Theme> _Theme = new List<Theme>();

            // A_Afficher limits the scan to the displayed links. AddThemes, by contrast, scans all
            // of them.
            foreach (TClassTable _ThemeModele in _Modele.GetTables("thememodele").A_Afficher)
                if ((TypeQuarantaine)_ThemeModele.GetTable("theme")["quarantaine"] == TypeQuarantaine.Actif)
                    _Theme.Add(new Theme(_ThemeModele));
                else
                    _ThemeModele.Delete();

            return _Theme;
        }

        /// <summary>
        /// Adds a theme link and returns its magic number. If a link to the same theme is already
        /// present, even a deleted one, it is restored instead of added, so a theme is never linked
        /// twice.
        /// </summary>
        public MagicNumber AddThemes(ContexteMetier ContexteMetier, long No_Theme)
        {
            bool bFind = false;
            // The number is compared against every link row, including rows removed by
            // DeleteThemes.
            foreach (TClassTable _ThemeModele in _Modele.GetTables("thememodele"))
                if ((long)_ThemeModele["no_theme"] == No_Theme)
                {
                    _ThemeModele.Restore(_ThemeModele.MagicNumber);
                    bFind = true;
                    return _ThemeModele.MagicNumber;
                }

            if (!bFind)
            {
                // For a new link, the theme is read by its number in Cache mode and attached to a
                // fresh thememodele row.
                TClassTable _Theme = new TClassTable(new Ref_Theme(TypeRW.Cache), _ContexteCMetier);
                _Theme.Read(ContexteMetier, new ChampWhere("theme", string.Format("theme.no_theme = {0}", No_Theme)));

                TClassTable _ThemeModele = _Modele.GetTables("thememodele").AddNewClassTable();
                _ThemeModele.SetTable("theme", _Theme);
                return _ThemeModele.MagicNumber;
            }

            return null;
        }

        /// <summary>
        /// Removes the link identified by its magic number. The overload below takes a Theme
        /// wrapper and uses its MagicLien.
        /// </summary>
        public void DeleteThemes(MagicNumber MagicNumber)
        {
            _Modele.GetTables("thememodele").Delete(MagicNumber);
        }

        public void DeleteThemes(Theme Theme)
        {
            DeleteThemes(Theme.MagicLien);
        }

        #endregion

        #region " Modele "

        #region " Load "

        /// <summary>
        /// Root table of the model, created by NewClass. Every getter and setter of this class
        /// reads or writes through it.
        /// </summary>
        private TClassTable _Modele;
        /// <summary>
        /// Creates the modele table under the given parent with the Ref_Modele layout. The returned
        /// array holds the single root table.
        /// </summary>
        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _Modele = new TClassTable(Parent, new Ref_Modele(), ContexteCMetier);
            return new TClassTable[] { _Modele };
        }

        /// <summary>
        /// Parses a number passed as text. Empty or non-numeric text gives 0, so the WHERE clauses
        /// below always receive a number; "abc" becomes 0.
        /// </summary>
        private static long _NoInterne(string No)
        {
            long no;
            long.TryParse(No, out no);
            return no;
        }

        /// <summary>
        /// Loads one model and all its child rows by model number.
        /// </summary>
        public static MetierModele LoadFromModele(ContexteMetier Contexte, string No_Modele, List<PluginMetier> PluginMetiers)
        {
            MetierModele MetierModele = new MetierModele(PluginMetiers);
            MetierModele.Load(Contexte, new ChampWhere("modele", string.Format("modele.no_modele = {0}", _NoInterne(No_Modele))));
            return MetierModele;
        }

        /// <summary>
        /// Loads the model that owns the given critmod, and keeps only that critmod among its
        /// critmod rows. RetourRef then reads row 0, which is this critmod.
        /// </summary>
        public static MetierModele LoadFromCritMod(ContexteMetier Contexte, string No_CritMod, List<PluginMetier> PluginMetiers)
        {
            MetierModele MetierModele = new MetierModele(PluginMetiers);
            MetierModele.Load(Contexte, new ChampWhere("modele", string.Format("modele.no_modele IN(SELECT no_modele FROM critmod WHERE no_critmod = {0})", _NoInterne(No_CritMod))),
                                         new ChampWhere("critmod", string.Format("critmod.no_critmod = {0}", _NoInterne(No_CritMod))));

            return MetierModele;
        }

        /// <summary>
        /// Same model lookup as LoadFromCritMod, but without a critmod filter, so all of the
        /// model's critmods are loaded.
        /// </summary>
        public static MetierModele LoadFromCritModAll(ContexteMetier Contexte, string No_CritMod, List<PluginMetier> PluginMetiers)
        {
            MetierModele MetierModele = new MetierModele(PluginMetiers);
            MetierModele.Load(Contexte, new ChampWhere("modele", string.Format("modele.no_modele IN(SELECT no_modele FROM critmod WHERE no_critmod = {0})", _NoInterne(No_CritMod))));

            return MetierModele;
        }
        #endregion

        #region " Lecture "

        public string GetModeleLibelle()
        {
            return (string)_Modele["libelle"];
        }

        /// <summary>
        /// Returns null for a model that has not been given a number yet. _ModificationGrille and
        /// the pre-commit handler check for that.
        /// </summary>
        public Int64? GetModeleNoModele()
        {
            return (Int64?)_Modele["no_modele"];
        }

        /// <summary>
        /// Accepts only 1 to 4 and builds the field name from it; 2 reads no_categorie2. A null
        /// field would fail on the unboxing cast.
        /// </summary>
        public Int64 GetModeleCategorie(byte Numero)
        {
            if (Numero < 1 || Numero > 4)
                throw new UEG_Exception(16777378, LoadPack.Translate("La categorie doit être comprise entre 1 et 4"));

            return (Int64)_Modele["no_categorie" + Numero.ToString()];
        }

        /// <summary>
        /// A missing code comes back as an empty string rather than null. GetModeleCodeDouane does
        /// the same.
        /// </summary>
        public string GetModeleCode_Modele()
        {
            object val = _Modele["code_modele"];
            if (val != null)
                return (string)val;
            return "";
        }

        public string GetModeleCodeDouane()
        {
            object val = _Modele["codedouane"];
            if (val != null)
                return (string)val;
            return "";
        }

        public int GetModeleEncombrement()
        {
            return (int)_Modele["encombrement"];
        }

        /// <summary>
        /// The volume field holds an int[3] of length, width and height at indexes 0, 1 and 2. Each
        /// dimension is passed to NormalisationValeur with the requested unit and exponent 1, and 0
        /// is returned when no array is stored.
        /// </summary>
        public int GetModeleLongueur(UniteMettre UniteMettre)
        {
            if (_Modele["volume"] != null)
                return ConvertionMetrique.NormalisationValeur((decimal)((int[])_Modele["volume"])[0], UniteMettre, (byte)1);

            return 0;
        }

        public int GetModeleLargeur(UniteMettre UniteMettre)
        {
            if (_Modele["volume"] != null)
                return ConvertionMetrique.NormalisationValeur((decimal)((int[])_Modele["volume"])[1], UniteMettre, (byte)1);

            return 0;
        }

        public int GetModeleHauteur(UniteMettre UniteMettre)
        {
            if (_Modele["volume"] != null)
                return ConvertionMetrique.NormalisationValeur((decimal)((int[])_Modele["volume"])[2], UniteMettre, (byte)1);

            return 0;
        }

        /// <summary>
        /// The stored weight is unboxed as int before conversion, so a null poids would throw here.
        /// </summary>
        public int GetModelePoids(UnitePoid UnitePoid)
        {
            return ConvertionMetrique.NormalisationValeur((decimal)(int)_Modele["poids"], UnitePoid);
        }

        public SystemeMetrique GetModeleUnite()
        {
            return (SystemeMetrique)_Modele["unite"];
        }

        /// <summary>
        /// The X1000 variants below divide the same integer by 1000. For example, a stored result
        /// of 1500 becomes 1.5.
        /// </summary>
        public int GetModeleTailleEnVente(SystemeMetrique SystemeMetrique, ConvertionMetrique UniteType = null)
        {
            return _GetTailleEnX("tailleenvente", SystemeMetrique, UniteType);
        }

        /// <summary>
        /// Integer conversion happens first and the division by 1000 last, so no precision beyond
        /// the integer result is kept.
        /// </summary>
        public decimal GetModeleTailleEnVenteX1000(SystemeMetrique SystemeMetrique, ConvertionMetrique UniteType = null)
        {
            return ((decimal)_GetTailleEnX("tailleenvente", SystemeMetrique, UniteType)) / new decimal(1000);
        }

        public int GetModeleTailleEnAchat(SystemeMetrique SystemeMetrique, ConvertionMetrique UniteType = null)
        {
            return _GetTailleEnX("tailleenachat", SystemeMetrique, UniteType);
        }

        public decimal GetModeleTailleEnAchatX1000(SystemeMetrique SystemeMetrique, ConvertionMetrique UniteType = null)
        {
            return ((decimal)_GetTailleEnX("tailleenachat", SystemeMetrique, UniteType)) / new decimal(1000);
        }

        /// <summary>
        /// Picks the unit from the measurement system. Longueur, Surface and Volume use length
        /// units (default MM) with exponents 1, 2 and 3. Taille uses weight units (default g), and
        /// Contenance uses volume units (default ML). A UniteType whose matching unit is not None
        /// overrides the default.
        /// </summary>
        private int _GetTailleEnX(string variable, SystemeMetrique SystemeMetrique, ConvertionMetrique UniteType)
        {
            UniteMettre UniteMettre = UniteMettre.CM;
            switch (SystemeMetrique)
            {
                case SystemeMetrique.Longueur:
                    UniteMettre = UniteMettre.MM;
                    if (UniteType != null && UniteType.UniteMettre != UniteMettre.None) //changer l'unite
                        UniteMettre = UniteType.UniteMettre;
                    return ConvertionMetrique.NormalisationValeur((decimal)(int)_Modele[variable], UniteMettre, (byte)1);

                case SystemeMetrique.Surface:
                    UniteMettre = UniteMettre.MM;
                    if (UniteType != null && UniteType.UniteMettre != UniteMettre.None)
                        UniteMettre = UniteType.UniteMettre;
                    return ConvertionMetrique.NormalisationValeur((decimal)(int)_Modele[variable], UniteMettre, (byte)2);

                case SystemeMetrique.Volume:
                    UniteMettre = UniteMettre.MM;
                    if (UniteType != null && UniteType.UniteMettre != UniteMettre.None)
                        UniteMettre = UniteType.UniteMettre;
                    return ConvertionMetrique.NormalisationValeur((decimal)(int)_Modele[variable], UniteMettre, (byte)3);

                // Taille goes through weight units, not length units.
                case SystemeMetrique.Taille:
                    UnitePoid UnitePoidPoids = UnitePoid.g;
                    if (UniteType != null && UniteType.UnitePoid != UnitePoid.None)
                        UnitePoidPoids = UniteType.UnitePoid;
                    return ConvertionMetrique.NormalisationValeur((decimal)(int)_Modele[variable], UnitePoidPoids);

                // Contenance is converted with volume units, defaulting to millilitres.
                case SystemeMetrique.Contenance:
                    UniteVolume UniteVol = UniteVolume.ML;
                    if (UniteType != null && UniteType.UniteVolume != UniteVolume.None)
                        UniteVol = UniteType.UniteVolume;
                    return ConvertionMetrique.NormalisationValeur((decimal)(int)_Modele[variable], UniteVol);

                // Any other system, including None, returns 1000 without reading the field, which
                // the X1000 getters turn into 1.
                default:
                    return 1000;
            }
        }

        /// <summary>
        /// Empty foreign keys are returned as 0 rather than null, and the getters that follow use
        /// the same pattern.
        /// </summary>
        public Int64 GetModeleMarque()
        {
            if (_Modele["no_marque"] != null)
                return (Int64)_Modele["no_marque"];
            return 0;
        }

        public Int64? GetModelePays()
        {
            return (Int64?)_Modele["no_pays"];
        }

        public Int64 GetModeleSous_Famille()
        {
            if (_Modele["no_sous_famille"] != null)
                return (Int64)_Modele["no_sous_famille"];
            return 0;
        }

        public Int64 GetModeleGrilleTaille()
        {
            if (_Modele["no_grille_taille"] != null)
                return (Int64)_Modele["no_grille_taille"];
            return 0;
        }

        public Int64 GetModeleGroupeTaxe()
        {
            if (_Modele["no_groupe_taxe"] != null)
                return (Int64)_Modele["no_groupe_taxe"];
            return 0;
        }

        public Int64 GetModeleEtiquette()
        {
            if (_Modele["no_etiquette"] != null)
                return (Int64)_Modele["no_etiquette"];
            return 0;
        }

        /// <summary>
        /// The model type lives in the low four bits of flag (mask 15). For example, a flag of 0x35
        /// gives type 5.
        /// </summary>
        public TypeModeles GetModeleTypeModeles()
        {
            return (TypeModeles)((int)_Modele["flag"] & 15);
        }

        /// <summary>
        /// A missing eco tax reads as 0.
        /// </summary>
        public decimal GetModeleEcoTaxe()
        {
            if (_Modele["ecotaxeht"] == null)
                return 0;
            return (decimal)_Modele["ecotaxeht"];
        }

        #endregion

        #region " Ecriture "

        /// <summary>
        /// Labels are stored lower-case and trimmed, so a null argument throws
        /// NullReferenceException.
        /// </summary>
        public void SetModeleLibelle(string Libelle)
        {
            _Modele["libelle"] = Libelle.ToLower().Trim();
        }

        /// <summary>
        /// Has three cases. A known number sets the foreign key and label and reads the category
        /// from cache. With no number but a label, the key is cleared and the category is marked
        /// for deferred creation with that label. With neither, the key gets 16384, the value
        /// Ref_Modele also gives each no_categorieN.
        /// </summary>
        public void SetModeleCategorie(byte Numero, Int64 No_Interne = 0, string Libelle = "")
        {
            if (Numero < 1 || Numero > 4)
                throw new UEG_Exception(16777378, LoadPack.Translate("La categorie doit être comprise entre 1 et 4"));

            Libelle = Libelle.ToLower().Trim();
            TClassTable _Categorie = _Modele.GetTable("categorie" + Numero.ToString());
            // The number takes precedence: when a number is given, the label is only stored
            // alongside it and no creation happens.
            if (No_Interne != 0)
            {
                _Modele["no_categorie" + Numero.ToString()] = No_Interne;
                _Categorie["libelle"] = Libelle;
                _Categorie.LectureON(TypeRW.Cache);
            }
            else
                if (Libelle != "")
                {
                    _Modele["no_categorie" + Numero.ToString()] = null;
                    _Categorie.LectureON(TypeRW.CreationDifferee);
                    _Categorie["libelle"] = Libelle;
                    _Categorie.SetCreation();
                }
                else
                {
                    // An empty label with no number resets the category to the same default that
                    // Ref_Modele applies on construction.
                    _Modele["no_categorie" + Numero.ToString()] = (long)16384;
                    _Categorie.LectureON(TypeRW.Cache);
                }
        }

        /// <summary>
        /// Stored lower-case but not trimmed, unlike the label setters. SetModeleCodeDouane does
        /// the same.
        /// </summary>
        public void SetModeleCode_Modele(string Code_Modele)
        {
            _Modele["code_modele"] = Code_Modele.ToLower();
        }

        public void SetModeleCodeDouane(string CodeDouane)
        {
            _Modele["codedouane"] = CodeDouane.ToLower();
        }

        public void SetModeleEncombrement(int Encombrement)
        {
            _Modele["encombrement"] = Encombrement;
        }

        /// <summary>
        /// The volume array is created only for a non-zero value. Setting 0 on a model with no
        /// array leaves volume null, and the getters then return 0.
        /// </summary>
        public void SetModeleLongueur(int Longueur, UniteMettre UniteMettre)
        {
            if (_Modele["volume"] == null)
                if (Longueur != 0)
                    _Modele["volume"] = new int[3];
                else
                    return;
            ((int[])_Modele["volume"])[0] = ConvertionMetrique.NormalisationValeur((decimal)Longueur, UniteMettre, (byte)1);
            // The array element is written in place rather than through the indexer, so the field
            // is flagged as modified explicitly.
            _Modele.SetModifDonnee("volume");
        }

        public void SetModeleLargeur(int Largeur, UniteMettre UniteMettre)
        {
            if (_Modele["volume"] == null)
                if (Largeur != 0)
                    _Modele["volume"] = new int[3];
                else
                    return;
            ((int[])_Modele["volume"])[1] = ConvertionMetrique.NormalisationValeur((decimal)Largeur, UniteMettre, (byte)1);
            _Modele.SetModifDonnee("volume");
        }

        public void SetModeleHauteur(int Hauteur, UniteMettre UniteMettre)
        {
            if (_Modele["volume"] == null)
                if (Hauteur != 0)
                    _Modele["volume"] = new int[3];
                else
                    return;
            ((int[])_Modele["volume"])[2] = ConvertionMetrique.NormalisationValeur((decimal)Hauteur, UniteMettre, (byte)1);
            _Modele.SetModifDonnee("volume");
        }

        public void SetModeleUnite(SystemeMetrique SystemeMetrique)
        {
            _Modele["unite"] = (int)SystemeMetrique;
        }

        /// <summary>
        /// Integer setter. The X1000 variant below multiplies by 1000 and truncates toward zero, so
        /// 1.2345 is stored through 1234.
        /// </summary>
        public void SetModeleTailleEnVente(int TailleEnVente, SystemeMetrique SystemeMetrique, ConvertionMetrique UniteType = null)
        {
            _SetTailleEnX("tailleenvente", TailleEnVente, SystemeMetrique, UniteType);
        }

        /// <summary>
        /// Math.Truncate drops the fraction after scaling; the int cast then applies to a whole
        /// value.
        /// </summary>
        public void SetModeleTailleEnVenteX1000(decimal TailleEnVente, SystemeMetrique SystemeMetrique, ConvertionMetrique UniteType = null)
        {
            _SetTailleEnX("tailleenvente", (int)(Math.Truncate(TailleEnVente * new decimal(1000))), SystemeMetrique, UniteType);
        }

        public void SetModeleTailleEnAchat(int TailleEnAchat, SystemeMetrique SystemeMetrique, ConvertionMetrique UniteType = null)
        {
            _SetTailleEnX("tailleenachat", TailleEnAchat, SystemeMetrique, UniteType);
        }

        public void SetModeleTailleEnAchatX1000(decimal TailleEnAchat, SystemeMetrique SystemeMetrique, ConvertionMetrique UniteType = null)
        {
            _SetTailleEnX("tailleenachat", (int)Math.Truncate((TailleEnAchat * new decimal(1000))), SystemeMetrique, UniteType);
        }

        /// <summary>
        /// Mirrors _GetTailleEnX: the same unit selection and exponents, applied to the incoming
        /// value before it is stored.
        /// </summary>
        private void _SetTailleEnX(string variable, int TailleEnX, SystemeMetrique SystemeMetrique, ConvertionMetrique UniteType)
        { 
            UniteMettre UniteMettre = UniteMettre.CM;
            switch (SystemeMetrique)
            {
                // With no measurement system the field is set to 1. Any system not listed in the
                // switch leaves the field unchanged.
                case SystemeMetrique.None:
                    _Modele[variable] = 1;
                    return;

                case SystemeMetrique.Longueur:
                    UniteMettre = UniteMettre.MM;
                    if (UniteType != null && UniteType.UniteMettre != UniteMettre.None) //changer l'unite
                        UniteMettre = UniteType.UniteMettre;
                    _Modele[variable] = ConvertionMetrique.NormalisationValeur((decimal)TailleEnX, UniteMettre, (byte)1);
                    return;

                case SystemeMetrique.Surface:
                    UniteMettre = UniteMettre.MM;
                    if (UniteType != null && UniteType.UniteMettre != UniteMettre.None)
                        UniteMettre = UniteType.UniteMettre;
                    _Modele[variable] = ConvertionMetrique.NormalisationValeur((decimal)TailleEnX, UniteMettre, (byte)2);
                    return;

                case SystemeMetrique.Volume:
                    UniteMettre = UniteMettre.MM;
                    if (UniteType != null && UniteType.UniteMettre != UniteMettre.None)
                        UniteMettre = UniteType.UniteMettre;
                    _Modele[variable] = ConvertionMetrique.NormalisationValeur((decimal)TailleEnX, UniteMettre, (byte)3);
                    return;

                case SystemeMetrique.Taille:
                    UnitePoid UnitePoidPoids = UnitePoid.g;
                    if (UniteType != null && UniteType.UnitePoid != UnitePoid.None)
                        UnitePoidPoids = UniteType.UnitePoid;
                    _Modele[variable] = ConvertionMetrique.NormalisationValeur((decimal)TailleEnX, UnitePoidPoids);
                    return;

                case SystemeMetrique.Contenance:
                    UniteVolume UniteVol = UniteVolume.ML;
                    if (UniteType != null && UniteType.UniteVolume != UniteVolume.None)
                        UniteVol = UniteType.UniteVolume;
                    _Modele[variable] = ConvertionMetrique.NormalisationValeur((decimal)TailleEnX, UniteVol);
                    return;
            }
        }

        public void SetModelePoids(int Poids, UnitePoid UnitePoid)
        {
            _Modele["poids"] = ConvertionMetrique.NormalisationValeur((decimal)Poids, UnitePoid);
        }

        public void SetModeleMarque(Int64 No_Marque)
        {
            _Modele["no_marque"] = No_Marque;
        }

        public void SetModelePays(Int64? No_Pays)
        {
            _Modele["no_pays"] = No_Pays;
        }

        public void SetModeleSous_Famille(Int64 No_Sous_Famille)
        {
            _Modele["no_sous_famille"] = No_Sous_Famille;
        }

        public void SetModeleGrilleTaille(Int64 No_Grille_Taille)
        {
            _Modele["no_grille_taille"] = No_Grille_Taille;
        }

        public void SetModeleGroupeTaxe(Int64 No_Groupe_Taxe)
        {
            _Modele["no_groupe_taxe"] = No_Groupe_Taxe;
        }

        public void SetModeleEtiquette(Int64 No_Etiquette)
        {
            _Modele["no_etiquette"] = No_Etiquette;
        }

        /// <summary>
        /// Clears the low four bits and then adds the type, which acts as a bitwise OR for type
        /// values 0 to 15. For example, a flag of 0x32 with type 5 becomes 0x35, and the upper bits
        /// are kept.
        /// </summary>
        public void SetModeleTypeModeles(TypeModeles TypeModeles)
        {
            _Modele["flag"] = ((int)_Modele["flag"] & ~15) + (int)TypeModeles;
        }

        public void SetModeleEcoTaxe(decimal EcoTaxe)
        {
            _Modele["ecotaxeht"] = EcoTaxe;
        }

        #endregion

        #endregion

        #region " CritMod "

        /// <summary>
        /// Read-only view of one critmod row. Changes go through the SetCritMod methods of
        /// MetierModele, keyed by MagicCritMod.
        /// </summary>
        public class CritMod : MetierData
        {
            private TClassTable _CritMod;
            internal CritMod(TClassTable CritMod)
                : base(CritMod)
            {
                _CritMod = CritMod;
            }
            public string Libelle
            {
                get { return (string)_CritMod["libelle"]; }
            }

            public string Niveau1
            {
                get { return (string)_CritMod.GetTable("niveau1")["libelle"]; }
            }

            public string Niveau2
            {
                get { return (string)_CritMod.GetTable("niveau2")["libelle"]; }
            }

            public string Niveau3
            {
                get { return (string)_CritMod.GetTable("niveau3")["libelle"]; }
            }

            public string Niveau4
            {
                get { return (string)_CritMod.GetTable("niveau4")["libelle"]; }
            }

            public Nullable<Int64> No_SequencePhoto
            {
                get { return (Nullable<Int64>)_CritMod["no_sequencephoto"]; }
            }

            /// <summary>
            /// Convert.ToString turns a null sequence number into an empty string, unlike
            /// No_SequencePhoto, which returns null.
            /// </summary>
            public string GetNoSequencePhoto()
            {
                return Convert.ToString(_CritMod["no_sequencephoto"]);
            }

            public string Tag
            {
                get { return Convert.ToString(_CritMod["tag"]); }
            }

            /// <summary>
            /// Returns {label, number as text} for level 1 to 4, with "" for each missing value.
            /// For example, level 2 with label "coton" and number 45 gives {"coton", "45"}.
            /// </summary>
            public object[] GetNiveau(byte Numero)
            {
                if (Numero < 1 || Numero > 4)
                    throw new UEG_Exception(16777378, LoadPack.Translate("Le niveau doit être comprise entre 1 et 4"));

                TClassTable _Niveau = _CritMod.GetTable("niveau" + Numero.ToString());

                object val = _Niveau["libelle"];
                if (val == null)
                    val = "";

                object val_interne = _Niveau["no_niveau" + Numero.ToString()];
                if (val_interne == null)
                    val_interne = "";

                return new object[] { val, Convert.ToString(val_interne) };
            }

            /// <summary>
            /// Same pair shape as GetNiveau, for the season table. GetCollection does the same for
            /// collection.
            /// </summary>
            public object[] GetSaison()
            {
                TClassTable _Saison = _CritMod.GetTable("saison");

                object val = _Saison["libelle"];
                if (val == null)
                    val = "";

                object val_interne = _Saison["no_saison"];
                if (val_interne == null)
                    val_interne = "";

                return new object[] { val, Convert.ToString(val_interne) };
            }

            public object[] GetCollection()
            {
                TClassTable _Collection = _CritMod.GetTable("collection");

                object val = _Collection["libelle"];
                if (val == null)
                    val = "";

                object val_interne = _Collection["no_collection"];
                if (val_interne == null)
                    val_interne = "";

                return new object[] { val, Convert.ToString(val_interne) };
            }

            public bool Pm
            {
                get { return (bool)_CritMod["pm"]; }
            }

            public TypeQuarantaine Quarantaine
            {
                get { return (TypeQuarantaine)_CritMod["quarantaine"]; }
            }

            public MagicNumber MagicCritMod
            {
                get { return _CritMod.MagicNumber; }
            }

        }

        /// <summary>
        /// Returns wrappers for displayed critmods that are active. A displayed critmod that is not
        /// active is deleted from the model while the list is built, as in GetThemes.
        /// </summary>
        public List<CritMod> GetCritMods()
        {
            List<CritMod> _ListeCrit = new List<CritMod>();

            foreach (TClassTable CritMod in _Modele.GetTables("critmod").A_Afficher)
                if ((TypeQuarantaine)CritMod["quarantaine"] == TypeQuarantaine.Actif)
                    _ListeCrit.Add(new CritMod(CritMod));
                else
                    CritMod.Delete();

            return _ListeCrit;
        }

        /// <summary>
        /// Looks the row up by its in-memory magic number, which also works for rows not saved yet.
        /// The overload below looks it up by database number through GetNo.
        /// </summary>
        public CritMod GetCritMod(MagicNumber MagicCritMod)
        {
            return new CritMod(_Modele.GetTables("critmod")[MagicCritMod]);
        }

        /// <summary>
        /// Finds the row by its stored critmod number, so it only applies to critmods already
        /// loaded from the database.
        /// </summary>
        public CritMod GetCritMod(long No_CritMod)
        {
            return new CritMod(_Modele.GetTables("critmod").GetNo(No_CritMod));
        }

        public bool GetCritModIsCreation(MagicNumber MagicCritmod)
        {
            return _Modele.GetTables("critmod")[MagicCritmod].IsCreation;
        }

        public bool GetCritModExist(MagicNumber MagicCritmod)
        {
            return (_Modele.GetTables("critmod")[MagicCritmod] != null);
        }

        /// <summary>
        /// Missing values come back as "" from this getter and from the two string getters below
        /// it.
        /// </summary>
        public string GetCritModNoSaison(MagicNumber MagicCritmod)
        {
            object val = _Modele.GetTables("critmod")[MagicCritmod]["no_saison"];
            if (val == null)
                return "";
            return Convert.ToString(val);
        }

        public string GetCritModNoColisGrille(MagicNumber MagicCritmod)
        {
            object val = _Modele.GetTables("critmod")[MagicCritmod]["no_colisgrille"];
            if (val == null)
                return "";
            return Convert.ToString(val);
        }

        public string GetCritModNoCollection(MagicNumber MagicCritmod)
        {
            object val = _Modele.GetTables("critmod")[MagicCritmod]["no_collection"];
            if (val == null)
                return "";
            return Convert.ToString(val);
        }

        public bool GetCritModVrac(MagicNumber MagicCritmod)
        {
            return (bool)_Modele.GetTables("critmod")[MagicCritmod]["vrac"];
        }

        /// <summary>
        /// A missing quarantine value reads as Actif.
        /// </summary>
        public TypeQuarantaine GetCritModQuarantaine(MagicNumber MagicCritmod)
        {
            object val = _Modele.GetTables("critmod")[MagicCritmod]["quarantaine"];
            if (val == null)
                return TypeQuarantaine.Actif;
            return (TypeQuarantaine)val;
        }

        public void SetCritModTag(MagicNumber MagicCritmod, string Tag)
        {
            _Modele.GetTables("critmod")[MagicCritmod]["tag"] = Tag.ToLower().Trim();
        }

        public void SetCritModLibelle(MagicNumber MagicCritmod, string Libelle)
        {
            _Modele.GetTables("critmod")[MagicCritmod]["libelle"] = Libelle.ToLower().Trim();
        }

        /// <summary>
        /// Always builds a fresh level table and attaches it to the critmod. The empty-label check
        /// comes first, so an empty label resets the level to 16384 even when a number is passed.
        /// For example, (m, 2, 45, "") stores no_niveau2 = 16384. A number with a label is read
        /// from cache, and a label with no number is marked for deferred creation.
        /// </summary>
        public void SetCritModNiveau(MagicNumber MagicCritmod, byte Numero, Int64 No_Interne = 0, string Libelle = "")
        {
            if (Numero < 1 || Numero > 4)
                throw new UEG_Exception(16777378, LoadPack.Translate("Le niveau doit être comprise entre 1 et 4"));

            Libelle = Libelle.ToLower().Trim();
            TClassTable _Niveau = new TClassTable(new Ref_Niveau(Numero), _ContexteCMetier);
            // The order of checks differs from SetModeleCategorie, where the number is checked
            // before the label.
            if (Libelle == "")
            {
                _Niveau["no_niveau" + Numero.ToString()] = (long)16384;
                _Niveau["libelle"] = "";
                _Niveau.LectureON(TypeRW.Cache);
            }
            else
                if (No_Interne != 0)
                {
                    _Niveau["no_niveau" + Numero.ToString()] = No_Interne;
                    _Niveau["libelle"] = Libelle;
                    _Niveau.LectureON(TypeRW.Cache);
                }
                else
                    if (Libelle != "")
                    {
                        _Niveau["no_niveau" + Numero.ToString()] = null;
                        _Niveau.LectureON(TypeRW.CreationDifferee);
                        _Niveau["libelle"] = Libelle;
                        _Niveau.SetCreation();
                    }
                    else
                    {
                        _Niveau["no_niveau" + Numero.ToString()] = (long)16384;
                        _Niveau["libelle"] = "";
                        _Niveau.LectureON(TypeRW.Cache);
                    }

            // SetTableCategorie replaces the critmod's level table for this number with the one
            // just built.
            _Modele.GetTables("critmod")[MagicCritmod].SetTableCategorie("niveau" + Numero.ToString(), _Niveau);
        }

        /// <summary>
        /// Season and collection (below) are attached with the given number and label only; there
        /// is no creation path for a new label.
        /// </summary>
        public void SetCritModSaison(MagicNumber MagicCritmod, Int64 No_Saison, string Libelle = "")
        {
            TClassTable _Saison = new TClassTable(new Ref_Saison(), _ContexteCMetier);
            _Saison["no_saison"] = No_Saison;
            _Saison["libelle"] = Libelle.ToLower().Trim();

            _Modele.GetTables("critmod")[MagicCritmod].SetTableCategorie("saison", _Saison);
        }

        public void SetCritModNoColisGrille(MagicNumber MagicCritmod, Nullable<Int64> No_ColisGrille)
        {
            _Modele.GetTables("critmod")[MagicCritmod]["no_colisgrille"] = No_ColisGrille;
        }

        public void SetCritModVrac(MagicNumber MagicCritmod, bool Vrac)
        {
            _Modele.GetTables("critmod")[MagicCritmod]["vrac"] = Vrac;
        }

        public void SetCritModPrixDif(MagicNumber MagicCritmod, bool PM)
        {
            _Modele.GetTables("critmod")[MagicCritmod]["pm"] = PM;
        }

        public void SetCritModCollection(MagicNumber MagicCritmod, Int64 No_Collection, string Libelle = "")
        {
            TClassTable _Collection = new TClassTable(new Ref_Collection(), _ContexteCMetier);
            _Collection["no_collection"] = No_Collection;
            _Collection["libelle"] = Libelle.ToLower().Trim();

            _Modele.GetTables("critmod")[MagicCritmod].SetTableCategorie("collection", _Collection);
        }

        public void SetCritModQuarantaine(MagicNumber MagicCritmod, TypeQuarantaine Quarantaine)
        {
            _Modele.GetTables("critmod")[MagicCritmod]["quarantaine"] = (int)Quarantaine;
        }

        /// <summary>
        /// A value of 0 is stored as null, and null stays null, so the critmod ends up with no
        /// photo sequence in both cases.
        /// </summary>
        public void SetCritModNoSequencePhoto(MagicNumber MagicCritmod, Int64? No_SequencePhoto)
        {
            if (No_SequencePhoto == 0)
                _Modele.GetTables("critmod")[MagicCritmod]["no_sequencephoto"] = null;
            else
                _Modele.GetTables("critmod")[MagicCritmod]["no_sequencephoto"] = No_SequencePhoto;
        }

        /// <summary>
        /// The text form treats "" and "%nil%" as 0, which the overload above turns into null.
        /// </summary>
        public void SetCritModNoSequencePhoto(MagicNumber MagicCritmod, string No_SequencePhoto)
        {
            if (No_SequencePhoto == "" || No_SequencePhoto == "%nil%")
                No_SequencePhoto = "0";
            // Text that is neither empty, "%nil%" nor numeric makes Convert.ToInt64 throw
            // FormatException.
            SetCritModNoSequencePhoto(MagicCritmod, Convert.ToInt64(No_SequencePhoto));
        }

        public MagicNumber AddCritMod()
        {
            return _Modele.GetTables("critmod").AddNewClassTable().MagicNumber;
        }

        /// <summary>
        /// Also drops the saved photo number for that magic value, so _SavedPhotos holds only
        /// critmods still present.
        /// </summary>
        public void DeleteCritMod(MagicNumber MagicCritMod)
        {
            _Modele.GetTables("critmod").Delete(MagicCritMod);

            if (_SavedPhotos.ContainsKey(MagicCritMod.Magic) == true)
                _SavedPhotos.Remove(MagicCritMod.Magic);
        }

        /// <summary>
        /// Returns error codes for a pending grid change and an empty list otherwise. Code 11 means
        /// either size list was never built. Code 10 means a current size with articles has no real
        /// size at the same position in the target list.
        /// </summary>
        [ErreurAttribut("10 : Modification de grille de taille impossible\r\n                         11 : Erreur sur le paramétrages de modification de grille de taille")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            List<int> res = new List<int>();

            #region " Modification de la grille de taille "
            // Only runs when a target grid was selected through GetTailles(ContexteMetier, long).
            if (_NewNo_Grille_Taille != null)
                if (_EncoursListeTaille == null || _NewListeTaille == null) //Erreur dev
                    res.Add(11);
                else
                {
                    // i is one-based: it is incremented before use, and the target list is then
                    // read at i - 1.
                    int i = 0;
                    foreach (var _EncoursTaille in _EncoursListeTaille)
                    {
                        i++;
                        if (_EncoursTaille.Existe)
                        {
                            // A target list shorter than the position of a used size cannot
                            // receive those articles, which gives code 10.
                            if (i > _NewListeTaille.Count)
                            {
                                res.Add(10);
                                break;
                            }
                            else
                            {
                                // A placeholder entry (null id) at a used position gives code 10.
                                // For example, current sizes [S used, M used] against target [36,
                                // P#0] fail at position 2.
                                if (_NewListeTaille[i - 1].No_libtaille == null)
                                {
                                    res.Add(10);
                                    break;
                                }
                            }
                        }
                    }
                }
            #endregion

            return res;
        }

        /// <summary>
        /// Returns the number of the first critmod row as text. After LoadFromCritMod that row is
        /// the requested critmod.
        /// </summary>
        public override string RetourRef()
        {
            return _Modele.GetTables("critmod")[0]["no_critmod"].ToString();
        }

        /// <summary>
        /// Quarantines or reactivates a critmod by number. When reactivating, it also sets the
        /// owning modele, found through the critmod, to the same quarantine state.
        /// </summary>
        public override Instructions InstructionDelete(string No_Metier, TypeQuarantaine Quarantaine)
        {
            Instructions _Instructions = new Instructions();

            _Instructions.Add(new InstructionQuarantaine("critmod", No_Metier, Quarantaine));

            //Si on actif le modèle
            if (Quarantaine == TypeQuarantaine.Actif)
                //On réactive le modèle si celui-ci est vide
                _Instructions.Add(new InstQuanrantaineWithCondition("modele", "modele.no_modele = (SELECT no_modele FROM critmod WHERE no_critmod = {0})", Quarantaine, new Field("no_critmod", No_Metier)));

            return _Instructions;
        }
        #endregion

        #region " Thème "

        /// <summary>
        /// Read-only view of one thememodele link, exposing the linked theme's number and label
        /// plus the link's magic number for DeleteThemes.
        /// </summary>
        public class Theme
        {
            private TClassTable _Lien;

            internal Theme(TClassTable Lien)
            {
                _Lien = Lien;
            }

            public Int64 NoTheme
            {
                get { return (Int64)_Lien.GetTable("theme")["no_theme"]; }
            }

            public string Libelle
            {
                get { return (string)_Lien.GetTable("theme")["libelle"]; }
            }

            public MagicNumber MagicLien
            {
                get { return _Lien.MagicNumber; }
            }
        }
        #endregion

        #region " RefTable "

        #region " Ref_Modele "
        /// <summary>
        /// Layout of the modele table. On construction it attaches the critmod and thememodele
        /// collections, the four categories and the size grid. It forces decalage to Lecture, and
        /// SetLecture supplies values for flag, the four category numbers, libelle and quarantaine.
        /// </summary>
        private class Ref_Modele : TRefTable
        {
            public Ref_Modele()
                : base("modele")
            {
                EvConstruction += (sender, e) =>
                {
                    new TClassTables(e.Parent, new Ref_CritMod()); //Il faut obligatoirement appeler le CritMod avant le ThemeModele
                    new TClassTables(e.Parent, new Ref_ThemeModele());

                    new TClassTable(e.Parent, new Ref_Categorie(1));
                    new TClassTable(e.Parent, new Ref_Categorie(2));
                    new TClassTable(e.Parent, new Ref_Categorie(3));
                    new TClassTable(e.Parent, new Ref_Categorie(4));

                    new TClassTable(e.Parent, new Ref_GrilleTaille());

                    // The category keys get 16384 here, which is also what SetModeleCategorie
                    // writes when neither a number nor a label is given.
                    e.Parent.Comportement.Force(TypeRW.Lecture, "decalage");

                    e.Parent.SetLecture("flag", 0);
                    e.Parent.SetLecture("no_categorie1", (long)16384);
                    e.Parent.SetLecture("no_categorie2", (long)16384);
                    e.Parent.SetLecture("no_categorie3", (long)16384);
                    e.Parent.SetLecture("no_categorie4", (long)16384);
                    e.Parent.SetLecture("libelle", "");
                    e.Parent.SetLecture("quarantaine", 0);
                };
            }
        }
        #endregion

        #region " Ref_Categorie "
        /// <summary>
        /// Layout of categorieN, where the key column name comes from Comportement.NomNo_Interne.
        /// CreationQuandEcriture goes with the deferred creation used by SetModeleCategorie.
        /// </summary>
        private class Ref_Categorie : TRefTable
        {
            public Ref_Categorie(byte no)
                : base("categorie" + no)
            {
                TypeInsWrite = TypeInsWrite.CreationQuandEcriture;
                EvConstruction += (sender, e) =>
                {
                    e.Parent.SetLecture(e.Parent.Comportement.NomNo_Interne, (long)16384);
                    e.Parent.SetLecture("libelle", "");
                    e.Parent.Comportement.Force(TypeRW.Lecture, "quarantaine");
                };
            }
        }
        #endregion

        #region " Ref_ThemeModele "
        /// <summary>
        /// Layout of the model-theme link, which carries a theme table read in Cache mode.
        /// </summary>
        private class Ref_ThemeModele : TRefTable
        {
            public Ref_ThemeModele()
                : base("thememodele")
            {
                TypeInsWrite = TypeInsWrite.EcritureQuandLectureSeul;
                EvConstruction += (sender, e) =>
                {
                    new TClassTable(e.Parent, new Ref_Theme(TypeRW.Cache));
                };
            }
        }
        #endregion

        #region " Ref_Theme "
        /// <summary>
        /// The theme layout has two constructors; AddThemes uses the one that takes a TypeRW with
        /// Cache.
        /// </summary>
        private class Ref_Theme : TRefTable
        {
            public Ref_Theme()
                : base("theme"){}

            public Ref_Theme(TypeRW TypeRW)
                : base("theme",TypeRW){}
        }
        #endregion

        #region " Ref_CritMod "

        /// <summary>
        /// Layout of critmod, with four level tables, a collection and a season. The listed stock
        /// and delivery columns are forced to Lecture, and SetLecture supplies values for libelle,
        /// pm, quarantaine, vrac and the level keys.
        /// </summary>
        private class Ref_CritMod : TRefTable
        {
            public Ref_CritMod()
                : base("critmod")
            {
                EvConstruction += (sender, e) =>
                {
                    new TClassTable(e.Parent, new Ref_Niveau(1));
                    new TClassTable(e.Parent, new Ref_Niveau(2));
                    new TClassTable(e.Parent, new Ref_Niveau(3));
                    new TClassTable(e.Parent, new Ref_Niveau(4));
                    new TClassTable(e.Parent, new Ref_Collection());
                    new TClassTable(e.Parent, new Ref_Saison());

                    // These columns are forced to Lecture, so the setters of this class never
                    // write them.
                    e.Parent.Comportement.Force(TypeRW.Lecture, new string[] { "premiere_date_liv", "derniere_date_liv", "t_n_artenstock", "t_n_artencde", "t_n_artenalerte","t_n_artavecstockmin","t_updaterecherche" });

                    e.Parent.SetLecture("libelle", "");
                    e.Parent.SetLecture("pm", false);
                    e.Parent.SetLecture("quarantaine", 0);
                    e.Parent.SetLecture("no_niveau1", (long)16384);
                    e.Parent.SetLecture("no_niveau2", (long)16384);
                    e.Parent.SetLecture("no_niveau3", (long)16384);
                    e.Parent.SetLecture("no_niveau4", (long)16384);
                    e.Parent.SetLecture("vrac", true);
                };
            }
        }

        #endregion

        #region " Ref_Niveau "

        /// <summary>
        /// Layout of niveauN, which follows the same pattern as Ref_Categorie. SetCritModNiveau
        /// creates tables of this type directly.
        /// </summary>
        private class Ref_Niveau : TRefTable
        {
            public Ref_Niveau(byte no)
                : base("niveau" + no)
            {
                TypeInsWrite = TypeInsWrite.CreationQuandEcriture;
                EvConstruction += (sender, e) =>
                {
                    e.Parent.SetLecture(e.Parent.Comportement.NomNo_Interne, (long)16384);
                    e.Parent.SetLecture("libelle", "");
                    e.Parent.Comportement.Force(TypeRW.Lecture, "quarantaine");
                };
            }
        }

        #endregion

        #region " Ref_Collection "

        /// <summary>
        /// Collection is opened in Cache mode. All columns are first forced to Lecture, and then
        /// the number and label are set to Cache.
        /// </summary>
        private class Ref_Collection : TRefTable
        {
            public Ref_Collection()
                : base("collection", TypeRW.Cache)
            {
                EvConstruction += (sender, e) =>
                {
                    e.Parent.Comportement.ForceAll(TypeRW.Lecture);
                    // Applied after ForceAll, so this call decides the mode of these two columns.
                    e.Parent.Comportement.Force(TypeRW.Cache, new string[] { "no_collection", "libelle" });
                };
            }
        }

        #endregion

        #region " Ref_Saison "

        private class Ref_Saison : TRefTable
        {
            public Ref_Saison()
                : base("saison", TypeRW.Cache)
            {
                EvConstruction += (sender, e) =>
                {
                    e.Parent.Comportement.ForceAll(TypeRW.Lecture);
                    e.Parent.Comportement.Force(TypeRW.Cache, new string[] { "no_saison", "libelle" });
                };
            }
        }

        #endregion

        #region " Ref_LibTaille "

        /// <summary>
        /// Size label layout with no extra setup, used as the child collection of Ref_GrilleTaille.
        /// </summary>
        private class Ref_LibTaille : TRefTable
        {
            public Ref_LibTaille()
                : base("libtaille", TypeRW.Cache)
            {
                EvConstruction += (sender, e) => { };
            }
        }

        #endregion

        #region " Ref_GrilleTaille "

        /// <summary>
        /// Size grid layout, opened in Cache mode, with its size labels attached as a child
        /// collection.
        /// </summary>
        private class Ref_GrilleTaille : TRefTable
        {
            public Ref_GrilleTaille()
                : base("grille_taille", TypeRW.Cache)
            {
                EvConstruction += (sender, e) =>
                {
                    new TClassTables(e.Parent, new Ref_LibTaille());
                };
            }
        }

        #endregion

        #endregion

        #region " Taille "

        /// <summary>
        /// Immutable size entry. A null No_libtaille marks a placeholder added for padding. Existe
        /// is false unless set from the current-grid query or by ForceALLExiste.
        /// </summary>
        public class Tailles : IMetierData
        {
            private string _Libelle;
            private int _Ordre;
            private Nullable<Int64> _No_libtaille;
            private bool _Existe;

            internal Tailles(Nullable<Int64> No_libtaille, int Ordre, string Libelle, bool Existe = false)
            {
                _Libelle = Libelle;
                _Ordre = Ordre;
                _No_libtaille = No_libtaille;
                _Existe = Existe;
            }

            public string LibTaille
            {
                get { return _Libelle; }
            }

            public int OrdreTaille
            {
                get { return _Ordre; }
            }

            public Nullable<Int64> No_libtaille
            {
                get { return _No_libtaille; }
            }

            public bool Existe
            {
                get { return _Existe; }
            }
        }
        #endregion

        #region " Fusions "
        /// <summary>
        /// Builds the instructions that merge one record into another; apart from the reads used
        /// for checks and pairing, nothing is run here. Each merge returns an empty list when both
        /// numbers are equal. Otherwise it repoints the foreign keys from the merged number to the
        /// kept one, deletes the merged row, and adds an InstMappage from the old number to the new
        /// one.
        /// </summary>
        public class Fusion
        {
            #region comparaison
            /// <summary>
            /// The table name comes from the level number; level 3 works on niveau3, no_niveau3,
            /// si_niveau3 and ref_niveau3.
            /// </summary>
            public Instructions FusionNiveau(ContexteMetier ContexteMetier,Int32 Niveau, Int64 no_niveauConserver, Int64 no_niveauAFusionner)
            {
                string nomtable = "niveau" + Niveau.ToString();
                Instructions inst = new Instructions();
                if (no_niveauConserver == no_niveauAFusionner)
                    return inst;

                inst.Add(_Update("critmod", "no_" + nomtable, no_niveauConserver, no_niveauAFusionner));
                inst.Add(_Update("detplan", "no_" + nomtable, no_niveauConserver, no_niveauAFusionner));
                // The si_ and ref_ tables of the same level are repointed with the same column
                // before the merged level row is deleted.
                inst.Add(_Update("si_" + nomtable, "no_" + nomtable, no_niveauConserver, no_niveauAFusionner));
                inst.Add(_Update("ref_" + nomtable, "no_" + nomtable, no_niveauConserver, no_niveauAFusionner));

                // The delete is added only after every referencing table has been repointed.
                inst.Add(_Delete(nomtable, no_niveauAFusionner));
                inst.Add(_InsertMappage(nomtable, no_niveauConserver, no_niveauAFusionner));
                return inst;
            }

            /// <summary>
            /// Same pattern as FusionNiveau, applied to categorieN. It also repoints modele and
            /// historique.
            /// </summary>
            public Instructions FusionCategorie(ContexteMetier ContexteMetier,Int32 Niveau, Int64 no_categorieConserver, Int64 no_categorieAFusionner)
            {
                string nomtable = "categorie" + Niveau.ToString();
                Instructions inst = new Instructions();
                if (no_categorieConserver == no_categorieAFusionner)
                    return inst;

                inst.Add(_Update("modele", "no_" + nomtable, no_categorieConserver, no_categorieAFusionner));
                inst.Add(_Update("historique", "no_" + nomtable, no_categorieConserver, no_categorieAFusionner));
                inst.Add(_Update("detplan", "no_" + nomtable, no_categorieConserver, no_categorieAFusionner));
                inst.Add(_Update("si_" + nomtable, "no_" + nomtable, no_categorieConserver, no_categorieAFusionner));
                inst.Add(_Update("ref_" + nomtable, "no_" + nomtable, no_categorieConserver, no_categorieAFusionner));

                inst.Add(_Delete(nomtable, no_categorieAFusionner));
                inst.Add(_InsertMappage(nomtable, no_categorieConserver, no_categorieAFusionner));
                return inst;
            }

            /// <summary>
            /// Refuses to merge two critmods whose models have different size grids. If the query
            /// returns no row, reading item 0 throws ArgumentOutOfRangeException.
            /// </summary>
            public Instructions FusionCritmod(ContexteMetier ContexteMetier,Int64 no_critmodConserver, Int64 no_critmodAFusionner)
            {
                List<CoupleFusion> coupleFusionList = this.ReadSQLlisteCoupleFusion(ContexteMetier, string.Format(@"SELECT c.no_grille_taille, af.no_grille_taille
FROM modele as c LEFT JOIN critmod as cc USING(no_modele)
LEFT JOIN modele AS af ON(true) LEFT JOIN critmod AS afc ON(afc.no_modele = af.no_modele)
WHERE cc.no_critmod = {0} and afc.no_critmod = {1}", no_critmodConserver, no_critmodAFusionner));
               
                // Only the first row is compared, the pair of grid numbers of the two owning
                // models.
                if (coupleFusionList[0].no_Conserver != coupleFusionList[0].no_AFusionner)
                    throw new UEG_Exception(16777379, LoadPack.Translate("Les deux modeles à fusionner doivent être dans la même grille de taille"));

                return _FusionCritmod(ContexteMetier, no_critmodConserver, no_critmodAFusionner);
            }

            /// <summary>
            /// Merges critmods in order. First the stock figures of matching articles are added
            /// together. Then each matching article pair is merged, duplicate dispotaille rows are
            /// deleted, all other references are repointed, and finally the merged critmod is
            /// deleted and mapped.
            /// </summary>
            private Instructions _FusionCritmod(ContexteMetier ContexteMetier,Int64 no_critmodConserver, Int64 no_critmodAFusionner)
            {
                Instructions inst = new Instructions();
                if (no_critmodConserver == no_critmodAFusionner)
                    return inst;

                // Pairs articles of the two critmods that share the same size and shop. The pairs
                // are read now, before any instruction is executed.
                List<CoupleFusion> coupleFusionList = ReadSQLlisteCoupleFusion(ContexteMetier, string.Format(@"SELECT c.no_article, af.no_article
FROM article as c
LEFT JOIN article AS af ON(af.no_libtaille = c.no_libtaille AND af.no_magasin = c.no_magasin)
WHERE c.no_critmod = {0} and af.no_critmod = {1}", no_critmodConserver, no_critmodAFusionner));

                // Adds the merged critmod's counters into the matching article of the kept one,
                // where a matching article shares the same shop and size. COALESCE keeps the kept
                // values when the other side is null.
                StringBuilder sqlarticle = new StringBuilder();
                sqlarticle.Append("UPDATE article AS a SET ");
                sqlarticle.Append("cde = a.cde + COALESCE(a1.cde, 0), ");
                sqlarticle.Append("std = a.std  + COALESCE(a1.std, 0), ");
                sqlarticle.Append("qlv = a.qlv + COALESCE(a1.qlv, 0), ");
                sqlarticle.Append("qrc  = a.qrc + COALESCE(a1.qrc, 0), ");
                sqlarticle.Append("qrd = a.qrd + COALESCE(a1.qrd, 0), ");
                sqlarticle.Append("qvt = a.qvt + COALESCE(a1.qvt, 0), ");
                sqlarticle.Append("qvs = a.qvs + COALESCE(a1.qvs, 0), ");
                sqlarticle.Append("qsm = a.qsm + COALESCE(a1.qsm, 0), ");
                sqlarticle.Append("qrev = a.qrev + COALESCE(a1.qrev, 0), ");
                sqlarticle.Append("qloc = a.qloc + COALESCE(a1.qloc, 0), ");
                sqlarticle.Append("qret = a.qret + COALESCE(a1.qret, 0), ");
                sqlarticle.Append("qtraem = a.qtraem + COALESCE(a1.qtraem, 0), ");
                sqlarticle.Append("qtrarep = a.qtrarep + COALESCE(a1. qtrarep, 0), ");
                sqlarticle.Append("qcim  = a.qcim + COALESCE(a1.qcim , 0), ");
                sqlarticle.Append("qcip  = a.qcip + COALESCE(a1.qcip , 0), ");
                sqlarticle.Append("canet = a.canet + COALESCE(a1.canet, 0), ");
                sqlarticle.Append("paht = a.paht + COALESCE(a1.paht, 0), ");
                sqlarticle.Append("catheo = a.catheo + COALESCE(a1.catheo, 0), ");
                // The purchase price is averaged by stock through SDIV. For example, 10 units at 5
                // and 30 units at 7 give (50 + 210) / 40 = 6.5.
                sqlarticle.Append("pamp = SDIV(a.pamp * a.stock + COALESCE(a1.pamp * a1.stock, 0), a.stock + COALESCE(a1.stock, 0)), ");
                // Keeps the earliest first sale date and the latest last sale date of the two
                // articles.
                sqlarticle.Append("premiere_date_vte = least(a.premiere_date_vte, COALESCE(a1.premiere_date_vte, a.premiere_date_vte)), ");
                sqlarticle.Append("derniere_date_vte  = greatest(a.derniere_date_vte, COALESCE(a1.derniere_date_vte, a.derniere_date_vte)) ");
                sqlarticle.Append("FROM article AS a1 ");
                sqlarticle.AppendFormat("WHERE a1.no_critmod = {1} AND a1.no_magasin = a.no_magasin AND a1.no_libtaille = a.no_libtaille AND a.no_critmod = {0}", no_critmodConserver, no_critmodAFusionner);

                inst.Add(new InstSQL(sqlarticle.ToString()));

                // Matched articles are merged and deleted before the blanket no_critmod update
                // below. That update therefore only moves articles of the merged critmod that had
                // no counterpart.
                foreach (var couple in coupleFusionList)
                    inst.Add(FusionArticle(ContexteMetier, couple.no_Conserver, couple.no_AFusionner));
                
                // Deletes the merged critmod's dispotaille rows for sizes the kept critmod already
                // has. The rows left over are repointed below.
                foreach (var x in ReadSQLliste(ContexteMetier, string.Format(@"SELECT af.no_dispotaille
FROM dispotaille as c
LEFT JOIN dispotaille AS af ON(af.no_libtaille = c.no_libtaille)
WHERE c.no_critmod = {0} and af.no_critmod = {1}", no_critmodConserver, no_critmodAFusionner)))
                inst.Add(_Delete("dispotaille", x));

                // Repoints every remaining table that references the merged critmod.
                inst.Add(_Update("article", "no_critmod", no_critmodConserver, no_critmodAFusionner));
                inst.Add(_Update("dispotaille", "no_critmod", no_critmodConserver, no_critmodAFusionner));
                inst.Add(_Update("ligmvt", "no_critmod", no_critmodConserver, no_critmodAFusionner));
                inst.Add(_Update("ligcde", "no_critmod", no_critmodConserver, no_critmodAFusionner));
                inst.Add(_Update("mvtlig", "no_critmod", no_critmodConserver, no_critmodAFusionner));
                inst.Add(_Update("detvte", "no_critmod", no_critmodConserver, no_critmodAFusionner));
                inst.Add(_Update("critcode", "no_critmod", no_critmodConserver, no_critmodAFusionner));
                inst.Add(_Update("si_ligcdecli", "no_critmod", no_critmodConserver, no_critmodAFusionner));
                inst.Add(_Update("location", "no_critmod", no_critmodConserver, no_critmodAFusionner));
                inst.Add(_Update("modcrit", "no_critmod", no_critmodConserver, no_critmodAFusionner));
                inst.Add(_Update("invcritmod", "no_critmod", no_critmodConserver, no_critmodAFusionner));
                inst.Add(_Update("invnewcritmod", "no_critmod", no_critmodConserver, no_critmodAFusionner));
                inst.Add(_Update("si_critmod", "no_critmod", no_critmodConserver, no_critmodAFusionner));
                inst.Add(_Update("lot", "no_critmod", no_critmodConserver, no_critmodAFusionner));
                inst.Add(_Update("location", "no_critmod", no_critmodConserver, no_critmodAFusionner));
                inst.Add(_Update("lotcomposant", "no_critmod", no_critmodConserver, no_critmodAFusionner));
                inst.Add(_Update("cp_param", "no_critmod", no_critmodConserver, no_critmodAFusionner));
                inst.Add(_Update("prioreappro", "no_critmod", no_critmodConserver, no_critmodAFusionner));

                inst.Add(_Update("re_critmod", "no_critmod", no_critmodConserver, no_critmodAFusionner));
                inst.Add(_Update("ts_params", "no_critmod", no_critmodConserver, no_critmodAFusionner));

                // The merged critmod row is deleted only after all its references have been moved,
                // then an old-to-new mapping is recorded.
                inst.Add(_Delete("critmod", no_critmodAFusionner));
                inst.Add(_InsertMappage("critmod", no_critmodConserver, no_critmodAFusionner));
                return inst;
            }

            /// <summary>
            /// Repoints every table that references the merged article, then deletes it and records
            /// the mapping. _FusionCritmod calls this for each matched pair.
            /// </summary>
            public Instructions FusionArticle(ContexteMetier ContexteMetier,Int64 no_articleConserver, Int64 no_articleAFusionner)
            {
                Instructions inst = new Instructions();
                if (no_articleConserver == no_articleAFusionner)
                    return inst;

                inst.Add(_Update("alerte_article", "no_article", no_articleConserver, no_articleAFusionner));
                inst.Add(_Update("detcde", "no_article", no_articleConserver, no_articleAFusionner));
                inst.Add(_Update("detmvt", "no_article", no_articleConserver, no_articleAFusionner));
                inst.Add(_Update("dettar", "no_article", no_articleConserver, no_articleAFusionner));
                inst.Add(_Update("detvte", "no_article", no_articleConserver, no_articleAFusionner));
                inst.Add(_Update("invarticle", "no_article", no_articleConserver, no_articleAFusionner));
                inst.Add(_Update("invnewarticle", "no_article", no_articleConserver, no_articleAFusionner));
                inst.Add(_Update("lotprix", "no_article", no_articleConserver, no_articleAFusionner));
                inst.Add(_Update("mvtdet", "no_article", no_articleConserver, no_articleAFusionner));
                inst.Add(_Update("pamonnaies", "no_article", no_articleConserver, no_articleAFusionner));
                inst.Add(_Update("si_detcdecli", "no_article", no_articleConserver, no_articleAFusionner));
                inst.Add(_Update("soldeprix", "no_article", no_articleConserver, no_articleAFusionner));

                inst.Add(_Delete("article", no_articleAFusionner));
                inst.Add(_InsertMappage("article", no_articleConserver, no_articleAFusionner));

                return inst;
            }
            
            /// <summary>
            /// Merges two models on the same size grid. Critmods with identical level numbers 1 to
            /// 4 are merged pairwise, the remaining critmods and other references are moved to the
            /// kept model, and the merged model is deleted and mapped.
            /// </summary>
            public Instructions FusionModele(ContexteMetier ContexteMetier,Int64 no_modeleConserver, Int64 no_modeleAFusionner)
            {
                Instructions inst = new Instructions();
                if (no_modeleConserver == no_modeleAFusionner)
                    return inst;

                List<CoupleFusion> coupleFusionList = this.ReadSQLlisteCoupleFusion(ContexteMetier, string.Format(@"SELECT c.no_grille_taille, af.no_grille_taille
FROM modele as c
LEFT JOIN modele AS af ON(true)
WHERE c.no_modele = {0} and af.no_modele = {1}", no_modeleConserver, no_modeleAFusionner));
                // Same grid check as FusionCritmod; an empty result makes item 0 throw.
                if (coupleFusionList[0].no_Conserver != coupleFusionList[0].no_AFusionner)
                    throw new UEG_Exception(16777379, LoadPack.Translate("Les deux modeles à fusionner doivent être dans la même grille de taille"));

                // Critmods are paired only when all four level numbers are equal.
                coupleFusionList = ReadSQLlisteCoupleFusion(ContexteMetier, string.Format(@"SELECT c.no_critmod, af.no_critmod
FROM critmod as c
LEFT JOIN critmod AS af ON(c.no_niveau1 = af.no_niveau1 and c.no_niveau2 = af.no_niveau2 and c.no_niveau3 = af.no_niveau3 and c.no_niveau4 = af.no_niveau4)
WHERE c.no_modele = {0} and af.no_modele = {1}", no_modeleConserver, no_modeleAFusionner));

                // Paired critmods go through _FusionCritmod directly, because the grid check has
                // already been done for the whole model.
                foreach (var couple in coupleFusionList)
                    inst.Add(_FusionCritmod(ContexteMetier, couple.no_Conserver, couple.no_AFusionner));

                // After pairing, the merged model's unpaired critmods are moved to the kept model.
                inst.Add(_Update("critmod", "no_modele", no_modeleConserver, no_modeleAFusionner));
                inst.Add(_Update("historique", "no_modele", no_modeleConserver, no_modeleAFusionner));
                inst.Add(_Update("modcrit", "no_modele", no_modeleConserver, no_modeleAFusionner));
                inst.Add(_Update("si_modele", "no_modele", no_modeleConserver, no_modeleAFusionner));
                inst.Add(_Update("si_userrating", "no_modele", no_modeleConserver, no_modeleAFusionner));
                inst.Add(_Update("thememodele", "no_modele", no_modeleConserver, no_modeleAFusionner));

                inst.Add(_Delete("modele", no_modeleAFusionner));
                inst.Add(_InsertMappage("modele", no_modeleConserver, no_modeleAFusionner));

                return inst;
            }
#endregion
#region une implémentation comparaison résultat <> 1

#region " Code commun pour toutes les tables "
            /// <summary>
            /// Builds "column = old" to "column = new". The doubled braces survive string.Format as
            /// a placeholder, so "no_article" gives the condition "no_article = {0}" bound to
            /// OldNo.
            /// </summary>
            private Instruction _Update(string Table, string No_Nom, Int64 NewNo, Int64 OldNo)
            {
                InstructionUpdateWithCondition instUpdate = new InstructionUpdateWithCondition(
                                        Table,
                                        new Field[] { new Field(No_Nom, NewNo) },
                                        string.Format("{0} = {{0}}", No_Nom),
                                        new Field[] { new Field(No_Nom, OldNo) });
                instUpdate.Erreur = false;

                return instUpdate;
            }
#endregion

            /// <summary>
            /// Records that the old number of the given table now maps to the new one.
            /// </summary>
            private Instruction _InsertMappage(string Table, Int64 NewNo, Int64 OldNo)
            {
                return new InstMappage(new Field("vno_interne", OldNo), new Field("rno_interne", NewNo), new Field("nomtable", Table));
            }

            /// <summary>
            /// Deletes by row number. The overloads below delete by one or by two column
            /// conditions, with placeholders {0} and {1} bound to the given fields.
            /// </summary>
            private Instruction _Delete(string Table, Int64 OldNo)
            {
                InstructionDelete instDelete = new InstructionDelete(Table, OldNo.ToString());
                instDelete.Erreur = false;

                return instDelete;
            }

            /// <summary>
            /// The condition is built the same way as in _Update, with the value bound as field
            /// {0}.
            /// </summary>
            private Instruction _Delete(string Table, string No_Nom, Int64 OldNo)
            {
                InstructionDeleteWithCondition instDelete = new InstructionDeleteWithCondition(Table, string.Format("{0} = {{0}}", No_Nom), new Field(No_Nom, OldNo));
                instDelete.Erreur = false;

                return instDelete;
            }

            /// <summary>
            /// Deletes rows where both columns match, for example an owner number together with a
            /// reference key.
            /// </summary>
            private Instruction _Delete(string Table, string No_Nom1, string No_Nom2, Int64 OldNo, Int64 Ref)
            {
                InstructionDeleteWithCondition instDelete = new InstructionDeleteWithCondition(Table, string.Format("{0} = {{0}} AND {1} = {{1}}", No_Nom1, No_Nom2), new Field(No_Nom1, OldNo), new Field(No_Nom2, Ref));
                instDelete.Erreur = false;

                return instDelete;
            }

            /// <summary>
            /// For a link table, finds RefKey values held by both owners, deletes the merged
            /// owner's row for each of them, and then repoints the rest. The words tableDouble,
            /// tableFusion and RefKey in the query are replaced as text. For example, tableFusion
            /// "theme" gives the column no_theme.
            /// </summary>
            private Instructions UpdateDouble(ContexteMetier ContexteMetier,string tableDouble,  string RefKey,string tableFusion, Int64 no_Conserver, Int64 no_AFusionner)
            {
                Instructions inst = new Instructions();
                // Column 0 is the RefKey value, read as Int64, so RefKey must name an integer
                // column.
                foreach (Int64 x in ReadSQLliste(ContexteMetier, string.Format(@"SELECT RefKey, Count(*) FROM tableDouble WHERE no_tableFusion = {0} or  no_tableFusion = {1} GROUP BY RefKey HAVING Count(*) > 1"
                                                   .Replace("tableFusion", tableFusion).Replace("tableDouble", tableDouble).Replace("RefKey", RefKey), no_Conserver, no_AFusionner)))
                {
                    inst.Add(_Delete(tableDouble, "no_" + tableFusion, RefKey, no_AFusionner, x));
                }

                inst.Add(_Update(tableDouble, "no_" + tableFusion, no_Conserver, no_AFusionner));

                return inst;
            }

            /// <summary>
            /// Holds one (kept, merged) number pair read from a two-column query.
            /// </summary>
            protected class CoupleFusion
            {
                public readonly Int64 no_Conserver;
                public readonly Int64 no_AFusionner;

                public CoupleFusion(Int64 no_Conserver, Int64 no_AFusionner)
                {
                    this.no_Conserver = no_Conserver;
                    this.no_AFusionner = no_AFusionner;
                }
            }

            /// <summary>
            /// Reads column 0 of each row as Int64. It is virtual, so a subclass can replace the
            /// database read.
            /// </summary>
            virtual protected List<Int64> ReadSQLliste(ContexteMetier ContexteMetier, string Query)
            {
                List<Int64> list = new List<Int64>();
                ContexteMetier.SQLReader(Query, delegate(SQLReaderResult SqlDataResult)
                {
                    list.Add(SqlDataResult.DataReader.GetInt64(0));
                });
                return list;
            }

            /// <summary>
            /// Reads columns 0 and 1 of each row as a kept/merged pair, in the order the query
            /// selects them.
            /// </summary>
            virtual protected List<CoupleFusion> ReadSQLlisteCoupleFusion(ContexteMetier ContexteMetier, string Query)
            {
                List<CoupleFusion> list = new List<CoupleFusion>();
                ContexteMetier.SQLReader(Query, delegate(SQLReaderResult SqlDataResult)
                {
                    list.Add(new CoupleFusion(SqlDataResult.DataReader.GetInt64(0), SqlDataResult.DataReader.GetInt64(1)));
                });
                return list;
            }
#endregion
        }
        #endregion
        #endregion
    }
}
