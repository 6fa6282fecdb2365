/*
 * Defines a test business object over an article table, and a plugin that attaches a photo
 * collection to it, for use by the tests. Preparer runs the Schema script on a pooled connection,
 * reloads the pool's schema and the table list, releases the connection, and only then returns a
 * context. The object's table references therefore resolve against the tables just created.
 * MetierArticle builds one root article row whose construction event adds a family row and a stock
 * collection. PluginPhoto adds a photo collection under the same root and records each lifecycle
 * event it receives, in order.
 */
using System.Collections.Generic;
using System.Data;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepMetier;
using TemplateObjet;

namespace Ralrifen.Tests.RepMetier
{
    /// <summary>Objet métier de test : un article (t3_article), sa famille lue (1-1) et ses stocks (1-n).</summary>
    public class MetierArticle : CMetier
    {
        /// <summary>
        /// Drops all four tables first so that each call starts from the same rows. Article 10 has
        /// code A1, family 1 and two stocks. Article 11 has code A2, no family, quarantaine 1 and
        /// one stock. The tests assert against these exact values.
        /// </summary>
        public const string Schema = @"DROP TABLE IF EXISTS t3_photo, t3_stock, t3_article, t3_famille;
CREATE TABLE t3_famille (no_t3_famille bigint PRIMARY KEY, libelle varchar(30));
CREATE TABLE t3_article (no_t3_article bigint PRIMARY KEY, code varchar(10) UNIQUE, libelle varchar(30), prix numeric(10,2),
  no_t3_famille bigint, quarantaine integer NOT NULL DEFAULT 0);
CREATE TABLE t3_stock (no_t3_stock bigint PRIMARY KEY, no_t3_article bigint, magasin varchar(10), qte integer, quarantaine integer NOT NULL DEFAULT 0);
CREATE TABLE t3_photo (no_t3_photo bigint PRIMARY KEY, no_t3_article bigint, nom varchar(20));
INSERT INTO t3_famille VALUES (1, 'Chaussures');
INSERT INTO t3_article VALUES (10, 'A1', 'Botte', 49.90, 1, 0), (11, 'A2', 'Sandale', 19, NULL, 1);
INSERT INTO t3_stock VALUES (20, 10, 'M1', 3, 0), (21, 10, 'M2', 5, 0), (22, 11, 'M1', 1, 0);";

        /// <summary>Crée les tables de test et reconstruit ListeTable comme l'hôte à la connexion originale.</summary>
        public static ContexteMetier Preparer(DbFixture Db)
        {
            // The connection taken here is released in the finally block even when the script
            // throws, so a pool with a small connection limit is not left exhausted.
            IDbConnection c = Db.Pool.GetConnection(new ProgressTraitment());
            try
            {
                using (IDbCommand cmd = c.CreateCommand()) { cmd.CommandText = Schema; cmd.ExecuteNonQuery(); }
                // The schema reload must come after the script so that the new tables appear in
                // BaseSchema, which ListeTable.Charger reads on the next line.
                Db.Pool.ReloadSchema(c);
                ListeTable.Charger(Db.Pool.BaseSchema, c);
            }
            finally { Db.Pool.Delock(c); }
            // The context is built on the same pool, so later loads and saves see the tables the
            // script created.
            return new ContexteMetier(new ProgressTraitment(), Db.Pool);
        }

        /// <summary>
        /// Opened with TypeRW.Lecture, unlike the stock and article references, which use the
        /// default mode.
        /// </summary>
        class RefFamille : TRefTable { public RefFamille() : base("t3_famille", TypeRW.Lecture) { } }
        class RefStock : TRefTable { public RefStock() : base("t3_stock") { } }
        class RefArticle : TRefTable
        {
            public RefArticle() : base("t3_article")
            {
                // Child tables are attached while the article row is being constructed, with that
                // row as parent. TClassTable holds the single family row, and TClassTables holds
                // the stock list, which the Stocks property later finds by table name.
                EvConstruction += (s, e) => { new TClassTable(e.Parent, new RefFamille()); new TClassTables(e.Parent, new RefStock()); };
            }
        }

        public MetierArticle(params PluginMetier[] Plugins) : base(Plugins) { }

        /// <summary>
        /// The root is the first entry of ClassTables, which NewClass fills with exactly one
        /// article row.
        /// </summary>
        public TClassTable Article { get { return ClassTables[0]; } }
        public TClassTables Stocks { get { return Article.GetTables("t3_stock"); } }
        /// <summary>
        /// Write-only switch: setting it to true turns TransactionClient off, which the save test
        /// uses to save outside the context's transaction.
        /// </summary>
        public bool SansTransaction { set { TransactionClient = !value; } }

        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            return new[] { new TClassTable(Parent, new RefArticle(), ContexteCMetier) };
        }

