using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using GestionBase.ClassWrite;
using LoadResources;
using logger;
using mellaNia.Common;
using RepCommon;
using RepGestionBase.Replication;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace mellaNia.Utilitaire
{
    /// <summary>
    /// Un importateur de fichiers du Référencier. Importer lit le fichier : un fichier déjà importé (même contenu, même genre, table
    /// filecontrol) est écarté ; sinon Init, puis chaque ligne non vide est découpée selon le paramétrage du genre (les valeurs des
    /// colonnes dans _InfoImportation) et passée à TraitmentEntete (Import par défaut), puis Fin. Sans écran (IExtracteur.Graphique
    /// faux), l'importation est enregistrée (Enregistrement) si elle peut continuer et qu'aucune erreur n'a été signalée
    /// (MessageErr) : un fichier qui a une ligne en erreur est rejeté en entier, avec ses messages. L'enregistrement ajoute le
    /// fichier aux fichiers importés (AddControlFile).
    /// Les codes du fournisseur (magasins, collections, marques, sous-familles, catégories, couleurs, tailles) se traduisent en numéros
    /// par les tables de correspondance ref_* du paramétrage (_CalculNo) ; un code inconnu y est ajouté sans correspondance, pour que
    /// l'utilisateur la donne.
    /// </summary>
    public abstract class Extracteur
    {
        #region Champs

        protected internal IExtracteur _IExtracteur;
        protected internal InfoImportation _InfoImportation;
        protected internal string _No_Param_Referencier;
        protected OptionImp _OptionImp;
        protected IParamsValues _UserParams;
        protected string _No_Collection;
        protected bool _ForcerMonnaies;
        protected LMonnaies _Monnaies;
        /// <summary>Les instructions qui créent les correspondances des codes inconnus.</summary>
        protected Instructions _Instructions = new Instructions();
        protected string _FileName = "";
        /// <summary>Faux quand l'importation du fichier doit s'arrêter (erreurs à la fin de la lecture).</summary>
        protected bool _ToBeContinue = true;
        int _CptError;
        int _NoLigne;

        // Les correspondances ouvertes (un code inconnu y est ajouté) et les codes inconnus déjà signalés.
        protected internal bool _OpenSous_Famille = true, _OpenCollection = true, _OpenMagasin = true, _OpenSaison = true, _OpenMarque = true;
        protected internal bool _OpenCategorie1 = true, _OpenCategorie2 = true, _OpenCategorie3 = true, _OpenCategorie4 = true;
        protected internal bool _OpenNiveau1 = true, _OpenNiveau2 = true, _OpenNiveau3 = true, _OpenNiveau4 = true, _OpenTaille = true;
        protected internal List<string> _ErrSous_Famille = new List<string>(), _ErrCollection = new List<string>(), _ErrMagasin = new List<string>();
        protected internal List<string> _ErrSaison = new List<string>(), _ErrMarque = new List<string>();
        protected internal List<string> _ErrCategorie1 = new List<string>(), _ErrCategorie2 = new List<string>(), _ErrCategorie3 = new List<string>(), _ErrCategorie4 = new List<string>();
        protected internal List<string> _ErrNiveau1 = new List<string>(), _ErrNiveau2 = new List<string>(), _ErrNiveau3 = new List<string>(), _ErrNiveau4 = new List<string>();
        protected internal List<string> _ErrTaille = new List<string>();

        // Les requêtes des correspondances : {0} le code du fournisseur, {1} le paramétrage.
        protected internal string _RSousFamille = "SELECT no_sous_famille FROM ref_sous_famille WHERE code_sous_famille = '{0}' AND no_param_referencier = '{1}' AND quarantaine = 0";
        protected internal string _RSousFamilleNormal = "SELECT no_sous_famille FROM sous_famille WHERE code_rfs = '{0}' AND quarantaine = 0";
        protected internal string _RefSousFamille = "SELECT no_ref_sous_famille FROM ref_sous_famille WHERE code_sous_famille = '{0}' AND no_param_referencier = '{1}' AND quarantaine = 0";
        protected internal string _RMarque = "SELECT no_marque FROM ref_marque WHERE code_marque = '{0}' AND no_param_referencier = '{1}' AND quarantaine = 0";
        protected internal string _RCollection = "SELECT no_collection FROM ref_collection WHERE code_collection = '{0}' AND no_param_referencier = '{1}' AND quarantaine = 0";
        protected internal string _RSaison = "SELECT no_saison FROM ref_saison WHERE code_saison = '{0}' AND no_param_referencier = '{1}' AND quarantaine = 0";
        protected internal string _RMagasin = "SELECT no_magasin FROM ref_magasin WHERE code_magasin = '{0}' AND no_param_referencier = '{1}' AND quarantaine = 0";
        protected internal string _RCat1 = "SELECT no_categorie1 FROM ref_categorie1 WHERE code_categorie1 = '{0}' AND no_param_referencier = '{1}' AND quarantaine = 0";
        protected internal string _RCat2 = "SELECT no_categorie2 FROM ref_categorie2 WHERE code_categorie2 = '{0}' AND no_param_referencier = '{1}' AND quarantaine = 0";
        protected internal string _RCat3 = "SELECT no_categorie3 FROM ref_categorie3 WHERE code_categorie3 = '{0}' AND no_param_referencier = '{1}' AND quarantaine = 0";
        protected internal string _RCat4 = "SELECT no_categorie4 FROM ref_categorie4 WHERE code_categorie4 = '{0}' AND no_param_referencier = '{1}' AND quarantaine = 0";
        protected internal string _RNiv1 = "SELECT n.libelle FROM ref_niveau1 AS r LEFT JOIN niveau1 AS n ON(r.no_niveau1 = n.no_niveau1) WHERE r.code_niveau1 = '{0}' AND r.no_param_referencier = '{1}' AND r.quarantaine = 0";
        protected internal string _RNiv2 = "SELECT n.libelle FROM ref_niveau2 AS r LEFT JOIN niveau2 AS n ON(r.no_niveau2 = n.no_niveau2) WHERE r.code_niveau2 = '{0}' AND r.no_param_referencier = '{1}' AND r.quarantaine = 0";
        protected internal string _RNiv3 = "SELECT n.libelle FROM ref_niveau3 AS r LEFT JOIN niveau3 AS n ON(r.no_niveau3 = n.no_niveau3) WHERE r.code_niveau3 = '{0}' AND r.no_param_referencier = '{1}' AND r.quarantaine = 0";
        protected internal string _RNiv4 = "SELECT n.libelle FROM ref_niveau4 AS r LEFT JOIN niveau4 AS n ON(r.no_niveau4 = n.no_niveau4) WHERE r.code_niveau4 = '{0}' AND r.no_param_referencier = '{1}' AND r.quarantaine = 0";
        protected internal string _RTaille = "SELECT libtaille FROM ref_taille WHERE code_taille = '{0}' AND no_param_referencier = '{1}' AND quarantaine = 0";
        protected internal string _RVendeur = "SELECT no_vendeur FROM vendeur WHERE code_vendeur::text = '{0}' AND quarantaine = 0";

        #endregion

        protected Extracteur(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier, string No_Collection, bool ForcerMonnaies, string No_Monnaies)
        {
            _IExtracteur = IExtracteur;
            _UserParams = UserParams;
            _OptionImp = OptionImp ?? new OptionImp();
            _No_Param_Referencier = No_Param_Referencier ?? "";
            _No_Collection = No_Collection ?? "";
            _ForcerMonnaies = ForcerMonnaies;
            _InfoImportation = _OptionImp[TypeImport];
            if (_ForcerMonnaies)
                _Monnaies = new LMonnaies(No_Monnaies, LireParite(null, No_Monnaies));
        }

        /// <summary>L'hôte de l'importation : base, réplicateur, journal.</summary>
        public IExtracteur IExtracteur { get { return _IExtracteur; } }

        /// <summary>Le genre d'importation (il choisit le paramétrage lu et le genre des fichiers importés).</summary>
        public abstract TImp TypeImport { get; }

        /// <summary>Le nombre d'erreurs signalées depuis le début du fichier.</summary>
        public int CptError { get { return _CptError; } }

        /// <summary>Vrai si le dernier fichier donné à Importer l'avait déjà été (il a été écarté).</summary>
        public bool DejaImporte { get; private set; }

        #region Déroulement

        /// <summary>Avant la première ligne.</summary>
        protected abstract void Init(ProgressTraitment Source);

        /// <summary>Une ligne du fichier, ses colonnes lues dans _InfoImportation ; Cpt : son rang dans le fichier (à partir de 0).</summary>
        protected abstract void Import(ProgressTraitment Source, int Cpt, string Ligne);

        /// <summary>Une ligne du fichier : Import, ou le traitement propre aux fichiers à enregistrements de plusieurs genres.</summary>
        protected virtual void TraitmentEntete(ProgressTraitment Source, string Ligne)
        {
            Import(Source, _NoLigne - 1, Ligne);
        }

        /// <summary>Après la dernière ligne.</summary>
        protected abstract void Fin(ProgressTraitment Source);

        /// <summary>L'écriture dans la base de ce que le fichier a donné.</summary>
        public abstract void Enregistrement(ProgressTraitment Source);

        /// <summary>Importe le fichier (voir la classe).</summary>
        public void Importer(string FileName, ProgressTraitment Source)
        {
            if (!_IExtracteur.IsLog()) _IExtracteur.SetLog(Source.Logs);
            _FileName = FileName;
            _CptError = 0;
            _NoLigne = 0;
            _ToBeContinue = true;
            DejaImporte = false;
            _Instructions = new Instructions();
            string Nom = new FileInfo(FileName).Name;

            if (FichierDejaImporte(Source))
            {
                DejaImporte = true;
                _IExtracteur.Message(LoadPack.StringFormat("Le fichier {0} a déjà été importé, il est ignoré", Nom));
                return;
            }

            _IExtracteur.Message(LoadPack.StringFormat("Importation du fichier {0}", Nom));
            Init(Source);
            foreach (string Ligne in LireLignes(FileName))
            {
                _NoLigne++;
                Source.CancelCheck();
                if (Ligne.Trim() == "") continue;
                try
                {
                    _InfoImportation.Lire(Ligne);
                    TraitmentEntete(Source, Ligne);
                }
                catch (CancelException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    UEG_Exception u = e as UEG_Exception;
                    MessageErr(u != null ? u.UError.Message : e.Message);
                }
                Source.Stats.CurrentNbMade = _NoLigne;
            }
            _NoLigne = 0;
            Fin(Source);

            if (!_IExtracteur.Graphique && _ToBeContinue && _CptError == 0)
            {
                try
                {
                    Enregistrement(Source);
                }
                catch (CancelException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    _CptError++;
                    _IExtracteur.Erreur(LoadPack.StringFormat("Erreur à l'enregistrement du fichier {0} : {1}", Nom, e.Message));
                    _IExtracteur.WriteException(e);
                }
            }
            if (_CptError != 0)
                _IExtracteur.Erreur(LoadPack.StringFormat("Le fichier {0} est rejeté : {1} erreur(s)", Nom, _CptError));
            else
                _IExtracteur.Message(LoadPack.StringFormat("Le fichier {0} est importé", Nom));
        }

        /// <summary>Les lignes du fichier : en UTF-8 s'il est écrit ainsi, en Latin-1 sinon (fichiers Windows).</summary>
        static IEnumerable<string> LireLignes(string FileName)
        {
            byte[] Octets = File.ReadAllBytes(FileName);
            string Texte;
            try
            {
                Texte = new UTF8Encoding(false, true).GetString(Octets);
                if (Texte.Length > 0 && Texte[0] == '\uFEFF') Texte = Texte.Substring(1);
            }
            catch (DecoderFallbackException)
            {
                Texte = Encoding.GetEncoding(28591).GetString(Octets);
            }
            using (StringReader Lecteur = new StringReader(Texte))
            {
                string Ligne;
                while ((Ligne = Lecteur.ReadLine()) != null) yield return Ligne;
            }
        }

        /// <summary>Signale une erreur (l'importation du fichier sera rejetée).</summary>
        protected void MessageErr(string Msg)
        {
            _CptError++;
            _IExtracteur.Erreur(_NoLigne > 0 ? LoadPack.StringFormat("Ligne {0} : {1}", _NoLigne, Msg) : Msg);
        }

        #endregion

        #region Fichiers importés

        string EmpreinteFichier()
        {
            return IOLicence.Md5Hash.HexaHash(File.ReadAllBytes(_FileName));
        }

        bool FichierDejaImporte(ProgressTraitment Source)
        {
            string Nombre = _IExtracteur.DonneeMoiLeNoDe(Source, string.Format(CultureInfo.InvariantCulture,
                "SELECT count(*)::text FROM filecontrol WHERE md5 = '{0}' AND size = {1} AND type = {2}", EmpreinteFichier(), new FileInfo(_FileName).Length, (int)TypeImport));
            return Nombre != "" && Nombre != "0";
        }

        /// <summary>L'instruction qui ajoute le fichier aux fichiers importés (filecontrol : empreinte MD5, taille, genre).</summary>
        protected Instruction AddControlFile()
        {
            return new InstInsToUpdate("filecontrol",
                new Field("md5", EmpreinteFichier()),
                new Field("size", new FileInfo(_FileName).Length),
                new Field("type", (int)TypeImport));
        }

        /// <summary>
        /// Décompresse dans le dossier les archives (.zip, .gz) de la liste des fichiers (clés : noms dans le dossier) : leurs fichiers y
        /// sont écrits, l'archive supprimée ; la liste a ensuite les fichiers décompressés à la place de l'archive. Extraits, s'il
        /// n'est pas null, reçoit les noms des fichiers décompressés.
        /// </summary>
        public static void DecompressionLocal(string Dossier, Dictionary<string, string> Fichiers, List<string> Extraits)
        {
            foreach (string Nom in new List<string>(Fichiers.Keys))
            {
                string Chemin = Path.Combine(Dossier, Nom);
                string Extension = Path.GetExtension(Nom).ToLowerInvariant();
                if (!File.Exists(Chemin) || (Extension != ".zip" && Extension != ".gz")) continue;
                List<string> Sortis = new List<string>();
                if (Extension == ".zip")
                {
                    using (ICSharpCode.SharpZipLib.Zip.ZipFile Archive = new ICSharpCode.SharpZipLib.Zip.ZipFile(Chemin))
                    {
                        foreach (ZipEntry Entree in Archive)
                        {
                            if (!Entree.IsFile) continue;
                            string NomSorti = Path.GetFileName(Entree.Name);
                            using (Stream Lu = Archive.GetInputStream(Entree))
                            using (FileStream Ecrit = File.Create(Path.Combine(Dossier, NomSorti)))
                                Lu.CopyTo(Ecrit);
                            Sortis.Add(NomSorti);
                        }
                    }
                }
                else
                {
                    string NomSorti = Path.GetFileNameWithoutExtension(Nom);
                    using (FileStream Lu = File.OpenRead(Chemin))
                    using (System.IO.Compression.GZipStream Gz = new System.IO.Compression.GZipStream(Lu, System.IO.Compression.CompressionMode.Decompress))
                    using (FileStream Ecrit = File.Create(Path.Combine(Dossier, NomSorti)))
                        Gz.CopyTo(Ecrit);
                    Sortis.Add(NomSorti);
                }
                File.Delete(Chemin);
                Fichiers.Remove(Nom);
                foreach (string s in Sortis)
                {
                    if (!Fichiers.ContainsKey(s)) Fichiers.Add(s, "");
                    if (Extraits != null) Extraits.Add(s);
                }
            }
        }

        #endregion

        #region Lecture des valeurs

        /// <summary>Le code barres de la ligne (colonne Ean) ; Obligatoire : sans colonne Ean, l'importation doit chercher les articles par modèle.</summary>
        protected string Gencod(string Ligne, bool Obligatoire)
        {
            InfoChamp Champ = _InfoImportation[ChampDImportation.Ean];
            if (Obligatoire && !Champ.Actif && _InfoImportation[OptionImportion.RechercheModele].TBool == TBool.False)
                throw new UEG_Exception(16777319, LoadPack.Translate("Gencod"));
            return Champ.Actif ? Champ.Champ : "";
        }

        /// <summary>Le second code barres de la ligne (colonne EanBis), "" sans cette colonne.</summary>
        protected string GencodBis(string Ligne)
        {
            InfoChamp Champ = _InfoImportation[ChampDImportation.EanBis];
            return Champ.Actif ? Champ.Champ : "";
        }

        /// <summary>Le code EAN de la ligne (colonne Ean).</summary>
        protected string Ean(string Ligne)
        {
            return Gencod(Ligne, false);
        }

        /// <summary>La valeur coupée à la longueur de la colonne de la base (entière si la colonne n'a pas de longueur).</summary>
        protected internal string ALaBonneTaille(string Valeur, DescriptionChamp Champ)
        {
            Valeur = (Valeur ?? "").Trim();
            if (Champ == null || Champ.Taille <= 0 || Valeur.Length <= Champ.Taille) return Valeur;
            return Valeur.Substring(0, Champ.Taille);
        }

        /// <summary>Vrai si le numéro est donné (ni vide, ni « %nil% »).</summary>
        protected internal bool _AModifier(string No)
        {
            return !string.IsNullOrEmpty(No) && No != "%nil%";
        }

        /// <summary>
        /// Le numéro que la correspondance donne au code du fournisseur (requête Requete : {0} le code, {1} le paramétrage), "" s'il n'y
        /// en a pas ; Trouve reçoit le code (pour le retrouver à l'enregistrement) et Cle, s'il n'est pas null, « -numéro » (ou « -code »).
        /// Un code sans correspondance est signalé une fois (ErrMsg, au journal) et, si la correspondance est ouverte (Open), ajouté à la
        /// table RefTable (colonne RefChamp) sans numéro, pour que l'utilisateur le lui donne ; l'instruction est aussi gardée dans
        /// Dic, si donné, sous le code (l'importation peut y ajouter le numéro qu'elle trouve elle-même).
        /// </summary>
        protected internal string _CalculNo(ProgressTraitment Source, string Code, List<string> Err, string Requete, ref bool Open, ref string Trouve, string RefTable, string RefChamp, string ErrMsg, ref string Cle, Dictionary<string, InstInsToUpdate> Dic = null)
        {
            Code = (Code ?? "").Trim();
            Trouve = Code;
            string No = Code == "" ? "" : _IExtracteur.DonneeMoiLeNoDe(Source, string.Format(Requete, Code.Replace("'", "''"), _No_Param_Referencier));
            if (No == "%nil%") No = "";
            if (No == "" && Code != "" && !Err.Contains(Code))
            {
                Err.Add(Code);
                _IExtracteur.Warning(string.Format(ErrMsg, Code));
                bool Existe = _IExtracteur.DonneeMoiLeNoDe(Source, string.Format("SELECT 1 FROM {0} WHERE {1} = '{2}' AND no_param_referencier = '{3}'",
                    RefTable, RefChamp, Code.Replace("'", "''"), _No_Param_Referencier)) != "";
                if (Open && !Existe && RefTable.StartsWith("ref_", StringComparison.Ordinal))
                {
                    InstInsToUpdate Mappage = new InstInsToUpdate(RefTable,
                        new Field(RefChamp, Code),
                        new Field("no_param_referencier", _No_Param_Referencier),
                        new Field("quarantaine", 0));
                    _Instructions.Add(Mappage);
                    if (Dic != null && !Dic.ContainsKey(Code)) Dic.Add(Code, Mappage);
                }
            }
            if (Cle != null) Cle += "-" + (No != "" ? No : Code);
            return No;
        }

        /// <summary>Le magasin de ce code magasin (code_magasin de la base, option MagasinPolaris) ; "" et une erreur s'il n'existe pas.</summary>
        protected string NoMagasin(ProgressTraitment Source, string Code)
        {
            short CodeMagasin;
            string No = short.TryParse((Code ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out CodeMagasin)
                ? _IExtracteur.DonneeMoiLeNoDe(Source, string.Format(CultureInfo.InvariantCulture, "SELECT no_magasin::text FROM magasin WHERE code_magasin = {0} AND quarantaine = 0", CodeMagasin))
                : "";
            if (!_AModifier(No))
            {
                MessageErr(LoadPack.StringFormat("Le magasin de code {0} n'existe pas", Code));
                return "";
            }
            return No;
        }

        /// <summary>La date du texte, au format de l'option (dd/MM/yyyy par défaut) ; FormatException si elle n'y est pas.</summary>
        protected DateTime DeFormatDate(string Texte, OptionImportion Option)
        {
            string Format = _InfoImportation[Option].String;
            Texte = (Texte ?? "").Trim();
            if (Format == "") return DateTime.Parse(Texte, CultureInfo.GetCultureInfo("fr-FR"));
            return DateTime.ParseExact(Texte, Format, CultureInfo.InvariantCulture);
        }

        /// <summary>La monnaie du magasin et sa parité du jour.</summary>
        protected LMonnaies RetourMonnaiesMagasin(string No_Magasin, ProgressTraitment Source)
        {
            string No_Monnaies = _IExtracteur.DonneeMoiLeNoDe(Source, string.Format("SELECT COALESCE(no_monnaies, 16384)::text FROM magasin WHERE no_magasin = '{0}'", (No_Magasin ?? "").Replace("'", "''")));
            if (!_AModifier(No_Monnaies)) No_Monnaies = "16384";
            return new LMonnaies(No_Monnaies, LireParite(Source, No_Monnaies));
        }

        decimal LireParite(ProgressTraitment Source, string No_Monnaies)
        {
            long No;
            if (!long.TryParse(No_Monnaies, NumberStyles.Integer, CultureInfo.InvariantCulture, out No)) return decimal.One;
            string Parite = _IExtracteur.DonneeMoiLeNoDe(Source ?? new ProgressTraitment(), string.Format(CultureInfo.InvariantCulture,
                "SELECT parite::text FROM parites WHERE no_monnaies = {0} AND quarantaine = 0 AND date <= current_date ORDER BY date DESC LIMIT 1", No));
            decimal Valeur;
            return decimal.TryParse(Parite, NumberStyles.Number, CultureInfo.InvariantCulture, out Valeur) && Valeur != 0 ? Valeur : decimal.One;
        }

        #endregion
    }
}
