/*
 * Tests the data-bound lists and record forms against a test database. The constructor deletes and
 * then inserts three magasin rows and two pays rows under fixed keys, connects SGBDM to the
 * fixture pool and sets the current user's parameters; Dispose deletes the same rows again.
 * Covered here are a Browse whose SQL is built from its columns and SqlAdd* pieces, a BrowseMem
 * with an editable cell, an AvRechFile search box over pays, and a RecordSQLObject subclass saved
 * through its window. Tests in the "db" collection share one DbFixture and are not run in parallel
 * by xUnit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using LienSGBDM;
using Listes;
using RepCommon;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using Xunit;

namespace Ralrifen.Tests.Ecrans
{
    /// <summary>
    /// Les listes liées aux données sur lesquelles les écrans reposent : la requête qu'un Browse construit avec ce que l'écran
    /// lui ajoute, les lignes, totaux et arbre qu'il montre ; la saisie dans une case ; une zone de recherche qui choisit un
    /// enregistrement ; une fiche qui enregistre.
    /// </summary>
    [Collection("db")]
    public class GrillesTests : IDisposable
    {
        /// <summary>
        /// Fixed keys for the rows inserted here. Nettoyer deletes by exactly these keys, so other
        /// rows in the tables are not touched.
        /// </summary>
        const long Lyon1 = 7200001, Lyon2 = 7200002, Paris = 7200003, PaysA = 7200011, PaysB = 7200012;

        readonly DbFixture _Db;

        public GrillesTests(DbFixture db)
        {
            _Db = db;
            // Cleaning before inserting removes rows left by a run that stopped before Dispose,
            // which would otherwise collide with these keys.
            Nettoyer();
            Sql("INSERT INTO magasin (no_magasin, code_magasin, nom, ville, taille) VALUES " +
                "(" + Lyon1 + ", 71, 'w2 bellecour', 'w2lyon', 120), (" + Lyon2 + ", 72, 'w2 part-dieu', 'w2lyon', 80), (" + Paris + ", 73, 'w2 opéra', 'w2paris', 200);" +
                "INSERT INTO pays (no_pays, pays, codeiso) VALUES (" + PaysA + ", 'W2 Alphaland', 'WA'), (" + PaysB + ", 'W2 Betaland', 'WB');");
            // Connections come from the fixture pool and go back through Delock. xUnit builds a
            // new class instance for each test, so this global setup runs again before every test.
            var valeurs = new ParamsValues(new ParamsSet(), () => db.Pool.GetConnection(new ProgressTraitment()), c => db.Pool.Delock(c), "", "", "w2");
            SGBDM.Connecter(db.Pool, valeurs, 0, null);
            Parametre.CurrentUser.Params = new Parametre.ParamsUtilisateur(valeurs, null);
        }

        public void Dispose()
        {
            Nettoyer();
        }

        void Nettoyer()
        {
            // The LIKE clause catches the country created by the record test, whose no_pays is
            // only known once it has been inserted.
            Sql("DELETE FROM magasin WHERE no_magasin IN (" + Lyon1 + "," + Lyon2 + "," + Paris + "); DELETE FROM pays WHERE no_pays IN (" + PaysA + "," + PaysB + ")" +
                " OR pays LIKE 'W2 Gammaland%'");
        }

        void Sql(string sql)
        {
            SQLDirectReader.QuickSql(new ProgressTraitment(), _Db.Pool, sql);
        }

        static Browse.BrowseColumnHeader Colonne(string titre, string champ)
        {
            return new Browse.BrowseColumnHeader { Text = titre, ChampSQL = champ, Width = 80 };
        }

        /// <summary>
        /// Ville and taille map straight onto SQL fields. Nom has an empty ChampSQL, and
        /// ForceFormat with alias "m" fills it in; the expected query shows it expanding to four
        /// fields. SqlChampDeReference gives the key that is read back as ChampDeReference, and
        /// SqlAddColSelect adds a trailing field that is read through GetCustomData.
        /// </summary>
        Browse.Browse Magasins(out Browse.BrowseColumnHeader ville, out Browse.BrowseColumnHeader nom, out Browse.BrowseColumnHeader taille)
        {
            var b = new Browse.Browse { LigneTotal = true };
            ville = Colonne("Ville", "m.ville");
            nom = Colonne("Magasin", "");
            taille = Colonne("Taille", "m.taille");
            taille.AutoTotal = true;
            taille.AutoGt = true;
            b.Columns.AddRange(new BColumnHeader[] { ville, nom, taille });
            Browse.AutoFormat.ForceFormat(nom, Browse.FormatHeaderType.Magasin, "m");
            b.SqlAddTable = "magasin AS m";
            b.SqlAddWhere = "m.no_magasin IN (" + Lyon1 + "," + Lyon2 + "," + Paris + ")";
            b.SqlChampDeReference = "m.no_magasin";
            b.SqlAddColSelect = "m.code_magasin";
            b.SqlAddOrder = "m.ville, m.nom";
            return b;
        }

        [Fact]
        public void BrowseConstruitSaRequeteEtMontreLignesTotauxEtArbre()
        {
            Browse.BrowseColumnHeader ville, nom, taille;
            using (var b = Magasins(out ville, out nom, out taille))
            {
                // The order is: the column fields (nom expanded), then the reference field, then
                // the extra select. SqlAddWhere is wrapped in parentheses before ORDER BY is
                // added.
                Assert.Equal("SELECT m.ville, m.code_magasin, m.nom, m.ville, m.t_nomsociete, m.taille, m.no_magasin, m.code_magasin FROM magasin AS m" +
                    " WHERE (m.no_magasin IN (" + Lyon1 + "," + Lyon2 + "," + Paris + ")) ORDER BY m.ville, m.nom", b.RequeteSQL());

                int evenements = 0;
                b.SelectedIndexChanged += (s, e) => evenements++;
                // Fills the list synchronously, so the assertions can read Items right after the
                // call.
                b.GeneListeNonThread();
                Assert.Equal(3, b.Items.Count);
                // The stored value is 'w2 bellecour', but the magasin format shows it with capital
                // letters.
                Assert.Equal("W2 Bellecour", b.TexteCase(b.Items[0], nom, false));
                // After loading, row 0 is selected, which raises SelectedIndexChanged and exposes
                // its key.
                Assert.Equal(Lyon1.ToString(CultureInfo.InvariantCulture), b.ChampDeReference);
                Assert.Equal((short)71, b.GetCustomData(0));
                // Grand total of taille: 120 + 80 + 200 = 400.
                Assert.Equal(400m, b.donneeTotal.data[taille.Index].Decimal);
                Assert.True(evenements > 0);

                // The sort is by ville and then nom: bellecour 0, part-dieu 1, opéra 2. Selecting
                // by Paris's key therefore lands on index 2.
                b.SelectReference = Paris.ToString(CultureInfo.InvariantCulture);
                Assert.Equal(2, b.Selected);

                // En arbre : un nœud par ville, qui porte la somme de ses magasins ; la sélection reste sur Paris.
                b.TreeFormat = l => new[] { Convert.ToString(l.data[ville.Index].donnee) };
                b.TreeColumn = ville;
                b.GeneListeNonThread();
                // Two ville nodes plus three rows gives [w2lyon node, bellecour, part-dieu,
                // w2paris node, opéra]. The Lyon node sums 120 + 80 = 200.
                Assert.Equal(5, b.Items.Count);
                Assert.True(b.Items[0].Noeud);
                Assert.Equal("w2lyon", b.Items[0].data[ville.Index].donnee);
                Assert.Equal(200m, b.Items[0].data[taille.Index].Decimal);
                Assert.Equal(2, b.Items[1].NiveauAbs);
                // Index 3 is the w2paris node, which has no reference. The selection still follows
                // Paris's key, now on row 4, and the grand total stays 400 without the nodes being
                // counted twice.
                Assert.Null(b.GetChampDeReference(3));
                Assert.Equal(Paris.ToString(CultureInfo.InvariantCulture), b.ChampDeReference);
                Assert.Equal(400m, b.donneeTotal.data[taille.Index].Decimal);

                // Regroupement : les champs qui ne sont pas des agrégats vont dans le GROUP BY (par leur position).
                var g = new Browse.Browse { ActiveGroupeBy = true };
                var cVille = Colonne("Ville", "m.ville");
                var cSomme = Colonne("Taille", "SUM(m.taille)");
                g.Columns.AddRange(new BColumnHeader[] { cVille, cSomme });
                g.SqlAddTable = "magasin AS m";
                g.SqlAddWhere = b.SqlAddWhere;
                g.SqlChampDeReference = "m.ville";
                g.SqlAddOrder = "1";
                Assert.Contains(" GROUP BY 1, 3 ", g.RequeteSQL());
                g.GeneListeNonThread();
                Assert.Equal(2, g.Items.Count);
                Assert.Equal(200m, g.Items[0].data[cSomme.Index].Decimal);
                // Disposed by hand because g is not inside a using block.
                g.Dispose();
            }
        }

        class Ligne { public string Libelle; public decimal Montant; }

        [Fact]
        public void UneCaseSeSaisitEtSaValeurRevientALaLigne()
        {
            // Rows come from Liste. AppelLigneParLigne copies each object into its display line,
            // with the amount stored as {value, currency} for the monetary column.
            // ValideChampSaisie writes the edited value back to the object, which
            // GetChampDeReference returns for a line of a BrowseMem. ValideEdit decides whether a
            // commit is accepted.
            using (var b = new BrowseMem<Ligne>())
            {
                var cLib = new BColumnHeader { Text = "Règlement" };
                var cMt = new BColumnHeader { Text = "Montant", ColonneEdit = true, TypeSaisie = ListeTypeSaisie.Monetaire, AutoTotal = true };
                b.Columns.AddRange(new[] { cLib, cMt });
                var saisie = new AvTextBox.AvRControlMonetaire();
                b.ControlSaisies.Add(saisie);
                b.AppelLigneParLigne += (l, d, ligne) => { ligne.data[cLib.Index].donnee = d.Libelle; ligne.data[cMt.Index].donnee = new object[] { d.Montant, "€" }; };
                b.ValideChampSaisie += (s, e) => ((Ligne)b.GetChampDeReference(e.Ligne)).Montant = Convert.ToDecimal(((object[])e.ControlSaisie.Donnee)[0]);
                bool refuser = true;
                b.ValideEdit += (s, e) => e.Valide = !refuser;
                b.Liste = new List<Ligne> { new Ligne { Libelle = "Espèces", Montant = 10m }, new Ligne { Libelle = "Chèque", Montant = 20m } };
                b.GeneListeNonThread();
                // The auto total over the two amounts: 10 + 20 = 30.
                Assert.Equal(30m, b.donneeTotal.data[cMt.Index].Decimal);

                // Opens the editor on the second row's Montant cell, which is preloaded with 20.
                b.EditCase(1, cMt.PosIndex);
                Assert.True(b.CaseEditActivate);
                Assert.Equal(20m, saisie.AvNumerique.Value);
                saisie.AvNumerique.Text = "35";
                // While ValideEdit sets Valide to false, the commit is refused and the editor
                // stays open.
                Assert.False(b.ValiderSaisie(false));
                Assert.True(b.CaseEditActivate);
                refuser = false;
                // Once accepted, the editor closes, ValideChampSaisie updates Liste[1], and the
                // display line shows 35.
                Assert.True(b.ValiderSaisie(false));
                Assert.False(b.CaseEditActivate);
                Assert.Equal(35m, b.Liste[1].Montant);
                Assert.Equal(35m, b.Items[1].data[cMt.Index].Decimal);
            }
        }

        [Fact]
        public void UneZoneDeRechercheChoisitLEnregistrementTape()
        {
            using (var f = new Form())
            {
                // The search box sits on a shown form, just as it would in a screen.
                var r = new AvTextBox.AvRechFile { TableToUse = AvTextBox.AvRechFile.table.pays };
                f.Controls.Add(r);
                f.Show();
                int valides = 0;
                r.DataValidated += (s, e) => valides++;

                r.vSaisieText.Text = "W2 Alpha";
                // "W2 Alpha" is only a prefix and matches no record exactly, so the must-exist
                // check fails.
                Assert.False(r.CheckMustExist(true));
                // Other rows may also start with "W2 ", so only a lower bound of the two test
                // countries is asserted.
                Assert.True(r.Chercher("W2 ", 5).Count >= 2);
                // The lower-case text still finds exactly PaysA, whose key comes back as the
                // no_pays string.
                var trouves = r.Chercher("w2 alpha", 5);
                Assert.Single(trouves);
                Assert.Equal(PaysA.ToString(CultureInfo.InvariantCulture), trouves[0].Key);

                // Setting the chosen number loads the label and marks a selection. DataValidated
                // is counted exactly once across the choice and the following check.
                r.ChoixNo = PaysB;
                Assert.Equal("W2 Betaland", r.Text);
                Assert.True(r.IsSelect());
                Assert.True(r.CheckMustExist(true));
                Assert.Equal(1, valides);

                // ResetObject clears both the selection and the text.
                r.ResetObject();
                Assert.False(r.IsSelect());
                Assert.Equal("", r.Text);
            }
        }

        /// <summary>
        /// A minimal record: IdTable names the key column, and ReceiptSQLData receives the fields
        /// of SqlSelect in order. CheckData refuses a blank name. Add and update build an insert or
        /// an update on pays, the update targeting the given reference.
        /// </summary>
        class FichePays : TemplateRecord.RecordSQLObject
        {
            public readonly TextBox Nom = new TextBox();
            public FichePays()
            {
                Controls.Add(Nom);
                IdTable = "no_pays";
                SqlSelect = "SELECT pays FROM pays";
            }
            protected override string GetSQLTableName() { return "pays"; }
            protected override void ReceiptSQLData(string[] d) { Nom.Text = d[0]; }
            protected override bool CheckData() { return Nom.Text.Trim() != ""; }
            protected override Instruction InstructionAdd() { return new InsInsertMagic("pays", new Field("pays", Nom.Text)); }
            protected override Instruction InstructionUpdate(string reference) { return new InsUpdateMagic("pays", new[] { new Field("pays", Nom.Text) }, reference); }
        }

        /// <summary>Clique sur Valider dans la fenêtre de la fiche, puis attend la fin de l'enregistrement (fait hors de l'interface, la fenêtre désactivée).</summary>
        static void Valider(Form fenetre, TemplateRecord.RecordTemplate fiche)
        {
            // The caption is looked up through translation, so it matches the button whatever
            // language resources are loaded.
            Cliquer(fenetre, global::LoadResources.LoadPack.Translate("&Valider"));
            DateTime limite = DateTime.Now.AddSeconds(10);
            // DoEvents pumps window messages so work that returns to the UI thread can finish. The
            // loop gives up after 10 seconds or when the window is closed.
            while (!fenetre.IsDisposed && !fenetre.Enabled && DateTime.Now < limite)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Searches the nested containers depth-first for a Button with exactly this text.
        /// </summary>
        static void Cliquer(Control c, string texte)
        {
            foreach (Control e in c.Controls)
            {
                if (e is Button && e.Text == texte) { ((Button)e).PerformClick(); return; }
                Cliquer(e, texte);
            }
        }

        [Fact]
        public void UneFicheEnregistreSaModificationEtSaCreation()
        {
            using (var proprietaire = new Form())
            {
                proprietaire.Show();
                var fiche = new FichePays();
                // The record window is owned by a shown form. LoadData with a key reads the row
                // through SqlSelect.
                var fenetre = fiche.CreateRecordWindow(proprietaire);
                fiche.LoadData(PaysA.ToString(CultureInfo.InvariantCulture), false);
                Assert.Equal("W2 Alphaland", fiche.Nom.Text);
                fiche.Nom.Text = "W2 Alphaland (modifié)";
                Valider(fenetre, fiche);
                // With an existing key, validation sends InstructionUpdate and closes the window
                // with OK. The database is then checked directly.
                Assert.True(fiche.GetIfRecordValidated());
                Assert.Equal(DialogResult.OK, fenetre.DialogResult);
                Assert.Equal("W2 Alphaland (modifié)", SQLDirectReader.Scalar(new ProgressTraitment(), _Db.Pool, "SELECT pays FROM pays WHERE no_pays = " + PaysA));

                var creation = new FichePays();
                var fenetre2 = creation.CreateRecordWindow(proprietaire);
                // An empty reference puts the record into creation mode.
                creation.LoadData("", false);
                Assert.True(creation.IsCreation);
                creation.Nom.Text = "";
                // A blank name fails CheckData, so nothing is saved and the record is not
                // validated.
                Valider(fenetre2, creation);
                Assert.False(creation.GetIfRecordValidated());
                creation.Nom.Text = "W2 Gammaland";
                Valider(fenetre2, creation);
                Assert.True(creation.GetIfRecordValidated());
                // After the insert, GetActiveReference holds the new key.
                long no = long.Parse(creation.GetActiveReference(), CultureInfo.InvariantCulture);
                Assert.Equal("W2 Gammaland", SQLDirectReader.Scalar(new ProgressTraitment(), _Db.Pool, "SELECT pays FROM pays WHERE no_pays = " + no));
            }
        }
    }
}
