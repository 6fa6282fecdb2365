/*
 * Exercises the article business object against a real database: loads with joins and ordered
 * collections, in-memory change tracking, validation, saves with generated numbers, block saves
 * and context transactions, plugins, mass deletion and quarantine, partial loads and replicator
 * rules. Each test instance gets its context from Preparer, which recreates the tables and seed
 * rows, so every test starts from two articles and three stocks. The db collection keeps these
 * classes from running in parallel over the shared DbFixture pool, since they rewrite the same
 * tables and assert exact counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IOLicence;
using logger;
using RepCommon;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using RepMetier;
using RepMetier.MsgLog;
using TemplateObjet;
using Xunit;

namespace Ralrifen.Tests.RepMetier
{
    [Collection("db")]
    public class MetierTests
    {
        readonly DbFixture _Db;
        readonly ContexteMetier _Ctx;

        public MetierTests(DbFixture db)
        {
            _Db = db;
            // xUnit creates a new instance for each test, so the schema script resets the data
            // before every test.
            _Ctx = MetierArticle.Preparer(db);
        }

        /// <summary>
        /// Returns the value in the first column of the first row as the driver types it. That is
        /// why the assertions use long for count(*) and int for integer columns.
        /// </summary>
        object Sql(string query) { return _Ctx.SQLReader(query); }

        /// <summary>
        /// Builds an unsaved article with the given code, family 1 and one stock in store M1.
        /// Because prix stays null, this passes ListCheckData.
        /// </summary>
        MetierArticle Nouveau(string code, params PluginMetier[] plugins)
        {
            MetierArticle m = new MetierArticle(plugins);
            m.Article["code"] = code;
            m.Article["no_t3_famille"] = 1L;
            m.Stocks.AddNewClassTable()["magasin"] = "M1";
            return m;
        }

        [Fact]
        public void LoadReadsJoinsAndCollectionsAndNotifiesPlugins()
        {
            PluginPhoto plugin = new PluginPhoto();
            MetierArticle m = new MetierArticle(plugin);
            // The stock ChampWhere has an empty condition and only an ORDER BY, so both stocks of
            // article 10 come back in the order M2, M1.
            m.Load(_Ctx, new ChampWhere("t3_article", "t3_article.code = 'A1'"), new ChampWhere("t3_stock", "", "t3_stock.magasin DESC"));

            Assert.Equal(CMetier.SqlPCState.Lue, m.ReadStatus);
            Assert.Equal("Botte", m.Article["libelle"]);
            Assert.Equal(49.90m, m.Article["prix"]);
            Assert.Equal("Chaussures", m.Article.GetTable("t3_famille")["libelle"]);
            Assert.Equal(new[] { "M2", "M1" }, m.Stocks.Select(s => (string)s["magasin"]));
            // No save or clone has happened yet, so the plugin has seen only initialisation and
            // one load.
            Assert.Equal(new[] { "Initialisation", "AvantLoad", "ApresLoad" }, plugin.Evenements);
            Assert.False(m.IsModification());

            // NewMetier resets the object so that it can be reused for the second load, which is
            // by number.
            m.NewMetier();
            m.Load(_Ctx, 11L);
            Assert.Equal("Sandale", m.Article["libelle"]);
            Assert.True(m.Article.GetTable("t3_famille").IsCreation); // LEFT JOIN sans famille
            Assert.Equal(22L, m.Stocks.Single()["no_t3_stock"]);

            // A ChampWhere on an unknown table raises an error that names the table, and the read
            // status falls back to NonLue.
            UEG_Exception e = Assert.Throws<UEG_Exception>(() => m.Load(_Ctx, new ChampWhere("inconnu", "1 = 1")));
            Assert.Contains("inconnu", e.Message);
            Assert.Equal(CMetier.SqlPCState.NonLue, m.ReadStatus);
        }

        [Fact]
        public void EditInMemoryTracksChanges()
        {
            MetierArticle m = new MetierArticle();
            Assert.True(m.IsCreation());
            m.Load(_Ctx, 10L);
            Assert.False(m.IsCreation());
            // Field access ignores case, so writing Libelle changes libelle.
            m.Article["Libelle"] = "Botte haute"; // nom de champ en casse mixte
            Assert.Equal("Botte haute", m.Article["libelle"]);
            Assert.Equal("Botte", m.Article.GetOldValue("libelle"));
            Assert.True(m.IsModification() && m.IsChanged());
            Assert.Equal(new[] { "libelle" }, m.Article.GetModifiedFields());
            // Writing the old value back clears the change, so IsChanged follows values rather
            // than writes.
            m.Article["libelle"] = "Botte";
            Assert.False(m.IsChanged());

            TClassTable s = m.Stocks[0];
            // Deleting a saved stock only marks it: quarantaine becomes 1 and A_Supprimer is set.
            // The row stays in the list but drops out of A_Afficher.
            m.Stocks.Delete(s.MagicNumber);
            Assert.Equal(1, s["quarantaine"]);
            Assert.True(s.A_Supprimer && m.IsModification());
            List<TClassTable> visibles = new List<TClassTable>();
            foreach (TClassTable v in m.Stocks.A_Afficher) visibles.Add(v);
            Assert.Same(m.Stocks[1], visibles.Single()); // (TClassTable s'énumère : pas d'Assert.Equal sur ses listes)
            // Restore removes the mark, and the object no longer counts as modified.
            m.Stocks.Restore(s.MagicNumber);
            Assert.False(s.A_Supprimer || m.IsModification());

            TClassTable n = m.Stocks.AddNewClassTable();
            Assert.True(n.IsCreation);
            Assert.Equal(10L, n["no_t3_article"]); // partage le numéro de l'article
            m.Stocks.Delete(n.MagicNumber); // jamais sauvée : retirée
            // Two rows remain, which shows that the never-saved row was removed outright rather
            // than marked.
            Assert.Equal(2, m.Stocks.Count);

            // CloneNew keeps the field values but clears the generated numbers of the article and
            // its stocks, so the copy saves as a new article.
            m.CloneNew();
            Assert.True(m.IsCreation() && m.IsClone);
            Assert.Null(m.Article["no_t3_article"]);
            Assert.Null(m.Stocks[0]["no_t3_stock"]);
            Assert.Equal("Botte", m.Article["libelle"]);
        }

        [Fact]
        public void InvalidDataIsRefusedWithItsDescription()
        {
            MetierArticle m = new MetierArticle();
            // The code is unset and the price is negative, so both rules fail, giving errors 1 and
            // 2 in that order.
            m.Article["prix"] = -1m;
            List<int> erreurs;
            Assert.False(m.CheckData(_Ctx, out erreurs));
            Assert.Equal(new[] { 1, 2 }, erreurs);
            Assert.Equal("MetierArticle : 1 Le code est obligatoire", m.DescriptionError(1));

            // Sauvegarde runs the same checks and throws with the descriptions, and the article
            // count stays at the two seed rows.
            UEG_Exception e = Assert.Throws<UEG_Exception>(() => m.Sauvegarde(_Ctx));
            Assert.Equal(16777379u, e.UError.IdErr);
            Assert.Contains("Le prix ne peut pas être négatif", e.Message);
            Assert.Equal(2L, Sql("SELECT count(*) FROM t3_article"));
            // A handler that sets ForceValidation makes CheckData return true despite the errors.
            Assert.True(m.CheckData(_Ctx, (s, a) => a.ForceValidation = true));
        }

        [Fact]
        public void SaveInsertsUpdatesQuarantinesAndWritesIdsBack()
        {
            MetierArticle m = Nouveau("A3");
            m.Article["prix"] = 59.5m;
            TClassTable s2 = m.Stocks.AddNewClassTable();
            s2["magasin"] = "M2";
            s2["qte"] = 4;
            // After the save, the generated article number is copied into each stock row, as the
            // next assertions check.
            m.Sauvegarde(_Ctx, true);

            long no = (long)m.Article["no_t3_article"];
            Assert.False(m.IsModification());
            Assert.Equal(no, s2["no_t3_article"]);
            Assert.Equal(2L, Sql("SELECT count(*) FROM t3_stock WHERE no_t3_article = " + no));

            MetierArticle lu = new MetierArticle();
            lu.Load(_Ctx, no);
            Assert.Equal(59.5m, lu.Article["prix"]);
            Assert.Equal("Chaussures", lu.Article.GetTable("t3_famille")["libelle"]);
            Assert.Equal(4, lu.Stocks.GetNo((long)s2["no_t3_stock"])["qte"]);

            // Sans transaction du contexte : chaque envoi est validé, les numéros reviennent au Commit de l'objet.
            lu.SansTransaction = true;
            lu.Article["prix"] = 55m;
            TClassTable ancien = lu.Stocks.GetNo((long)s2["no_t3_stock"]);
            // Deleting a saved stock and then saving marks that row's quarantaine as 1 in the
            // table instead of removing it.
            lu.Stocks.Delete(ancien.MagicNumber);
            TClassTable s3 = lu.Stocks.AddNewClassTable();
            s3["magasin"] = "M3";
            lu.Sauvegarde(_Ctx, true);
            Assert.Equal(55m, Sql("SELECT prix FROM t3_article WHERE no_t3_article = " + no));
            Assert.Equal(1, Sql("SELECT quarantaine FROM t3_stock WHERE no_t3_stock = " + s2["no_t3_stock"]));
            Assert.Equal("M3", Sql("SELECT magasin FROM t3_stock WHERE no_t3_stock = " + s3["no_t3_stock"]));
        }

        class ContexteNur : ContexteMetier
        {
            public ContexteNur(ISqlConnectionsPool pool) : base(new ProgressTraitment(), pool) { }
            /// <summary>
            /// Forces the node number to 5 for the id-generation test.
            /// </summary>
            public override int NUR { get { return 5; } }
        }

        [Fact]
        public void GeneratedIdsCarryTheNodeNumber()
        {
            MetierArticle m = Nouveau("A9");
            m.Sauvegarde(new ContexteNur(_Db.Pool), true);
            // Masking with 16383 keeps the low 14 bits of the generated number, which must equal
            // the NUR of 5, for the article and for its stock.
            Assert.Equal(5L, (long)m.Article["no_t3_article"] & 16383);
            Assert.Equal(5L, (long)m.Stocks[0]["no_t3_stock"] & 16383);
        }

        [Fact]
        public void SaveInBlocksCommitsOrRollsBackAsOne()
        {
            MetierArticle m = Nouveau("A4");
            Instructions suite = new Instructions
            {
                new InsUpdateConditionMagic("t3_article", new Field[] { new NumField("prix", "1") }, "code = {0}", new Field[] { new Field("code", "A1") }, true),
                new InstructionQuarantaine("t3_article", "10", TypeQuarantaine.Quarantaine),
            };
            // With Valider false, the object and both instructions roll back together. There are
            // still two articles, article 10 keeps the price 49.90, and the object is back in
            // creation state.
            m.SauvegardeEnBlocs(_Ctx, suite, false);
            Assert.Equal(2L, Sql("SELECT count(*) FROM t3_article"));
            Assert.Equal(49.90m, Sql("SELECT prix FROM t3_article WHERE no_t3_article = 10"));
            Assert.True(m.IsCreation());

            // The same Instructions are sent again. With Valider true, the update by code A1 sets
            // the price to 1, and the quarantine instruction marks article 10.
            m.SauvegardeEnBlocs(_Ctx, suite, true);
            Assert.Equal(m.Article["no_t3_article"], Sql("SELECT no_t3_article FROM t3_article WHERE code = 'A4'"));
            Assert.Equal(1m, Sql("SELECT prix FROM t3_article WHERE no_t3_article = 10"));
            Assert.Equal(1, Sql("SELECT quarantaine FROM t3_article WHERE no_t3_article = 10"));

            // Dans une transaction du contexte : tout est annulé (RollBack peut être appelé deux fois), ou validé au dernier Commit.
            _Ctx.Transaction(true);
            MetierArticle a5 = Nouveau("A5");
            a5.Sauvegarde(_Ctx, true);
            _Ctx.RollBack();
            _Ctx.RollBack();
            Assert.Equal(0L, Sql("SELECT count(*) FROM t3_article WHERE code = 'A5'"));
            _Ctx.Transaction(true);
            a5.Sauvegarde(_Ctx, true);
            // Inside a context transaction, the saved number is not written back yet. It appears
            // only after the context's Commit.
            Assert.Null(a5.Article["no_t3_article"]);
            _Ctx.Commit();
            Assert.Equal(a5.Article["no_t3_article"], Sql("SELECT no_t3_article FROM t3_article WHERE code = 'A5'"));
        }

        [Fact]
        public void PluginAddsChildTablesAndReceivesEvents()
        {
            PluginPhoto p = new PluginPhoto();
            MetierArticle m = Nouveau("A6", p);
            m.Article.GetTables("t3_photo").AddNewClassTable()["nom"] = "face.jpg";
            m.Sauvegarde(_Ctx, true);
            m.CloneNew();
            // There is no load event, since this object was never loaded. The list holds one
            // initialisation, the save pair and the clone.
            Assert.Equal(new[] { "Initialisation", "AvantSauvegarde", "ApresSauvegarde", "Clone" }, p.Evenements);

            // A new PluginPhoto is needed so that the photo collection exists and is read back
            // with the article.
            MetierArticle lu = new MetierArticle(new PluginPhoto());
            lu.Load(_Ctx, new ChampWhere("t3_article", "t3_article.code = 'A6'"));
            Assert.Equal("face.jpg", lu.Article.GetTables("t3_photo").Single()["nom"]);
        }

        [Fact]
        public void MassDeleteAndQuarantine()
        {
            // Article 11 is seeded with quarantaine 1, so it already counts as deleted, while
            // article 10 does not.
            Assert.True(MetierArticle.EstSupprime(_Ctx, "t3_article", 11));
            Assert.False(MetierArticle.EstSupprime(_Ctx, "t3_article", 10));
            // The first form deletes by numbers taken from a query. The second fills {0} and {1}
            // in the condition from the named columns of each row the query returns. Afterwards no
            // stocks remain, and only article 10 is left.
            MetierArticle.SupprimerMasse(_Ctx, "SELECT no_t3_stock FROM t3_stock WHERE no_t3_article = 10", "t3_stock");
            MetierArticle.SupprimerMasse(_Ctx, "SELECT no_t3_article, magasin FROM t3_stock", "t3_stock", "no_t3_article = {0} AND magasin = {1}", "no_t3_article", "magasin");
            MetierArticle.Supprimer(_Ctx, "t3_article", 11);
            Assert.Equal(0L, Sql("SELECT count(*) FROM t3_stock"));
            Assert.Equal(10L, Sql("SELECT no_t3_article FROM t3_article"));

            // A delete instruction of type Quarantaine, sent straight to the replicator, makes
            // article 10 count as deleted.
            _Ctx.SendToReplicateur(new MetierArticle().InstructionDelete("10", TypeQuarantaine.Quarantaine), RepPriorities.Reception);
            Assert.True(MetierArticle.EstSupprime(_Ctx, "t3_article", 10));
        }

        [Fact]
        public void PartialLoadRowAccessAndRightsLog()
        {
            MetierArticle m = new MetierArticle();
            // ChargerPartiel goes through LoadPartiel into _LoadPartiel, so the stocks stay
            // unread.
            m.ChargerPartiel(_Ctx, new ChampWhere("t3_article", "t3_article.no_t3_article = 10"));
            Assert.Equal("Botte", m.Article["libelle"]);
            Assert.Equal(0, m.Stocks.Count);
            // Adding a condition on t3_stock makes the partial load throw, and the read status
            // returns to NonLue.
            Assert.Throws<UEG_Exception>(() => m.ChargerPartiel(_Ctx, new ChampWhere("t3_article", "t3_article.no_t3_article = 10"), new ChampWhere("t3_stock", "qte > 0")));
            Assert.Equal(CMetier.SqlPCState.NonLue, m.ReadStatus);

            // AutoMetierData reads joined fields by table-qualified name and plain fields by name,
            // and two instances built from the same row compare equal.
            AutoMetierData d = new AutoMetierData(m.Article);
            Assert.Equal("Botte", d.GetElement("Libellé", "t3_article.libelle"));
            Assert.Equal("Chaussures", d.GetElement("Famille", "t3_famille.libelle"));
            Assert.Equal(49.90m, d.GetChamp("prix"));
            Assert.Equal(new AutoMetierData(m.Article), d);

            // The log output is swapped for a StringWriter and restored in finally, so the rest of
            // the run keeps its normal output.
            TextWriter sortie = ULog.Sortie;
            StringWriter w = new StringWriter();
            ULog.Sortie = w;
            try { new UMsgLogCSTRights(ULog.AppLog.OpenLog("Droits"), "dupont", CSTRights.None, "7").InsertLog(); }
            finally { ULog.Sortie = sortie; }
            Assert.Contains("[Droits]  dupont 7 ", w.ToString());
        }

        [Fact]
        public void ReplicatorRules()
        {
            // Insertion ou mise à jour selon la contrainte UNIQUE (code) : le numéro existant revient pour le numéro magique.
            NoReturns r = _Ctx.SendToReplicateur(new Instructions { new InstInsertToUpdateMagic("t3_article",
                new Field[] { new MagicField("no_t3_article", "", MagicNumber.CreateMagic().Magic), new Field("code", "A1"), new Field("libelle", "Botte d'été") }) });
            // The insert hit the UNIQUE code A1, so it became an update of article 10, and that
            // number comes back for the magic number.
            Assert.Equal("10", r.ReturnNo_Interne("t3_article"));
            Assert.Equal("Botte d'été", Sql("SELECT libelle FROM t3_article WHERE no_t3_article = 10"));

            // Une suppression qui ne touche rien est une erreur, sauf Erreur = false ; l'envoi en erreur est annulé en entier.
            InstructionDelete absent = new InstructionDelete("t3_article", "999");
            // The quarantine instruction succeeds, but the delete of 999 touches no row, so the
            // whole send fails and quarantine stays 0.
            Assert.Throws<UEG_Exception>(() => _Ctx.SendToReplicateur(new Instructions { new InstructionQuarantaine("t3_article", "10", TypeQuarantaine.Quarantaine), absent }));
            Assert.Equal(0, Sql("SELECT quarantaine FROM t3_article WHERE no_t3_article = 10"));
            // With Erreur set to false, the same delete of a missing row is accepted.
            absent.Erreur = false;
            _Ctx.SendToReplicateur(absent);

            // Un numéro magique que personne n'a donné est refusé.
            Assert.Throws<UEG_Exception>(() => _Ctx.SendToReplicateur(new InsUpdateMagic("t3_article", new Fields { new Field("libelle", "x") }, MagicNumber.CreateMagic())));
        }
    }
}
