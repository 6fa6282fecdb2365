using System;
using System.Collections.Generic;
using System.Globalization;
using RepCommon;
using RepGestionBase.Replication;

namespace GestionBase.ClassWrite
{
    // Les écritures du Référencier (009) : bons de réception et de changement de prix (T*, les mêmes que les R* de 007), modèles et
    // déclinaisons avec leurs codes et articles (SModele, SCritMod, TGencod), commandes fournisseurs (TEntCde, TLigCde, TDetCde),
    // prix dans la seconde monnaie (TPaMonnaies) et monnaies (LMonnaies).

    public abstract partial class ClassWrite
    {
        readonly Instructions _ARendre = new Instructions();

        /// <summary>Une instruction à écrire juste après l'enregistrement (une mise à jour qui le suit : le pamp d'un article…).</summary>
        public void AddInstructionsToRender(Instruction Instruction)
        {
            if (Instruction != null) _ARendre.Add(Instruction);
        }

        /// <summary>Ajoute aux instructions celles à écrire après l'enregistrement, une fois.</summary>
        internal void Rendre(Instructions Instructions)
        {
            if (_ARendre.Count == 0) return;
            Instructions.AddRange(_ARendre);
            _ARendre.Clear();
        }
    }

    public partial class REntMvt
    {
        /// <summary>Le numéro multi relu après l'écriture (commun aux bons des magasins d'un même document).</summary>
        public string Entmulti { get; set; } = "";
        /// <summary>L'étiquette de la commande reçue (gardée en mémoire : entmvt n'a pas de colonne pour elle).</summary>
        public string TagCde { get; set; } = "";
        /// <summary>La seconde monnaie des prix du bon (colonne no_double_monnaie ; "" : aucune).</summary>
        public string No_Double_Monnaie { get; set; } = "";
        /// <summary>Le bon a des prix dans une seconde monnaie (colonne multi).</summary>
        public bool Multi { get; set; }
        /// <summary>La parité de la seconde monnaie (colonne parite).</summary>
        public decimal Parite { get; set; } = decimal.One;
    }

    public partial class REntMvts
    {
        /// <summary>Le bon de ce numéro interne, ou null.</summary>
        public REntMvt RetClassWrite(string No_Interne)
        {
            return Find(e => e.No_Interne == No_Interne);
        }
    }

    public partial class RDetMvt
    {
        public decimal PA2 { get; set; }
        public decimal PA_HC2 { get; set; }
        public decimal PV2 { get; set; }
        /// <summary>Les prix d'achat de l'article dans la seconde monnaie, écrits avec le détail (pamonnaies).</summary>
        public TPaMonnaies PaMonnaies { get; set; }
    }

    public partial class RArticle
    {
        /// <summary>Le stock minimal (qsm), écrit si PasDeQSM est faux.</summary>
        public int QSM { get; set; }
        /// <summary>Vrai (par défaut) : le stock minimal n'est pas écrit.</summary>
        public bool PasDeQSM { get; set; } = true;
        /// <summary>La déclinaison, quand elle s'écrit dans le même envoi (son numéro magique).</summary>
        internal Field CritModParent { get; set; }
    }

    /// <summary>Un bon de réception, de retour, d'ajustement ou de changement de prix (entmvt), écrit comme REntMvt.</summary>
    public class TEntMvt : REntMvt
    {
    }

    /// <summary>Les bons d'un même document (un par magasin), qui partagent leur numéro entmulti.</summary>
    public class TEntMvts : REntMvts
    {
    }

    /// <summary>Une ligne de bon (ligmvt) : sa déclinaison et son prix moyen viennent de SetCritMod.</summary>
    public class TLigMvt : RLigMvt
    {
        public void SetCritMod(SCritMod CritMod)
        {
            No_Critmod = CritMod.No_Critmod;
            PM = CritMod.Pm;
        }
    }

    /// <summary>Un détail de bon (detmvt), écrit comme RDetMvt.</summary>
    public class TDetMvt : RDetMvt
    {
    }