        /// <summary>
        /// The attribute text gives the description for each code that ListCheckData returns. The
        /// tests expect DescriptionError(1) to yield the first entry, prefixed by the class name.
        /// </summary>
        [ErreurAttribut("1 : Le code est obligatoire\n2 : Le prix ne peut pas être négatif")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            List<int> Erreurs = new List<int>();
            // A code that is null, empty or not a string (the as cast yields null) gives error 1.
            if (string.IsNullOrEmpty(Article["code"] as string)) Erreurs.Add(1);
            // The type test skips the check when prix is null or not a decimal, so an unset price
            // is not an error, while -1m gives error 2.
            if (Article["prix"] is decimal && (decimal)Article["prix"] < 0) Erreurs.Add(2);
            return Erreurs;
        }

        /// <summary>Sauvegarde en plusieurs étapes, comme les métiers de 007 : l'objet, puis des instructions bloc par bloc.</summary>
        public void SauvegardeEnBlocs(ContexteMetier Contexte, Instructions Suite, bool Valider)
        {
            // The object's transaction is opened before anything is written, and every path below
            // ends it with Commit or RollBack.
            BeginTransation(Contexte, true, true);
            try
            {
                // The object save and the numbered instruction block both run inside this one
                // transaction, so with Valider false the tests see neither the new article nor the
                // price change.
                BlockSauvegarde();
                SauvegardeParBlock(1, Suite);
                if (Valider) Commit(); else RollBack();
            }
            catch { RollBack(); throw; }
        }

        public void ChargerPartiel(ContexteMetier Contexte, params ChampWhere[] Wheres) { LoadPartiel(Contexte, null, Wheres); }

        protected override void _LoadPartiel(ContexteMetier Contexte, object Data, params ChampWhere[] ChampWheres)
        {
            // Stock reading is switched off before the read, so a partial load fills only the
            // article and its joined family, and the test expects an empty stock list afterwards.
            Stocks.LectureOFF();
            Article.Read(Contexte, ChampWheres);
        }

        /// <summary>
        /// Static wrappers give the tests access to the protected mass-delete helpers and the
        /// deletion check.
        /// </summary>
        public static void SupprimerMasse(ContexteMetier C, string Query, string Table) { DeleteMasseSQL(C, Query, Table); }
        public static void SupprimerMasse(ContexteMetier C, string Query, string Table, string Condition, string Champ1, string Champ2) { DeleteMasseSQL(C, Query, Table, Condition, Champ1, Champ2); }
        public static void Supprimer(ContexteMetier C, string Table, long No) { DeleteMasseSQL(C, Table, No); }
        public static bool EstSupprime(ContexteMetier C, string Table, long No) { return IsDeleteMasseSQL(C, Table, No); }
    }

    /// <summary>Plugin de test : ajoute les photos (t3_photo) à l'article et note les événements reçus.</summary>
    public class PluginPhoto : PluginMetier
    {
        /// <summary>
        /// Events are appended in the order the host raises them, and the tests compare the whole
        /// list.
        /// </summary>
        public readonly List<string> Evenements = new List<string>();
        readonly TablePhoto _Table = new TablePhoto();

        class RefPhoto : TRefTable { public RefPhoto() : base("t3_photo") { } }
        class TablePhoto : TPluginTable
        {
            /// <summary>
            /// Runs when the article row is built and adds a photo collection under it, in the same
            /// way RefArticle adds stocks.
            /// </summary>
            public override void EvConstruction(object sender, TRefTable.EventArgsConstruction e) { new TClassTables(e.Parent, new RefPhoto()); }
        }

        /// <summary>
        /// The plugin attaches to its target by the table name t3_article.
        /// </summary>
        public PluginPhoto() : base("t3_article")
        {
            EvInitialisation += (s, e) => Evenements.Add("Initialisation");
            EvClone += (s, e) => Evenements.Add("Clone");
            EvAvantLoad += (s, e) => Evenements.Add("AvantLoad");
            EvApresLoad += (s, e) => Evenements.Add("ApresLoad");
            EvAvantSauvegarde += (s, e) => Evenements.Add("AvantSauvegarde");
            EvApresSauvegarde += (s, e) => Evenements.Add("ApresSauvegarde");
        }

        protected override TPluginTable PluginTable { get { return _Table; } }
    }
}
