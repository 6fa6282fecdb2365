using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using RepCommon;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace GestionBase.ClassWrite
{
    /// <summary>
    /// Un bon d'entrée de stock (entmvt : réception fournisseur, ajustement, retour) avec ses lignes. Son insertion :
    /// INSERT INTO entmvt (no_entmvt, no_magasin, no_fournisseur, no_collection, libelle, date_ent, flag_type, maj, frais, coef_pa, tag,
    /// code_ent, entmulti) VALUES (nouveau numéro, …, AutoCode code_ent par no_collection, AutoMulti entmulti commun aux en-têtes écrits
    /// ensemble). No_Entcde est la commande reçue : ses lignes la désignent par no_ligcde / no_detcde (entmvt n'a pas de colonne pour elle).
    /// </summary>
    public partial class REntMvt : ClassWrite
    {
        public REntMvt() : base("entmvt")
        {
            No_Collection = No_Fournisseur = No_Magasin = No_Entcde = Libelle = TagMvt = "";
            Coef_Pa = decimal.One;
            Date_Ent = DateTime.Today;
        }

        public decimal Coef_Pa { get; set; }
        public DateTime Date_Ent { get; set; }
        public TypeMvt Flag_Type { get; set; }
        public string No_Collection { get; set; }
        public string No_Fournisseur { get; set; }
        public string No_Magasin { get; set; }
        public string No_Entcde { get; set; }
        public decimal Frais { get; set; }
        public string Libelle { get; set; }
        /// <summary>L'état du bon (colonne maj) : -1 tant qu'il s'écrit, 2 validé.</summary>
        public int MAJ { get; set; }
        /// <summary>L'étiquette du bon (colonne tag).</summary>
        public string TagMvt { get; set; }
        public readonly List<RLigMvt> LigMvts = new List<RLigMvt>();

        internal override void Ecrire(Instructions Instructions, EcritureContexte Contexte)
        {
            if (!Ecrit && !ReadOk())
            {
                Instructions.Add(new InsInsertMagic(Table, new Field[]
                {
                    new MagicField("no_entmvt", "", Magic),
                    ChampNo("no_magasin", No_Magasin),
                    ChampNo("no_fournisseur", No_Fournisseur),
                    ChampNo("no_collection", No_Collection),
                    new Field("libelle", Libelle ?? ""),
                    new Field("date_ent", StringSQL.FormatSQLDate(Date_Ent)),
                    new Field("flag_type", (int)Flag_Type),
                    new Field("maj", MAJ),
                    new Field("frais", Frais),
                    new Field("coef_pa", Coef_Pa),
                    new Field("tag", TagMvt ?? ""),
                    new AutoCode("code_ent", "no_collection", "", ""),
                    Contexte.Multi(Table, "entmulti"),
                    new Field("multi", Multi),
                    new Field("parite", Parite),
                    ChampNo("no_double_monnaie", No_Double_Monnaie),
                }));
            }
            Rendre(Instructions);
            foreach (RLigMvt Ligne in LigMvts)
                Ligne.Ecrire(Instructions, Contexte, this);
        }

        internal override void Figer()
        {
            base.Figer();
            foreach (RLigMvt Ligne in LigMvts) Ligne.Figer();
        }
    }

    /// <summary>Les bons d'entrée écrits ensemble (un par magasin d'un même document) : ils partagent leur numéro entmulti.</summary>
    public partial class REntMvts : TClassWrites<REntMvt>
    {
    }

    /// <summary>
    /// Une ligne d'un bon d'entrée (ligmvt : une variante) avec ses détails par taille. Son insertion : INSERT INTO ligmvt (no_ligmvt,
    /// no_entmvt, no_critmod, no_ligcde, pm, code_ligne, ligmulti) VALUES (nouveau numéro, le bon (No_Entmvt, sinon le numéro donné
    /// à son en-tête dans le même envoi), …, AutoCode code_ligne par no_entmvt, AutoMulti ligmulti).
    /// </summary>
    public partial class RLigMvt : ClassWrite
    {
        public RLigMvt() : base("ligmvt")
        {
            No_Critmod = No_Ligcde = No_Entmvt = "";
        }

        public string No_Critmod { get; set; }
        /// <summary>La ligne de commande reçue ("" : aucune).</summary>
        public string No_Ligcde { get; set; }
        public string No_Entmvt { get; set; }
        /// <summary>Prix moyen : le prix d'achat moyen pondéré de la variante est commun à ses tailles.</summary>
        public bool PM { get; set; }
        public readonly List<RDetMvt> DetMvts = new List<RDetMvt>();

        internal override void Ecrire(Instructions Instructions, EcritureContexte Contexte)
        {
            Ecrire(Instructions, Contexte, null);
        }

        internal void Ecrire(Instructions Instructions, EcritureContexte Contexte, REntMvt EntMvt)
        {
            if (!Ecrit && !ReadOk())
            {
                Field Entete = !string.IsNullOrEmpty(No_Entmvt) || EntMvt == null ? ChampNo("no_entmvt", No_Entmvt) : EntMvt.ChampNo();
                Instructions.Add(new InsInsertMagic(Table, new Field[]
                {
                    new MagicField("no_ligmvt", "", Magic),
                    Entete,
                    ChampNo("no_critmod", No_Critmod),
                    ChampNo("no_ligcde", No_Ligcde),
                    new Field("pm", PM),
                    new AutoCode("code_ligne", "no_entmvt", "", ""),
                    new AutoMulti("ligmulti"),
                }));
            }
            Rendre(Instructions);
            foreach (RDetMvt Detail in DetMvts)
                Detail.Ecrire(Instructions, Contexte, this);
        }

        internal override void Figer()
        {
            base.Figer();
            foreach (RDetMvt Detail in DetMvts) Detail.Figer();
        }
    }

    /// <summary>
    /// Un détail d'une ligne de bon d'entrée (detmvt : une taille, une quantité et ses prix). Son insertion : INSERT INTO detmvt (no_detmvt,
    /// no_ligmvt, no_article, no_detcde, no_libtaille, qt_liv, pa_hc, pa, pv, taxe1, taxe2) ; l'article est No_Article, ou celui que
    /// SetArticle fait créer dans le même envoi quand le magasin n'en a pas ; taxe1/taxe2 (coefficients) viennent de SetTaxes.
    /// </summary>
    public partial class RDetMvt : ClassWrite
    {
        RArticle _Article;
        LTaxes _Taxes;

        public RDetMvt() : base("detmvt")
        {
            No_Article = No_DetCde = No_LibTaille = "";
        }

        public string No_Article { get; set; }
        /// <summary>Le détail de commande reçu ("" : aucun).</summary>
        public string No_DetCde { get; set; }
        public string No_LibTaille { get; set; }
        public decimal PA { get; set; }
        public decimal PA_HC { get; set; }
        public decimal PV { get; set; }
        public int Qt_Liv { get; set; }

        /// <summary>L'article à créer pour ce détail (le magasin n'a pas encore l'article de la variante et de la taille).</summary>
        public void SetArticle(RArticle Article)
        {
            _Article = Article;
        }

        /// <summary>Les taxes du détail (taxe1 et taxe2, en coefficients).</summary>
        public void SetTaxes(LTaxes Taxes)
        {
            _Taxes = Taxes;
        }

        internal override void Ecrire(Instructions Instructions, EcritureContexte Contexte)
        {
            Ecrire(Instructions, Contexte, null);
        }

        internal void Ecrire(Instructions Instructions, EcritureContexte Contexte, RLigMvt Ligne)
        {
            if (Ecrit || ReadOk()) return;
            Field Article;
            if (!string.IsNullOrEmpty(No_Article) || _Article == null) Article = ChampNo("no_article", No_Article);
            else
            {
                _Article.Ecrire(Instructions, Contexte);
                Article = _Article.ChampNo();
            }
            Instructions.Add(new InsInsertMagic(Table, new Field[]
            {
                new MagicField("no_detmvt", "", Magic),
                Ligne == null ? ChampNo("no_ligmvt", "") : Ligne.ChampNo(),
                Article,
                ChampNo("no_detcde", No_DetCde),
                ChampNo("no_libtaille", No_LibTaille),
                new Field("qt_liv", Qt_Liv),
                new Field("pa_hc", PA_HC),
                new Field("pa", PA),
                new Field("pv", PV),
                new Field("taxe1", _Taxes == null ? decimal.One : _Taxes.Taxe1),
                new Field("taxe2", _Taxes == null ? decimal.One : _Taxes.Taxe2),
                new Field("pa2", PA2),
                new Field("pa_hc2", PA_HC2),
                new Field("pv2", PV2),
            }));
            if (PaMonnaies != null) PaMonnaies.Ecrire(Instructions, Article);
            Rendre(Instructions);
        }

        internal override void Figer()
        {
            base.Figer();
            if (_Article != null) _Article.Figer();
        }
    }

    /// <summary>
    /// L'article (le stock d'une variante et d'une taille dans un magasin) à créer s'il manque, avec ses prix d'achat et de vente.
    /// SQL : SELECT no_article FROM article WHERE no_critmod = c AND no_magasin = m AND no_libtaille = t LIMIT 1 ; s'il n'y en a pas,
    /// INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, pa, pa_hc, pva) VALUES (nouveau numéro, …) RETURNING no_article.
    /// </summary>
    public partial class RArticle : ClassWrite
    {
        public RArticle() : base("article")
        {
            No_Critmod = No_LibTaille = No_Magasin = "";
        }

        public string No_Critmod { get; set; }
        public string No_LibTaille { get; set; }
        public string No_Magasin { get; set; }
        public decimal PA { get; set; }
        public decimal PA_HC { get; set; }
        public decimal PVA { get; set; }

        internal override void Ecrire(Instructions Instructions, EcritureContexte Contexte)
        {
            if (Ecrit || ReadOk()) return;
            List<Field> Champs = new List<Field>
            {
                new MagicField("no_article", "", Magic),
                CritModParent ?? ChampNo("no_critmod", No_Critmod),
                ChampNo("no_libtaille", No_LibTaille),
                ChampNo("no_magasin", No_Magasin),
                new Field("pa", PA),
                new Field("pa_hc", PA_HC),
                new Field("pva", PVA),
            };
            if (!PasDeQSM) Champs.Add(new Field("qsm", QSM));
            Instructions.Add(new InsArticleManquant(Champs.ToArray()));
            Rendre(Instructions);
        }

        /// <summary>L'insertion d'un article qui reprend l'article déjà créé pour la même variante, taille et magasin.</summary>
        class InsArticleManquant : InsInsertMagic
        {
            public InsArticleManquant(Field[] Fields) : base("article", (IEnumerable<Field>)Fields) { }

            public override void Executer(Replicateur Replicateur)
            {
                object Existant = Replicateur.Scalar(string.Format("SELECT no_article FROM article WHERE no_critmod = {0} AND no_magasin = {1} AND no_libtaille = {2} LIMIT 1",
                    Fields.ReturnObject("no_critmod").ValeurSQL(Replicateur), Fields.ReturnObject("no_magasin").ValeurSQL(Replicateur), Fields.ReturnObject("no_libtaille").ValeurSQL(Replicateur)));
                if (Existant != null)
                {
                    Replicateur.SetMagic(((MagicField)Fields.ReturnObject("no_article")).MagicID, Existant, Table, "no_article");
                    return;
                }
                base.Executer(Replicateur);
            }
        }
    }

    /// <summary>
    /// Une commande fournisseur (entcde) : son fournisseur et son magasin, et son numéro une fois écrite (ManageReappro l'écrit par
    /// InstructionInsert et lui donne le numéro revenu).
    /// </summary>
    public partial class TEntCde : ClassWrite
    {
        public TEntCde() : base("entcde")
        {
            No_Fournisseur = No_Magasin = "";
        }

        public string No_Fournisseur { get; set; }
        public string No_Magasin { get; set; }

        internal override void Ecrire(Instructions Instructions, EcritureContexte Contexte)
        {
            if (!Ecrit && !ReadOk())
                Instructions.Add(new InsInsertMagic(Table, ChampsEntete(Contexte)));
            Rendre(Instructions);
            foreach (TLigCde Ligne in LigCdes)
                Ligne.Ecrire(Instructions, Contexte, this);
        }
    }

    /// <summary>Les taxes d'un groupe de taxes pour un pays à une date : taxe1 (ordre 1) et taxe2 (ordre 10), en coefficients (1 + taux).</summary>
    public class LTaxes
    {
        public decimal Taxe1 { get; internal set; } = decimal.One;
        public decimal Taxe2 { get; internal set; } = decimal.One;
    }

    /// <summary>Un groupe de taxes (groupe_taxe) lu pour un magasin à une date.</summary>
    public class LGroupe_Taxe
    {
        public readonly string No_Groupe_Taxe;
        public readonly LTaxes Taxes = new LTaxes();

        LGroupe_Taxe(string No_Groupe_Taxe)
        {
            this.No_Groupe_Taxe = No_Groupe_Taxe;
        }

        /// <summary>
        /// Lit par le lecteur (ContexteMetier.SQLReader(Action&lt;SQLDirectReader&gt;)) les taux en vigueur à la date des taxes du groupe
        /// pour le pays du magasin : SELECT t.ordre, tt.taux FROM taxe AS t JOIN tauxtaxe AS tt ON (tt.no_taxe = t.no_taxe AND
        /// tt.quarantaine = 0 AND tt.date_debut &lt;= d AND tt.date_fin &gt;= d) WHERE t.no_groupe_taxe = g AND t.quarantaine = 0 AND
        /// t.no_pays = (SELECT no_pays FROM magasin WHERE no_magasin = m). Une taxe sans taux vaut 0 % (coefficient 1).
        /// </summary>
        public static LGroupe_Taxe CreateOnGroupe_Taxe(string No_Groupe_Taxe, DateTime Date, string No_Magasin, SQLDirectReader Reader)
        {
            LGroupe_Taxe Groupe = new LGroupe_Taxe(No_Groupe_Taxe);
            string Jour = StringSQL.FormatSQLDate(Date);
            IDbCommand Commande = Reader.CreateCommand(string.Format(
                "SELECT t.ordre, tt.taux FROM taxe AS t JOIN tauxtaxe AS tt ON (tt.no_taxe = t.no_taxe AND tt.quarantaine = 0 AND tt.date_debut <= '{0}' AND tt.date_fin >= '{0}') " +
                "WHERE t.no_groupe_taxe = {1} AND t.quarantaine = 0 AND t.no_pays = (SELECT no_pays FROM magasin WHERE no_magasin = {2}) ORDER BY t.ordre, tt.date_debut",
                Jour, new Field("no_groupe_taxe", No_Groupe_Taxe).ValeurSQL(null), new Field("no_magasin", No_Magasin).ValeurSQL(null)));
            try
            {
                using (IDataReader Lecteur = Commande.ExecuteReader())
                    while (Lecteur.Read())
                    {
                        int Ordre = Convert.ToInt32(Lecteur.GetValue(0), CultureInfo.InvariantCulture);
                        decimal Taux = Convert.ToDecimal(Lecteur.GetValue(1), CultureInfo.InvariantCulture);
                        if (Ordre == 1) Groupe.Taxes.Taxe1 = decimal.One + Taux;
                        else if (Ordre == 10) Groupe.Taxes.Taxe2 = decimal.One + Taux;
                    }
            }
            finally
            {
                Reader.CloseCommand(Commande);
                Commande.Dispose();
            }
            return Groupe;
        }
    }
}