    /// <summary>
    /// Les prix d'achat d'un article dans une seconde monnaie : INSERT INTO pamonnaies (no_pamonnaies, no_article, no_monnaies, pa_hc,
    /// pamodif, pa), ou mise à jour de la ligne de l'article et de la monnaie (clé unique no_article, no_monnaies).
    /// </summary>
    public class TPaMonnaies
    {
        public string No_Article = "";
        public string No_Monnaies = "";
        public decimal Pa_HC;
        public decimal PaModif;
        public decimal PA;

        internal void Ecrire(Instructions Instructions, Field Article)
        {
            Field ChampArticle = !string.IsNullOrEmpty(No_Article) ? ClassWrite.ChampNo("no_article", No_Article) : Article;
            Instructions.Add(new InstInsertToUpdateMagic("pamonnaies", new Field[]
            {
                ChampArticle,
                ClassWrite.ChampNo("no_monnaies", No_Monnaies),
                new Field("pa_hc", Pa_HC),
                new Field("pamodif", PaModif),
                new Field("pa", PA),
            }));
        }
    }

    /// <summary>
    /// Une monnaie et sa parité du jour (1 unité de la monnaie de référence vaut Parite unités de celle-ci). ToConvert exprime dans
    /// cette monnaie une valeur donnée dans une autre.
    /// </summary>
    public class LMonnaies
    {
        public readonly string No_Interne;
        public readonly decimal Parite;

        public LMonnaies(string No_Interne, decimal Parite)
        {
            this.No_Interne = No_Interne ?? "";
            this.Parite = Parite == 0 ? decimal.One : Parite;
        }

