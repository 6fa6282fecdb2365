/*
 * Shows a table's records in a browse and lets the user create, modify, delete or, in selection
 * mode, select them. The window's buttons are handed to the browse. The browse's selection and
 * deletion events are handled here. Rights and the browse's TypeFormSaisie together decide whether
 * the three management buttons are shown. This check runs when Rights is set and again when the
 * window is shown. A deletion builds the record form named by TypeFormSaisie, asks it to delete
 * the row, then regenerates the list.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AvForm;
using IOLicence;
using LienSGBDM;
using Listes;
using LoadResources;
using TemplateRecord;
using VegaControl;

namespace Templates
{
    /// <summary>Ce que les fenêtres de choix donnent à ceux qui les ouvrent.</summary>
    public static class ManagingParent
    {
        /// <summary>Un enregistrement a été choisi dans une fenêtre de gestion (e.ChampsDeSelection : ses références).</summary>
        public delegate void SelectEventHandler(object source, BrowseEventDataArgs e);
    }

    /// <summary>
    /// La fenêtre de gestion d'une table : une introduction (Intro), la liste de ses enregistrements (browse, dont la fiche
    /// TypeFormSaisie s'ouvre par Créer et Modifier), Supprimer, et Sélectionner quand elle sert à choisir un enregistrement
    /// (ModeSelection ; le choix est rendu par EventSelect). Sans les droits Rights, la table n'est que consultée.
    /// </summary>
    public class ManagingWindow : VForm
    {
        protected PictureBox vPictureBox;
        protected VLabel vLabelTxt;
        protected Label vSeparator1;
        protected Label vSeparator2;
        protected VTabControl vTabControl;
        protected VTabPage vTabPageMain;
        protected global::Browse.Browse browse;
        protected VButton vButtonClose;
        protected VButton vButtonSelect;
        protected VButton vButtonCreate;
        protected VButton vButtonModify;
        protected VButton vButtonDelete;
        CSTRights _Rights;
        bool _ModeSelection;

        /// <summary>Un enregistrement a été choisi (bouton Sélectionner ou double clic, en mode sélection).</summary>
        public event ManagingParent.SelectEventHandler EventSelect;

        public ManagingWindow()
        {
            InitializeComponent();
            browse.BCreer = vButtonCreate;
            browse.BModifier = vButtonModify;
            browse.BSupprimer = vButtonDelete;
            browse.BSelect = vButtonSelect;
            browse.EventSuppression += browse_EventSuppression;
            browse.EventSelection += browse_EventSelection;
            vButtonClose.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            // The window starts out of selection mode, with Select hidden and no accept button.
            ModeSelection = false;
        }

        /// <summary>Le texte d'introduction, en haut de la fenêtre.</summary>
        public string Intro
        {
            get { return vLabelTxt.Text; }
            // The value is translated before display, and a null intro becomes an empty text.
            set { vLabelTxt.Text = LoadPack.Translate(value ?? ""); }
        }

        /// <summary>Les droits qu'il faut pour créer, modifier et supprimer.</summary>
        public CSTRights Rights
        {
            get { return _Rights; }
            set { _Rights = value; AppliquerDroits(); }
        }

        /// <summary>La fenêtre sert à choisir un enregistrement : le bouton Sélectionner est montré.</summary>
        public bool ModeSelection
        {
            get { return _ModeSelection; }
            set
            {
                _ModeSelection = value;
                vButtonSelect.Visible = value;
                // In selection mode Enter triggers Select; otherwise the form has no accept
                // button.
                AcceptButton = value ? vButtonSelect : null;
            }
        }

        /// <summary>La liste de la fenêtre.</summary>
        public global::Browse.Browse Liste { get { return browse; } }

        void AppliquerDroits()
        {
            // Management is allowed when no rights are required (zero) or the current rights hold
            // all of them, and only if the browse has a form type to open.
            bool gestion = (_Rights == 0 || SGBDM.Replicateur.CurrentRights.ContainsAll(_Rights)) && !string.IsNullOrEmpty(browse.TypeFormSaisie);
            vButtonCreate.Visible = gestion;
            vButtonModify.Visible = gestion;
            vButtonDelete.Visible = gestion;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Rights may be set before the browse's TypeFormSaisie, so the check is run again once
            // the window is shown.
            AppliquerDroits();
        }

        void browse_EventSelection(object sender, BrowseEventDataArgs e)
        {
            // Outside selection mode a selection is ignored and the window stays open.
            if (!_ModeSelection) return;
            if (EventSelect != null) EventSelect(this, e);
            DialogResult = DialogResult.OK;
            Close();
        }

        void browse_EventSuppression(object sender, BrowseEventDataArgs e)
        {
            // Convert.ToString turns a null reference into an empty string.
            string reference = Convert.ToString(browse.ChampDeReference);
            Type type = ListeAvecBouton.TypeDeFiche(browse.TypeFormSaisie);
            // Only a form deriving from RecordSQLObject can delete; an unknown type or another
            // kind of form gets a warning instead.
            RecordSQLObject fiche = type == null ? null : Activator.CreateInstance(type) as RecordSQLObject;
            if (fiche == null)
            {
                MessageBox.Show(this, LoadPack.Translate("Cet enregistrement ne peut pas être supprimé d'ici."), LoadPack.Translate("Stop"),
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            // The row is passed to Supprimer with quarantine flag "1", and the list is regenerated
            // in the completion callback. Supprimer throws if the form builds no delete
            // instruction.
            SGBDM.Action(this, c => fiche.Supprimer(c, reference, "1"), t => browse.GeneListe());
        }

        /// <summary>
        /// The layout has the icon and intro at the top, the list in one tab anchored on all sides,
        /// and the buttons along the bottom. If the "Liste" image raises ArgumentException, the
        /// picture box is left empty.
        /// </summary>
        void InitializeComponent()
        {
            vPictureBox = new PictureBox();
            vLabelTxt = new VLabel();
            vSeparator1 = new Label();
            vSeparator2 = new Label();
            vTabControl = new VTabControl();
            vTabPageMain = new VTabPage();
            browse = new global::Browse.Browse();
            vButtonClose = new VButton();
            vButtonSelect = new VButton();
            vButtonCreate = new VButton();
            vButtonModify = new VButton();
            vButtonDelete = new VButton();
            ((System.ComponentModel.ISupportInitialize)vPictureBox).BeginInit();
            vTabControl.SuspendLayout();
            vTabPageMain.SuspendLayout();
            SuspendLayout();

            vPictureBox.Location = new Point(8, 8);
            vPictureBox.Size = new Size(40, 40);
            vPictureBox.SizeMode = PictureBoxSizeMode.Zoom;
            vPictureBox.Name = "vPictureBox";
            try { vPictureBox.Image = LoadPack.Images("Liste", 48); }
            catch (ArgumentException) { vPictureBox.Image = null; }

            vLabelTxt.Location = new Point(56, 8);
            vLabelTxt.Size = new Size(372, 40);
            vLabelTxt.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            vLabelTxt.TextAlign = ContentAlignment.MiddleLeft;
            vLabelTxt.Name = "vLabelTxt";

            vSeparator1.BorderStyle = BorderStyle.Fixed3D;
            vSeparator1.Location = new Point(8, 52);
            vSeparator1.Size = new Size(432, 2);
            vSeparator1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            vSeparator1.Name = "vSeparator1";

            vTabControl.Controls.Add(vTabPageMain);
            vTabControl.Location = new Point(8, 58);
            vTabControl.Size = new Size(432, 180);
            vTabControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            vTabControl.Name = "vTabControl";

            vTabPageMain.Controls.Add(browse);
            vTabPageMain.Text = LoadPack.Translate("Liste");
            vTabPageMain.Name = "vTabPageMain";

            browse.Dock = DockStyle.Fill;
            browse.Name = "browse";
            browse.DoubleClic = null;

            vSeparator2.BorderStyle = BorderStyle.Fixed3D;
            vSeparator2.Location = new Point(8, 242);
            vSeparator2.Size = new Size(432, 2);
            vSeparator2.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            vSeparator2.Name = "vSeparator2";

            Bouton(vButtonCreate, "vButtonCreate", LoadPack.Translate("&Créer"), new Point(8, 249), AnchorStyles.Bottom | AnchorStyles.Left, "Ajouter");
            Bouton(vButtonModify, "vButtonModify", LoadPack.Translate("&Modifier"), new Point(89, 249), AnchorStyles.Bottom | AnchorStyles.Left, "Modifier");
            Bouton(vButtonDelete, "vButtonDelete", LoadPack.Translate("&Supprimer"), new Point(170, 249), AnchorStyles.Bottom | AnchorStyles.Left, "Supprimer");
            Bouton(vButtonSelect, "vButtonSelect", LoadPack.Translate("Sé&lectionner"), new Point(269, 249), AnchorStyles.Bottom | AnchorStyles.Right, "Ok");
            Bouton(vButtonClose, "vButtonClose", LoadPack.Translate("&Fermer"), new Point(365, 249), AnchorStyles.Bottom | AnchorStyles.Right, "Fermer");

            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(448, 286);
            Controls.Add(vPictureBox);
            Controls.Add(vLabelTxt);
            Controls.Add(vSeparator1);
            Controls.Add(vTabControl);
            Controls.Add(vSeparator2);
            Controls.Add(vButtonCreate);
            Controls.Add(vButtonModify);
            Controls.Add(vButtonDelete);
            Controls.Add(vButtonSelect);
            Controls.Add(vButtonClose);
            CancelButton = vButtonClose;
            Name = "ManagingWindow";
            ((System.ComponentModel.ISupportInitialize)vPictureBox).EndInit();
            vTabPageMain.ResumeLayout(false);
            vTabControl.ResumeLayout(false);
            ResumeLayout(false);
        }

        static void Bouton(VButton b, string nom, string texte, Point position, AnchorStyles ancre, string image)
        {
            b.Name = nom;
            b.Text = texte;
            b.Location = position;
            // Only the Select button is 90 wide; the others are 75.
            b.Size = new Size(nom == "vButtonSelect" ? 90 : 75, 28);
            b.Anchor = ancre;
            b.ImageFromIconPack = image;
            b.UseVisualStyleBackColor = true;
        }
    }
}
