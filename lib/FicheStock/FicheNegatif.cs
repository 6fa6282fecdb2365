/*
 * Lists the current store's articles that have negative stock and are not quarantined. The
 * constructor takes the store number from the replication token, falls back to the user's
 * parameters, and sets the list's filter. After each list build, the label shows the row count,
 * and Actualiser rebuilds the list.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using AvForm;
using Browse;
using LienSGBDM;
using LoadResources;
using RepCommon;
using VegaControl;
using VegaControl.Templates;

namespace FicheStock
{
    /// <summary>
    /// Les articles du magasin de l'utilisateur en stock négatif (l'anomalie que compte INegatifPlugin.CountNegatif) : code barres,
    /// modèle, déclinaison, taille, stock, dernière vente, prix. Actualiser relit la liste (après une correction de stock).
    /// </summary>
    public class FicheNegatif : VForm
    {
        private Browse.Browse vListe;
        private VLabel vLabel;
        private VButton vActualiser;
        private VButtonTemplate vFermer;

        public FicheNegatif()
        {
            InitializeComponent();
            string magasin = SGBDM.Replicateur.CurrentToken.NoMagasin;
            if (string.IsNullOrEmpty(magasin)) magasin = Parametre.CurrentUser.Params.No_Magasin;
            long no;
            // Parsing the store number as a long keeps anything but digits out of the SQL. For
            // example, "12" gives a.no_magasin = 12, while an empty or non-numeric value gives the
            // condition false, which returns no rows.
            vListe.SQLLien = long.TryParse(magasin, NumberStyles.Integer, CultureInfo.InvariantCulture, out no)
                ? string.Format(CultureInfo.InvariantCulture, "a.stock < 0 AND a.quarantaine = 0 AND a.no_magasin = {0}", no)
                : "false";
            vListe.ApresConstructionListe += (s, e) =>
                vLabel.Text = LoadPack.StringFormat("{0} article(s) en stock négatif", vListe.Items.Count);
        }

        /// <summary>
        /// Each call appends a column to vListe, so the order of the calls in InitializeComponent
        /// sets the order of the columns.
        /// </summary>
        private BrowseColumnHeader Colonne(string Texte, string ChampSQL, int Largeur, ColumnCasing Format, ContentAlignment Alignement = ContentAlignment.MiddleLeft)
        {
            BrowseColumnHeader c = new BrowseColumnHeader();
            c.Text = LoadPack.Translate(Texte);
            c.ChampSQL = ChampSQL;
            c.Width = Largeur;
            c.FormatChamp = Format;
            c.ColAlign = Alignement;
            c.ListView = vListe;
            vListe.Columns.Add(c);
            return c;
        }

        private void InitializeComponent()
        {
            this.vListe = new Browse.Browse();
            this.vLabel = new VLabel();
            this.vActualiser = new VButton();
            this.vFermer = new VButtonTemplate();
            this.SuspendLayout();
            this.vListe.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.vListe.Location = new Point(12, 12);
            this.vListe.Size = new Size(760, 380);
            this.vListe.Name = "vListe";
            this.vListe.GuidBrowse = "{3B7E5C21-9F44-4E6A-8D0B-6A1F2C4E9D51}";
            this.vListe.SqlAddTable = "article AS a JOIN critmod AS c ON (c.no_critmod = a.no_critmod) JOIN modele AS m ON (m.no_modele = c.no_modele) " +
                "LEFT JOIN libtaille AS t ON (t.no_libtaille = a.no_libtaille)";
            this.vListe.SqlChampDeReference = "a.no_article";
            this.vListe.SqlAddOrder = "a.stock, m.code_modele";
            Colonne("Code barres", "(SELECT MIN(TRIM(co.code)) FROM critcode AS cc JOIN code AS co ON (co.no_code = cc.no_code) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille AND co.quarantaine = 0)", 110, ColumnCasing.RIEN);
            Colonne("Modèle", "m.code_modele", 90, ColumnCasing.MAJUSCULES);
            Colonne("Libellé", "m.libelle", 200, ColumnCasing.MAJUSCULES_et_minuscules);
            Colonne("Déclinaison", "c.libelle", 110, ColumnCasing.MAJUSCULES_et_minuscules);
            Colonne("Taille", "t.libelle", 60, ColumnCasing.MAJUSCULES);
            Colonne("Stock", "a.stock", 50, ColumnCasing.Integer, ContentAlignment.MiddleRight);
            Colonne("Dernière vente", "a.derniere_date_vte", 90, ColumnCasing.Standard);
            Colonne("Prix", "a.pva", 60, ColumnCasing.Number, ContentAlignment.MiddleRight);
            this.vLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.vLabel.Location = new Point(12, 406);
            this.vLabel.Size = new Size(400, 16);
            this.vActualiser.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.vActualiser.Location = new Point(588, 398);
            this.vActualiser.Size = new Size(90, 32);
            this.vActualiser.Text = LoadPack.Translate("&Actualiser");
            this.vActualiser.Click += (s, e) => vListe.GeneListe();
            this.vFermer.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.vFermer.ButtonTemplate = VButtonTemplateType.Fermer;
            this.vFermer.DialogResult = DialogResult.None;
            this.vFermer.Location = new Point(682, 398);
            this.vFermer.Size = new Size(90, 32);
            this.vFermer.Text = LoadPack.Translate("&Fermer");
            this.vFermer.Click += (s, e) => Close();
            this.CancelButton = this.vFermer;
            this.ClientSize = new Size(784, 440);
            this.Controls.Add(this.vListe);
            this.Controls.Add(this.vLabel);
            this.Controls.Add(this.vActualiser);
            this.Controls.Add(this.vFermer);
            this.Name = "FicheNegatif";
            this.Text = LoadPack.Translate("Articles en stock négatif");
            this.ResumeLayout(false);
        }
    }
}