        /// <summary>La valeur, donnée dans la monnaie Source, dans cette monnaie, arrondie à Decimales décimales.</summary>
        public decimal ToConvert(decimal Valeur, LMonnaies Source, int Decimales)
        {
            decimal ParitesSource = Source == null ? decimal.One : Source.Parite;
            return Math.Round(Valeur / ParitesSource * Parite, Math.Max(0, Decimales), MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>Un niveau de couleur (niveau1..4) d'une déclinaison, désigné par son libellé : trouvé, ou créé s'il n'existe pas.</summary>
    public class SNiveau
    {
        public string Libelle = "";
    }

    /// <summary>
    /// Un modèle (modele) avec ses déclinaisons. Sans numéro (SetNo_Modele("")), il est créé ; avec un numéro, il est mis à jour,
    /// sauf après ForceNew (ses valeurs en base sont gardées). Les déclinaisons s'écrivent ensuite avec le numéro du modèle.
    /// </summary>
    public class SModele : ClassWrite
    {
        public SModele() : base("modele") { }

        public string No_Sous_Famille = "";
        public string No_Categorie1 = "", No_Categorie2 = "", No_Categorie3 = "", No_Categorie4 = "";
        public string No_Grille_Taille = "";
        public string No_Marque = "";
        public string Libelle = "";
        public string Code_Modele = "";
        public string No_Groupe_Taxe = "";
        public string No_Etiquette = "";
        public decimal Ecotaxe;
        public int? Encombrement;
        public int? Poids;
        /// <summary>Longueur, largeur, hauteur (colonne volume int[]).</summary>
        public int[] Volume;
        public readonly List<SCritMod> CritMods = new List<SCritMod>();

        /// <summary>Le champ no_modele qui désigne le modèle dans les écritures (son numéro, ou le numéro magique de sa création).</summary>
        public MagicField MagicFieldModele { get; private set; }

        public void SetNo_Modele(string No_Modele)
        {
            SetNoInterne(No_Modele);
        }

        /// <summary>Le modèle existant n'est pas mis à jour (ses déclinaisons, codes et articles s'écrivent toujours).</summary>
        public void ForceNew()
        {
            Figer();
        }

        public Instructions InstructionWrite()
        {
            Instructions Instructions = new Instructions();
            Ecrire(Instructions, new EcritureContexte());
            return Instructions;
        }

        internal override void Ecrire(Instructions Instructions, EcritureContexte Contexte)
        {
            MagicFieldModele = ReadOk() ? new MagicField("no_modele", No_Interne, MagicNumber.CreateMagic()) : new MagicField("no_modele", "", Magic);
            if (!ReadOk() || !Ecrit)
            {
                List<Field> Champs = new List<Field>
                {
                    ChampNo("no_sous_famille", No_Sous_Famille),
                    ChampNo("no_categorie1", No_Categorie1),
                    ChampNo("no_categorie2", No_Categorie2),
                    ChampNo("no_categorie3", No_Categorie3),
                    ChampNo("no_categorie4", No_Categorie4),
                    ChampNo("no_grille_taille", No_Grille_Taille),
                    ChampNo("no_marque", No_Marque),
                    ChampNo("no_groupe_taxe", No_Groupe_Taxe),
                    ChampNo("no_etiquette", No_Etiquette),
                    new Field("libelle", Libelle ?? ""),
                    new Field("code_modele", Code_Modele ?? ""),
                    new Field("ecotaxeht", Ecotaxe),
                    new Field("encombrement", (object)Encombrement),
                    new Field("poids", (object)Poids),
                };
                if (Volume != null)
                    Champs.Add(new NumField("volume", "ARRAY[" + string.Join(",", Array.ConvertAll(Volume, v => v.ToString(CultureInfo.InvariantCulture))) + "]::integer[]"));
                if (!ReadOk())
                {
                    Champs.Insert(0, MagicFieldModele);
                    Instructions.Add(new InsInsertMagic(Table, Champs));
                }
                else
                    Instructions.Add(new InsUpdateMagic(Table, Champs, No_Interne));
            }
            Rendre(Instructions);
            foreach (SCritMod CritMod in CritMods)
                CritMod.Ecrire(Instructions, Contexte, MagicFieldModele);
        }
    }

    /// <summary>
    /// Une déclinaison (critmod) d'un modèle : niveaux de couleur, libellé, étiquette, collection, saison, prix moyen, vrac, grille
    /// de colis, séquence de photos ; avec ses codes (Gencods) et ses articles (Articles). Créée sans numéro ; mise à jour avec un
    /// numéro sauf après ForceNew (seule sa séquence de photos l'est alors, si SauvePhoto).
    /// </summary>
    public class SCritMod : ClassWrite
    {
        public SCritMod() : base("critmod") { }

        public readonly SNiveau Niveau1 = new SNiveau(), Niveau2 = new SNiveau(), Niveau3 = new SNiveau(), Niveau4 = new SNiveau();
        public string Libelle = "";
        public string Tag = "";
        public string No_Collection = "";
        public string No_Saison = "";
        public bool Pm;
        public bool Vrac = true;
        public string No_ColisGrille = "";
        public string No_SequencePhoto = "";
        /// <summary>La séquence de photos (No_SequencePhoto, "%nil%" : aucune) est écrite.</summary>
        public bool SauvePhoto;
        public TGencods Gencods = new TGencods();
        public readonly List<RArticle> Articles = new List<RArticle>();

        public string No_Critmod { get { return No_Interne; } }

        public void SetNo_Critmod(string No_Critmod)
        {
            SetNoInterne(No_Critmod);
        }

        public void ForceNew()
        {
            Figer();
        }

        internal override void Ecrire(Instructions Instructions, EcritureContexte Contexte)
        {
            Ecrire(Instructions, Contexte, null);
        }

        internal void Ecrire(Instructions Instructions, EcritureContexte Contexte, Field Modele)
        {
            Field CritMod = ReadOk() ? ChampNo("no_critmod", No_Interne) : new MagicField("no_critmod", "", Magic);
            if (!ReadOk() || !Ecrit)
            {
                List<Field> Champs = new List<Field>
                {
                    new Field("libelle", Libelle ?? ""),
                    new Field("tag", Tag ?? ""),
                    ChampNo("no_collection", No_Collection),
                    ChampNo("no_saison", No_Saison),
                    new Field("pm", Pm),
                    new Field("vrac", Vrac),
                    ChampNo("no_colisgrille", No_ColisGrille),
                };
                if (!ReadOk() || SauvePhoto) Champs.Add(ChampNo("no_sequencephoto", No_SequencePhoto));
                SNiveau[] Niveaux = { Niveau1, Niveau2, Niveau3, Niveau4 };
                for (int i = 0; i < 4; i++)
                {
                    MagicField Niveau = new MagicField("no_niveau" + (i + 1), "");
                    Instructions.Add(new InsNiveau("niveau" + (i + 1), Niveaux[i].Libelle ?? "", Niveau));
                    Champs.Add(Niveau);
                }
                if (!ReadOk())
                {
                    Champs.Insert(0, CritMod);
                    if (Modele != null) Champs.Add(Modele);
                    Instructions.Add(new InsInsertMagic(Table, Champs));
                }
                else
                    Instructions.Add(new InsUpdateMagic(Table, Champs, No_Interne));
            }
            else if (SauvePhoto)
                Instructions.Add(new InsUpdateMagic(Table, new[] { ChampNo("no_sequencephoto", No_SequencePhoto) }, No_Interne));
            Rendre(Instructions);
            foreach (TGencod Gencod in Gencods)
                Gencod.Ecrire(Instructions, CritMod);
            foreach (RArticle Article in Articles)
            {
                if (string.IsNullOrEmpty(Article.No_Critmod)) Article.CritModParent = CritMod;
                Article.Ecrire(Instructions, Contexte);
            }
        }

        /// <summary>
        /// Le numéro du niveau de ce libellé (le premier actif), créé s'il n'y en a pas : SELECT no_niveauN FROM niveauN WHERE libelle = l
        /// AND quarantaine = 0 ORDER BY no_niveauN LIMIT 1 ; sinon INSERT INTO niveauN (no_niveauN, libelle). Le numéro va au champ magique.
        /// </summary>
        class InsNiveau : Instruction
        {
            readonly string _Libelle;
            readonly MagicField _Champ;

            public InsNiveau(string Table, string Libelle, MagicField Champ) : base(Table)
            {
                _Libelle = Libelle;
                _Champ = Champ;
            }

            public override void Executer(Replicateur Replicateur)
            {
                string Libelle = "'" + StringSQL.AddSlash(_Libelle) + "'";
                object No = Replicateur.Scalar(string.Format("SELECT {0} FROM {1} WHERE libelle = {2} AND quarantaine = 0 ORDER BY {0} LIMIT 1", NomNo_Interne, Table, Libelle));
                if (No == null)
                    No = Replicateur.Scalar(string.Format("INSERT INTO {1} ({0}, libelle) VALUES ({3}, {2}) RETURNING {0}", NomNo_Interne, Table, Libelle, Replicateur.ExpressionNo_Interne));
                Replicateur.SetMagic(_Champ.MagicID, No, Table, NomNo_Interne);
            }
        }
    }

    /// <summary>Les codes d'une déclinaison.</summary>
    public class TGencods : List<TGencod>
    {
    }

    /// <summary>
    /// Un code (code) d'une taille d'une déclinaison (critcode). Le code est Code, ou calculé à l'écriture par AutoCalCul
    /// (AutoCodeBarres : le code suivant d'un préfixe, avec sa clé). Un code de même valeur et de même genre est repris ; le lien
    /// critcode n'est créé que s'il manque.
    /// </summary>
    public class TGencod
    {
        public string Code = "";
        public string No_CritMod = "";
        public string No_LibTaille = "";
        public TTypeDeCode Type = TTypeDeCode.PointVente;
        public AutoCalCul[] AutoCalCul;

        internal void Ecrire(Instructions Instructions, Field CritMod)
        {
            Instructions.Add(new InsGencod(this, !string.IsNullOrEmpty(No_CritMod) ? ClassWrite.ChampNo("no_critmod", No_CritMod) : CritMod));
        }

        class InsGencod : Instruction
        {
            readonly TGencod _Gencod;
            readonly Field _CritMod;

            public InsGencod(TGencod Gencod, Field CritMod) : base("code")
            {
                _Gencod = Gencod;
                _CritMod = CritMod;
            }

            public override void Executer(Replicateur Replicateur)
            {
                int Type = (int)_Gencod.Type;
                string Code;
                AutoCalCul Auto = _Gencod.AutoCalCul == null || _Gencod.AutoCalCul.Length == 0 ? null : _Gencod.AutoCalCul[0];
                if (Auto != null)
                    Code = Auto.ExpressionSQL(Replicateur, "code", new Fields(new[] { new Field("type", Type) }));
                else
                    Code = "'" + StringSQL.AddSlash(_Gencod.Code ?? "") + "'";
                object NoCode = Replicateur.Scalar(string.Format(CultureInfo.InvariantCulture,
                    "SELECT no_code FROM code WHERE code = {0} AND type = {1} AND quarantaine = 0 ORDER BY no_code LIMIT 1", Code, Type));
                if (NoCode == null)
                    NoCode = Replicateur.Scalar(string.Format(CultureInfo.InvariantCulture,
                        "INSERT INTO code (no_code, code, type) VALUES ({0}, {1}, {2}) RETURNING no_code", Replicateur.ExpressionNo_Interne, Code, Type));
                string No = Convert.ToString(NoCode, CultureInfo.InvariantCulture);
                string CritMod = _CritMod.ValeurSQL(Replicateur);
                string Taille = new Field("no_libtaille", string.IsNullOrEmpty(_Gencod.No_LibTaille) ? Field.Nil : _Gencod.No_LibTaille).ValeurSQL(Replicateur);
                object Lien = Replicateur.Scalar(string.Format("SELECT no_critcode FROM critcode WHERE no_code = {0} AND no_critmod = {1} AND no_libtaille = {2} AND quarantaine = 0 LIMIT 1", No, CritMod, Taille));
                if (Lien == null)
                    Replicateur.NonQuery(string.Format("INSERT INTO critcode (no_critcode, no_code, no_critmod, no_libtaille) VALUES ({0}, {1}, {2}, {3})",
                        Replicateur.ExpressionNo_Interne, No, CritMod, Taille));
                if (Auto != null) Replicateur.SetMagic(Auto.IdAuto, Replicateur.Scalar("SELECT code FROM code WHERE no_code = " + No), "code", "code");
            }
        }
    }

    public partial class TEntCde
    {
        public decimal Coef_Pa { get; set; } = decimal.One;
        public DateTime Date_Ent { get; set; } = DateTime.Today;
        public TypeCde Flag_Type { get; set; }
        public string No_Collection { get; set; } = "";
        public string Libelle { get; set; } = "";
        /// <summary>L'état de la commande (colonne maj) : -1 tant qu'elle s'écrit, 2 validée.</summary>
        public int MAJ { get; set; }
        public string Tag { get; set; } = "";
        /// <summary>Le numéro de la commande (code_ent) relu d'une commande existante.</summary>
        public string Code_Ent { get; set; } = "";
        public string Entmulti { get; set; } = "";
        public string No_Double_Monnaie { get; set; } = "";
        public bool Multi { get; set; }
        public decimal Parite { get; set; } = decimal.One;
        public readonly List<TLigCde> LigCdes = new List<TLigCde>();

        /// <summary>
        /// Les champs de l'insertion de l'entête ; une commande existante (modifiée) est repassée à maj = -1 le temps de l'écriture et
        /// son numéro revient avec ceux des nouvelles (NoReturns).
        /// </summary>
        IEnumerable<Field> ChampsEntete(EcritureContexte Contexte)
        {
            return new Field[]
            {
                new MagicField("no_entcde", "", Magic),
                ChampNo("no_fournisseur", No_Fournisseur),
                ChampNo("no_magasin", No_Magasin),
                ChampNo("no_collection", No_Collection),
                new Field("date_ent", StringSQL.FormatSQLDate(Date_Ent)),
                new Field("libelle", Libelle ?? ""),
                new Field("coef_pa", Coef_Pa),
                new Field("maj", MAJ),
                new Field("flag_type", (int)Flag_Type),
                new Field("tag", Tag ?? ""),
                new AutoCode("code_ent", "no_collection", "", ""),
                Contexte.Multi(Table, "entmulti"),
                new Field("multi", Multi),
                new Field("parite", Parite),
                ChampNo("no_double_monnaie", No_Double_Monnaie),
            };
        }

        /// <summary>Une commande existante, pas encore écrite dans cet import : repassée à maj = -1, son numéro rendu.</summary>
        internal void EcrireExistante(Instructions Instructions)
        {
            if (Ecrit || !ReadOk()) return;
            Instructions.Add(new InsRetourNo(Table, No_Interne, Magic));
        }

        /// <summary>UPDATE table SET maj = -1 WHERE no_table = n, et le numéro n rendu dans les NoReturns (ReturnNo_Interne).</summary>
        class InsRetourNo : Instruction
        {
            readonly string _No;
            readonly MagicNumber _Magic;

            public InsRetourNo(string Table, string No, MagicNumber Magic) : base(Table)
            {
                _No = No;
                _Magic = Magic;
            }

            public override void Executer(Replicateur Replicateur)
            {
                string No = new Field(NomNo_Interne, _No).ValeurSQL(Replicateur);
                Modifier(Replicateur, string.Format("UPDATE {0} SET maj = -1 WHERE {1} = {2}", Table, NomNo_Interne, No));
                Replicateur.SetMagic(_Magic.Magic, Replicateur.Scalar(string.Format("SELECT {1} FROM {0} WHERE {1} = {2}", Table, NomNo_Interne, No)), Table, NomNo_Interne);
            }
        }
    }

    /// <summary>Les commandes d'un même import (une par magasin) : elles partagent leur numéro entmulti.</summary>
    public class TEntCdes : TClassWrites<TEntCde>
    {
        public new Instructions InstructionWrite()
        {
            Instructions Instructions = new Instructions();
            EcritureContexte Contexte = new EcritureContexte();
            foreach (TEntCde Item in this)
            {
                Item.EcrireExistante(Instructions);
                Item.Ecrire(Instructions, Contexte);
            }
            return Instructions;
        }

        /// <summary>La commande de ce numéro interne, ou null.</summary>
        public TEntCde RetClassWrite(string No_Interne)
        {
            return Find(e => e.No_Interne == No_Interne);
        }
    }

    /// <summary>
    /// Une ligne de commande (ligcde : une déclinaison, une date de livraison) avec ses détails par taille. Nouvelle : INSERT INTO
    /// ligcde (no_ligcde, no_entcde, no_critmod, date_liv, code_ligne par commande, ligmulti). Existante (SetNoInterne, modification
    /// de commande) : seuls ses détails s'écrivent.
    /// </summary>
    public class TLigCde : ClassWrite
    {
        public TLigCde() : base("ligcde") { }

        public string No_Critmod = "";
        public DateTime Date_Liv = DateTime.Today;
        public string Code_Ligne = "";
        public string Ligmulti = "";
        public string No_EntCde = "";
        public readonly List<TDetCde> DetCdes = new List<TDetCde>();

        internal override void Ecrire(Instructions Instructions, EcritureContexte Contexte)
        {
            Ecrire(Instructions, Contexte, null);
        }

        internal void Ecrire(Instructions Instructions, EcritureContexte Contexte, TEntCde EntCde)
        {
            if (!Ecrit && !ReadOk())
            {
                Field Entete = !string.IsNullOrEmpty(No_EntCde) || EntCde == null ? ChampNo("no_entcde", No_EntCde) : EntCde.ChampNo();
                Instructions.Add(new InsInsertMagic(Table, new Field[]
                {
                    new MagicField("no_ligcde", "", Magic),
                    Entete,
                    ChampNo("no_critmod", No_Critmod),
                    new Field("date_liv", StringSQL.FormatSQLDate(Date_Liv)),
                    new AutoCode("code_ligne", "no_entcde", "", ""),
                    new AutoMulti("ligmulti"),
                }));
            }
            Rendre(Instructions);
            foreach (TDetCde Detail in DetCdes)
                Detail.Ecrire(Instructions, this);
        }

        internal override void Figer()
        {
            base.Figer();
            foreach (TDetCde Detail in DetCdes) Detail.Figer();
        }
    }

    /// <summary>
    /// Un détail de commande (detcde : un article, ses quantités commandée, livrée, annulée et ses prix). Nouveau : INSERT INTO detcde
    /// (l'article est No_Article, ou celui que SetArticle fait créer) ; existant (SetNoInterne) : UPDATE detcde SET qt_cde, qt_ann, prix.
    /// </summary>
    public class TDetCde : ClassWrite
    {
        RArticle _Article;
        LTaxes _Taxes;

        public TDetCde() : base("detcde") { }

        public string No_Article = "";
        public string No_LibTaille = "";
        public string No_LigCde = "";
        public int Qt_Cde;
        public int Qt_Liv;
        public int Qt_Ann;
        /// <summary>La quantité commandée avant la modification.</summary>
        public int QteModif;
        /// <summary>Le prix d'achat avant la modification.</summary>
        public decimal PaModif;
        public decimal PA, PA_HC, PV, PA2, PA_HC2, PV2;
        public TPaMonnaies PaMonnaies;

        public void SetArticle(RArticle Article)
        {
            _Article = Article;
        }

        public void SetTaxes(LTaxes Taxes)
        {
            _Taxes = Taxes;
        }

        internal override void Ecrire(Instructions Instructions, EcritureContexte Contexte)
        {
            Ecrire(Instructions, null);
        }

        internal void Ecrire(Instructions Instructions, TLigCde Ligne)
        {
            if (Ecrit) return;
            Field Article;
            if (!string.IsNullOrEmpty(No_Article) || _Article == null) Article = ChampNo("no_article", No_Article);
            else
            {
                _Article.Ecrire(Instructions, new EcritureContexte());
                Article = _Article.ChampNo();
            }
            List<Field> Champs = new List<Field>
            {
                new Field("qt_cde", Qt_Cde),
                new Field("qt_ann", Qt_Ann),
                new Field("pa", PA),
                new Field("pa_hc", PA_HC),
                new Field("pv", PV),
                new Field("pa2", PA2),
                new Field("pa_hc2", PA_HC2),
                new Field("pv2", PV2),
                new Field("taxe1", _Taxes == null ? decimal.One : _Taxes.Taxe1),
                new Field("taxe2", _Taxes == null ? decimal.One : _Taxes.Taxe2),
            };
            if (ReadOk())
                Instructions.Add(new InsUpdateMagic(Table, Champs, No_Interne));
            else
            {
                Champs.Insert(0, new MagicField("no_detcde", "", Magic));
                Champs.Insert(1, !string.IsNullOrEmpty(No_LigCde) || Ligne == null ? ChampNo("no_ligcde", No_LigCde) : Ligne.ChampNo());
                Champs.Insert(2, Article);
                Champs.Add(new Field("qt_liv", Qt_Liv));
                Instructions.Add(new InsInsertMagic(Table, Champs));
            }
            if (PaMonnaies != null) PaMonnaies.Ecrire(Instructions, Article);
            Rendre(Instructions);
        }

        internal override void Figer()
        {
            base.Figer();
            if (_Article != null) _Article.Figer();
        }
    }
}
