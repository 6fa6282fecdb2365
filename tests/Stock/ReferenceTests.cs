/*
 * Exercises the stock reference data against a shared database: stores, store groups, size grids,
 * tax groups, top sales and profile-group membership. The constructor starts a replication daemon
 * and borrows one pooled connection. It then deletes leftovers from earlier runs: stores of the
 * test company, rows labelled 't5…' and compositions of the test profile. It also seeds the
 * company, currency, profile and two rights groups with ON CONFLICT DO NOTHING, so reruns keep
 * them. Each test builds business objects through contexts on that single connection and checks
 * them after a reload, or by raw SQL. Dispose removes the test stores and returns the connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using logger;
using norteRo.Metier.Autre;
using norteRo.Metier.BaseSetup;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using RepMetier;
using TemplateObjet;
using Xunit;

namespace Ralrifen.Tests.Stock
{
    /// <summary>Les données de référence de la gestion de stock (007) : magasins, groupes, grilles de tailles, TVA, top des ventes, groupes de profils.</summary>
    [Collection("db")]
    public class ReferenceTests : IDisposable
    {
        /// <summary>
        /// Fixed keys shared by the setup SQL and the assertions; France is only referenced here,
        /// never inserted, while the other five are seeded by the constructor.
        /// </summary>
        const long France = 1949696, Societe = 5000001, Monnaie = 5000002, Profil = 5000003, Droits = 5000004, Diffusion = 5000005;

        readonly DbFixture _Db;
        /// <summary>
        /// The daemon supplies the environment for every context built by Ctx.
        /// </summary>
        readonly ReplicationDaemon _Daemon;
        /// <summary>
        /// One connection serves both raw SQL and every business context, so both see the same
        /// session.
        /// </summary>
        readonly IDbConnection _Conn;

        public ReferenceTests(DbFixture db)
        {
            _Db = db;
            _Daemon = Hote.DemarrerServeur(db.Pool, new ProgressTraitment());
            _Conn = db.Pool.GetConnection(new ProgressTraitment());
            // Taxes are deleted before their groups because the subquery finds them through the
            // group label, which would be gone if the groups went first.
            Sql("DELETE FROM magasin WHERE no_societe = " + Societe + "; DELETE FROM groupe_magasins WHERE libelle LIKE 't5%'; DELETE FROM grille_taille WHERE libelle LIKE 't5%';" +
                "DELETE FROM taxe WHERE no_groupe_taxe IN (SELECT no_groupe_taxe FROM groupe_taxe WHERE libelle LIKE 't5%'); DELETE FROM groupe_taxe WHERE libelle LIKE 't5%';" +
                "DELETE FROM groupe_profils_composition WHERE no_profil = " + Profil + ";" +
                "INSERT INTO societe (no_societe, nom, no_pays) VALUES (" + Societe + ", 't5 sa', " + France + ") ON CONFLICT DO NOTHING;" +
                "INSERT INTO monnaies (no_monnaies, libelle, symbole) VALUES (" + Monnaie + ", 'euro', 'E') ON CONFLICT DO NOTHING;" +
                "INSERT INTO profil (no_profil, nom) VALUES (" + Profil + ", 't5') ON CONFLICT DO NOTHING;" +
                "INSERT INTO groupe_profils (no_groupe_profils, groupname, rights) VALUES (" + Droits + ", 'caisse', 'X;Y'), (" + Diffusion + ", 'news', '*') ON CONFLICT DO NOTHING;");
        }

        public void Dispose()
        {
            // Only stores are removed here; the other seeded rows stay, and the next constructor
            // cleans or reuses them.
            Sql("DELETE FROM magasin WHERE no_societe = " + Societe);
            // Returns the connection to the pool, so nothing may use _Conn after this.
            _Db.Pool.Delock(_Conn);
        }

        /// <summary>
        /// A fresh context per call, always on the shared connection and the daemon's environment.
        /// </summary>
        ContexteReplicateur Ctx() { return new ContexteReplicateur(new ProgressTraitment(), _Daemon.CreateEnvironment(), _Conn); }

        /// <summary>
        /// The command text may hold several statements separated by semicolons, and no result is
        /// read.
        /// </summary>
        void Sql(string sql) { using (IDbCommand cmd = _Conn.CreateCommand()) { cmd.CommandText = sql; cmd.ExecuteNonQuery(); } }

        object Scalar(string sql) { return Ctx().SQLReader(sql); }

        /// <summary>
        /// Name and address are given with mixed case and padding so that the reload assertions can
        /// check normalisation: "T5 Lyon" comes back as "t5 lyon", and " 1 rue X " as "1 rue X".
        /// </summary>
        MetierMagasin NouveauMagasin(ContexteMetier ctx, string nom)
        {
            MetierMagasin m = MetierMagasin.CreateMetierMagasin(ctx);
            m.SetMagasinNom(nom); m.SetMagasinVille("LYON"); m.SetMagasinAdresse1(" 1 rue X ");
            m.SetMagasinNoPays(France); m.SetMagasinNoMonnaies(Monnaie); m.SetMagasinNoSociete(Societe); m.SetMagasinNoMagasinDepot(null);
            m.SetMagasinJourOuverture(FormatDate.JourBase.Lundi | FormatDate.JourBase.Samedi);
            return m;
        }

        [Fact]
        public void MagasinCreeEstChargeAvecSaSocieteEtSonCloneEnPrendLeCodeSuivantSansAdresse()
        {
            ContexteReplicateur ctx = Ctx();
            MetierMagasin m = NouveauMagasin(ctx, "T5 Lyon");
            short code = m.GetMagasinCodeMagasin();
            // The code is assigned at creation, before saving: one more than the highest existing
            // code, or 1 on an empty table because COALESCE turns NULL into 0.
            Assert.Equal(Convert.ToInt16(Scalar("SELECT COALESCE(MAX(code_magasin), 0) FROM magasin")) + 1, code);
            m.Sauvegarde(ctx, true);

            MetierMagasin l = MetierMagasin.LoadFromMagasin(ctx, m.RetourRef());
            Assert.Equal("t5 lyon", l.GetMagasinNom());
            Assert.Equal("lyon", l.GetMagasinVille());
            Assert.Equal("1 rue X", l.GetMagasinAdresse1());
            Assert.Equal("t5 sa", l.GetMagasinSociete());
            Assert.Equal(FormatDate.JourBase.Lundi | FormatDate.JourBase.Samedi, l.GetMagasinJourOuverture());
            // A saved store carries a non-zero revision number.
            Assert.NotEqual(0L, l.GetMagasinNoRevEntiter());

            MetierMagasin c = MetierMagasin.CloneFromMagasin(ctx, m.RetourRef());
            c.SetMagasinNom("T5 Lyon 2");
            c.Sauvegarde(ctx, true);
            MetierMagasin l2 = MetierMagasin.LoadFromMagasin(ctx, c.RetourRef());
            Assert.NotEqual(m.RetourRef(), c.RetourRef());
            // The clone takes the next code after the original (e.g. 79 then 80), keeps the
            // company and drops the first address line.
            Assert.Equal(code + 1, l2.GetMagasinCodeMagasin());
            Assert.Equal("", l2.GetMagasinAdresse1());
            Assert.Equal(Societe, l2.GetMagasinNoSociete());
        }

        [Fact]
        public void LeControleDuMagasinSignaleNomIdentifiantsNulsEtDepotSurLuiMeme()
        {
            ContexteReplicateur ctx = Ctx();
            MetierMagasin m = NouveauMagasin(ctx, "");
            // Zero identifiers plus an empty name must yield exactly the codes 1, 3, 4, 5, 6 in
            // this order; code 7 is absent because a zero depot is not the store itself.
            m.SetMagasinNoMonnaies(0); m.SetMagasinNoPays(0); m.SetMagasinNoSociete(0L); m.SetMagasinNoMagasinDepot(0L);
            List<int> erreurs;
            Assert.False(m.CheckData(ctx, out erreurs));
            Assert.Equal(new[] { 1, 3, 4, 5, 6 }, erreurs);

            MetierMagasin v = NouveauMagasin(ctx, "T5 Dépôt");
            v.Sauvegarde(ctx, true);
            MetierMagasin l = MetierMagasin.LoadFromMagasin(ctx, v.RetourRef());
            // Pointing the depot at the store's own number yields code 7 alone.
            l.SetMagasinNoMagasinDepot(l.GetMagasinNoMagasin());
            Assert.False(l.CheckData(ctx, out erreurs));
            Assert.Equal(new[] { 7 }, erreurs);
            // A store code of 10001 is out of range and throws at once, before any check.
            Assert.Throws<UEG_Exception>(() => l.SetMagasinCodeMagasin(10001));
        }

        [Fact]
        public void LeJourOuvertSuivantCompteLesJoursOuvertsEtPasseLeDernier()
        {
            // With no open day, the count simply adds calendar days; only dates are compared.
            DateTime jamais = MetierMagasin.NextOpenDay(FormatDate.JourBase.Vide, 3);
            Assert.Equal(DateTime.Now.AddDays(3).Date, jamais.Date);

            DateTime lundi = MetierMagasin.NextOpenDay(FormatDate.JourBase.Lundi, 2);
            Assert.Equal(DayOfWeek.Tuesday, lundi.DayOfWeek);
            // Counts the Mondays from today inclusive up to the result exclusive. From a
            // Wednesday, the Mondays fall 5 and 12 days ahead and the result is the Tuesday 13
            // days ahead, so the count is 2.
            int lundis = Enumerable.Range(0, (lundi.Date - DateTime.Today).Days).Count(i => DateTime.Today.AddDays(i).DayOfWeek == DayOfWeek.Monday);
            Assert.Equal(2, lundis);
        }

        [Fact]
        public void UnGroupeDeMagasinsGardeLesMagasinsDonnesEtRetireLesAutres()
        {
            ContexteReplicateur ctx = Ctx();
            MetierMagasin a = NouveauMagasin(ctx, "T5 A"); a.Sauvegarde(ctx, true);
            MetierMagasin b = NouveauMagasin(ctx, "T5 B"); b.Sauvegarde(ctx, true);
            long na = Convert.ToInt64(a.RetourRef()), nb = Convert.ToInt64(b.RetourRef());

            MetierGroupeMagasins g = new MetierGroupeMagasins();
            List<int> erreurs;
            // An empty group reports codes 1 and 2.
            Assert.False(g.CheckData(ctx, out erreurs));
            Assert.Equal(new[] { 1, 2 }, erreurs);
            g.SetGroupeMagasinsLibelle("T5 Rhône");
            g.SetMagasin(new List<long> { na, nb });
            g.Sauvegarde(ctx, true);

            MetierGroupeMagasins l = MetierGroupeMagasins.LoadFromGroupeMagasins(ctx, g.RetourRef());
            Assert.Equal("t5 rhône", l.GetGroupeMagasinsLibelle());
            // Order is ignored because the load order of member stores is not fixed.
            Assert.Equal(new[] { na, nb }.OrderBy(x => x), l.GetMagasin().OrderBy(x => x));
            // The string overload replaces the whole membership, so saving drops store a.
            l.SetMagasin(new List<string> { nb.ToString() });
            l.Sauvegarde(ctx, true);
            Assert.Equal(new[] { nb }, MetierGroupeMagasins.LoadFromGroupeMagasins(ctx, g.RetourRef()).GetMagasin());
        }

        [Fact]
        public void CompleterUneGrilleAjouteLesTaillesManquantesAuxPlacesLibresPuisDeborde()
        {
            ContexteReplicateur ctx = Ctx();
            MetierGrilleTaille g = new MetierGrilleTaille(ctx.UserParams);
            g.SetGrilleTailleLibelle("T5 Pointures");
            g.AddLibTaille("38", 1);
            g.AddLibTaille(".", 2);
            g.Sauvegarde(ctx, true);
            g = MetierGrilleTaille.LoadFromGrilleTaille(ctx, g.RetourRef());
            // " 38" is trimmed and matches the existing size, so it is skipped; "39" and "40" take
            // the free places 3 and 4.
            g.CompleteGrille(ctx, new List<string> { " 38", "39", "40" });
            g.Sauvegarde(ctx, true);

            MetierGrilleTaille l = MetierGrilleTaille.LoadFromGrilleTaille(ctx, g.RetourRef());
            // Empty labels are free places and are left out of the comparison.
            Assert.Equal("1:38 2:. 3:39 4:40", string.Join(" ", l.GetLibTailles().Where(t => t.Libelle != "").Select(t => t.Ordre + ":" + t.Libelle)));

            int max = ctx.UserParams.LocalComportement.NombreMaxTaille;
            MetierGrilleTaille vide = new MetierGrilleTaille(ctx.UserParams);
            // A size order must lie between 1 and NombreMaxTaille; both bounds are checked when
            // the order is set.
            Assert.Throws<UEG_Exception>(() => vide.SetLibTailleOrdre(vide.AddLibTaille(), max + 1));
            Assert.Throws<UEG_Exception>(() => vide.SetLibTailleOrdre(vide.AddLibTaille(), 0));
            // Places 5..max (max−4 of them) are filled before place 2, whose "." counts as free.
            // With max 20, the labels t0..t16 fill places 5..20 with t0..t15, and t16 lands on
            // place 2. The grid is then full, so "48" throws.
            l.CompleteGrille(ctx, Enumerable.Range(0, max - 3).Select(i => "t" + i).ToList());
            Assert.Equal("t" + (max - 4), l.GetLibTailles().Single(t => t.Ordre == 2).Libelle);
            Assert.Throws<UEG_Exception>(() => l.CompleteGrille(ctx, new List<string> { "48" }));
        }

        [Fact]
        public void LaTvaSeCalculeAuTauxEnVigueurALaDateEtSelonLOrdreDeLaTaxe()
        {
            ContexteReplicateur ctx = Ctx();
            MetierGroupeTaxe t = new MetierGroupeTaxe();
            List<int> erreurs;
            Assert.False(t.CheckData(ctx, out erreurs));
            // An empty tax group reports codes 1 and 4.
            Assert.Equal(new[] { 1, 4 }, erreurs);
            t.SetGroupeTaxeLibelle("T5 Normale"); t.SetGroupeTaxeCodeTVA(1);
            var tva = t.AddTaxe(France, TypeTaxe.Nouvelle);
            t.SetTauxTaxeTaux(tva, t.AddTauxTaxe(tva, new DateTime(2000, 1, 1)), 0.196m);
            t.SetTauxTaxeTaux(tva, t.AddTauxTaxe(tva, new DateTime(2014, 1, 1)), 0.2m);
            var federale = t.AddTaxe(France, TypeTaxe.Federale);
            t.SetTauxTaxeTaux(federale, t.AddTauxTaxe(federale, new DateTime(2000, 1, 1)), 0.05m);
            // Belgium is inserted here because the constructor does not seed it.
            const long Belgique = 5000010;
            Sql("INSERT INTO pays (no_pays, pays) VALUES (" + Belgique + ", 't5 belgique') ON CONFLICT DO NOTHING");
            var belge = t.AddTaxe(Belgique, TypeTaxe.Nouvelle);
            t.SetTauxTaxeTaux(belge, t.AddTauxTaxe(belge, new DateTime(2000, 1, 1)), 0.21m);
            t.Sauvegarde(ctx, true);

            MetierGroupeTaxe l = MetierGroupeTaxe.LoadFromGroupeTaxe(ctx, t.RetourRef());
            // The rate in force at the date applies: 19.6% from 2000 gives 119.6 / 1.196 = 100,
            // and from 2014 on, 20% gives 120 / 1.2 = 100.
            Assert.Equal(100m, l.CalculHT(France, new DateTime(2010, 6, 1), 119.6m, 2));
            Assert.Equal(100m, l.CalculHT(France, new DateTime(2020, 6, 1), 120m, 2));
            Assert.Equal(120m, l.CalculTTC(France, DateTime.Today, 100m, 2));
            // The federal tax is 5%, so 100 becomes 105.
            Assert.Equal(105m, l.CalculFederale(France, DateTime.Today, 100m, 2));
            Assert.Equal(0.196m, l.GetTauxTaxeTaux(France, new DateTime(2013, 12, 31), TypeTaxe.Nouvelle));
            Assert.Equal(0.05m, l.GetTauxTaxeTaux(France, DateTime.Today, TypeTaxe.Federale));
            // Country 16384 has no tax in this group, so the amount comes back unchanged.
            Assert.Equal(120m, l.CalculHT(16384, DateTime.Today, 120m, 2));
            // The overload filtered by country and date still returns both French taxes, the
            // standard one and the federal one.
            Assert.Equal(2, MetierGroupeTaxe.LoadFromGroupeTaxe(ctx, Convert.ToInt64(t.RetourRef()), France, new DateTime(2010, 1, 1)).GetTaxes(France).Count);
            // Les taxes lues pour un pays laissent celles des autres pays à l'enregistrement.
            l.GetTaxes(France);
            // The Belgian tax must survive this save even though only France was read.
            l.Sauvegarde(ctx, true);
            Assert.Single(MetierGroupeTaxe.LoadFromGroupeTaxe(ctx, t.RetourRef()).GetTaxes(Belgique));
        }

        [Fact]
        public void LeTopDesVentesNeGardeQueLeDernierEnregistre()
        {
            ContexteReplicateur ctx = Ctx();
            // Two saves on consecutive days; each new save replaces the earlier header and its
            // lines.
            for (int jour = 0; jour < 2; jour++)
            {
                MetierTopVente t = new MetierTopVente();
                t.SetTopVenteEntDate(DateTime.Today.AddDays(jour));
                t.AddTopVente("Botte " + jour, "cuir", "", 1);
                t.Sauvegarde(ctx, true);
            }
            Assert.Equal(1L, Convert.ToInt64(Scalar("SELECT count(*) FROM topventeent")));
            // The description is stored in lower case.
            Assert.Equal("botte 1", Scalar("SELECT description FROM topvente"));
            Assert.Equal(DateTime.Today.AddDays(1), MetierTopVente.LoadFromTopVente(ctx, DateTime.Today.AddDays(1)).GetTopVenteEntDate());
        }

        /// <summary>
        /// A minimal business object over the profil table whose only plugin is the rights-group
        /// membership, so Load and Sauvegarde also read and write the memberships; its check never
        /// reports an error.
        /// </summary>
        class MetierProfil : CMetier
        {
            public readonly GroupesDeDroits Groupes = new GroupesDeDroits();
            public MetierProfil() : base(false) { AddPlugin(Groupes); NewMetier(); }
            protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier C) { return new[] { new TClassTable(Parent, new RefProfil(), C) }; }
            public override List<int> ListCheckData(ContexteMetier c) { return new List<int>(); }
            class RefProfil : TRefTable { public RefProfil() : base("profil") { } }
            /// <summary>
            /// This plugin accepts only groups of the rights kind.
            /// </summary>
            public class GroupesDeDroits : norteRo.Metier.BaseSetup.PMGroupProfil { public GroupesDeDroits() : base(TypeGroupProfil.GroupeDeDroit) { } }
        }

        [Fact]
        public void UnProfilNeRejointQueDesGroupesDeDroitsEtPeutLesDesactiverOuLesQuitter()
        {
            ContexteReplicateur ctx = Ctx();
            MetierProfil p = new MetierProfil();
            p.Load(ctx, Profil);
            p.Groupes.AddGroupeProfils(ctx, Droits);
            // Diffusion is of another group kind, so joining it fails with a message naming rights
            // groups.
            UEG_Exception e = Assert.Throws<UEG_Exception>(() => p.Groupes.AddGroupeProfils(ctx, Diffusion));
            Assert.Contains("groupe de droits", e.Message);
            p.Sauvegarde(ctx, true);

            MetierProfil l = new MetierProfil();
            l.Load(ctx, Profil);
            Assert.True(l.Groupes.GetGroupeProfilsCompositionActif(Droits));
            Assert.Equal("caisse X;Y", string.Join(",", l.Groupes.GetGroupeProfilsCompositions().Select(g => g.NomGroupe + " " + g.Rights)));
            // Passing false keeps the membership but marks it inactive, as the checks after the
            // reload show.
            l.Groupes.AddGroupeProfils(Droits, false);
            l.Sauvegarde(ctx, true);
            l = new MetierProfil();
            l.Load(ctx, Profil);
            Assert.True(l.Groupes.GetGroupeProfilsCompositionExist(Droits));
            Assert.False(l.Groupes.GetGroupeProfilsCompositionActif(Droits));
            // Delete removes the membership from memory at once; the save writes the removal.
            l.Groupes.Delete(Droits);
            Assert.False(l.Groupes.GetGroupeProfilsCompositionExist(Droits));
            l.Sauvegarde(ctx, true);
            // Only rows with quarantaine = 0 are counted, so a removed membership may remain
            // stored with another quarantaine value.
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT count(*) FROM groupe_profils_composition WHERE quarantaine = 0 AND no_profil = " + Profil)));
            l = new MetierProfil();
            l.Load(ctx, Profil);
            Assert.False(l.Groupes.GetGroupeProfilsCompositionExist(Droits));
        }
    }
}
