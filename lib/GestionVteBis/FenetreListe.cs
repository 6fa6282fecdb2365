/*
 * A base dialog for picking one row from a database list through a search box. Each keystroke
 * restarts a 400 ms timer. When it fires, the trimmed text has its single quotes doubled and is
 * passed to the overridable Condition, whose SQL fragment filters the list before it is reloaded.
 * The first load happens in OnShown with an empty search. A pick comes from the list's selection
 * event or from Enter, and both go through Choisir. Choisir closes with OK only when a row is
 * selected and the subclass's Retenir accepts it. Subclasses declare their columns with Colonne
 * and set the list's SQL in their constructor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AvForm;
using Browse;
using LoadResources;
using RepCommon;
using VegaControl;
using VegaControl.Templates;

namespace GestionVteBis
{
    /// <summary>
    /// Fenêtre de choix dans une liste lue dans la base : une zone de recherche qui filtre la liste (Condition), Sélectionner, le
    /// double-clic ou Entrée choisissent la ligne (Retenir), Annuler ferme sans choix.
    /// </summary>
    public class FenetreListe : VForm
    {
        protected Browse.Browse vListe;
        protected VTextBox vTextFiltre;
        protected VLabel vLabelFiltre;
        protected VButtonTemplate vSelect;
        protected VButtonTemplate vAnnuler;
        /// <summary>
        /// Debounce timer: the list is only queried once typing has paused for its interval.
        /// </summary>
        private readonly Timer _Filtre = new Timer();

        public FenetreListe()
        {
            vListe = new Browse.Browse();
            vTextFiltre = new VTextBox();
            vLabelFiltre = new VLabel();
            vSelect = new VButtonTemplate();
            vAnnuler = new VButtonTemplate();
            SuspendLayout();
            vLabelFiltre.SetBounds(12, 15, 90, 16);
            vLabelFiltre.Text = LoadPack.Translate("Rechercher");
            vTextFiltre.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            vTextFiltre.SetBounds(104, 12, 584, 20);
            vTextFiltre.TabIndex = 0;
            // Stop then Start restarts the countdown, so typing "dup" quickly sends one query
            // instead of three.
            vTextFiltre.TextChanged += (s, e) => { _Filtre.Stop(); _Filtre.Start(); };
            _Filtre.Interval = 400;
            _Filtre.Tick += (s, e) =>
            {
                // Stopping first makes the tick fire once per pause rather than every 400 ms.
                _Filtre.Stop();
                // Doubling quotes keeps the text a valid SQL literal, so O'Neil becomes O''Neil;
                // Condition therefore receives already escaped text.
                vListe.SqlAddWhere = Condition(vTextFiltre.Text.Trim().Replace("'", "''"));
                vListe.GeneListe();
            };
            vListe.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            vListe.SetBounds(12, 40, 676, 300);
            vListe.TabIndex = 1;
            vListe.ActiveLecture = false;
            vListe.BSelect = vSelect;
            vListe.EventSelection += (s, e) => Choisir();
            vSelect.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            vSelect.ButtonTemplate = VButtonTemplateType.OK;
            // With no DialogResult, clicking does not close the form by itself: Select ends only
            // through Choisir.
            vSelect.DialogResult = DialogResult.None;
            vSelect.SetBounds(500, 348, 92, 32);
            vSelect.TabIndex = 2;
            vSelect.Text = LoadPack.Translate("&Sélectionner");
            vAnnuler.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            vAnnuler.ButtonTemplate = VButtonTemplateType.Annuler;
            vAnnuler.DialogResult = DialogResult.None;
            vAnnuler.SetBounds(596, 348, 92, 32);
            vAnnuler.TabIndex = 3;
            vAnnuler.Text = LoadPack.Translate("&Annuler");
            // Cancel sets the result explicitly because the button's own DialogResult is None.
            vAnnuler.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            ClientSize = new Size(700, 390);
            Controls.Add(vLabelFiltre);
            Controls.Add(vTextFiltre);
            Controls.Add(vListe);
            Controls.Add(vSelect);
            Controls.Add(vAnnuler);
            // Escape triggers the Annuler click, which closes with Cancel.
            CancelButton = vAnnuler;
            StartPosition = FormStartPosition.CenterParent;
            ResumeLayout(false);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Loading here rather than in the constructor means the subclass's columns and SQL,
            // set in its own constructor, are already in place.
            vListe.SqlAddWhere = Condition("");
            vListe.GeneListe();
            vTextFiltre.Focus();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Enter is taken over only when a row is validly selected; otherwise it goes to the
            // base handling. Returning true marks the key as handled.
            if (keyData == Keys.Enter && vListe.SelectValide())
            {
                Choisir();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>La condition des lignes pour le texte cherché (déjà échappé pour le SQL).</summary>
        protected virtual string Condition(string Recherche) { return ""; }

        /// <summary>Retient la ligne choisie ; faux : la fenêtre reste ouverte.</summary>
        protected virtual bool Retenir() { return vListe.SelectValide(); }

        private void Choisir()
        {
            // A false Retenir leaves the window open so the user can pick another row.
            if (!vListe.SelectValide() || !Retenir()) return;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Translates the header, binds the column to its SQL expression and appends it to the
        /// list. The order of calls sets the column index, which subclasses may read back by
        /// position.
        /// </summary>
        protected BrowseColumnHeader Colonne(string Texte, string ChampSQL, int Largeur, ColumnCasing Format = ColumnCasing.Standard, ContentAlignment Alignement = ContentAlignment.MiddleLeft)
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
    }
}
