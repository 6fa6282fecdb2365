using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using AvForm;
using LienSGBDM;
using Listes;
using LoadResources;
using VegaControl;
using VegaControl.Templates;

namespace TemplateRecord
{
    /// <summary>
    /// Ce qui est commun aux fiches : la fenêtre (CreateRecordWindow), le contexte de la liste qui l'ouvre, le chargement
    /// (référence vide : création ; Clone : copie enregistrée comme nouvel enregistrement), la validation (CheckData puis
    /// l'enregistrement, hors de l'interface) et son résultat (GetIfRecordValidated, GetActiveReference).
    /// </summary>
    public abstract class RecordTemplate : UserControl, IBrowseRecordFormTemplate
    {
        protected VTooltip vToolTip;
        /// <summary>La référence de l'enregistrement ("" : création).</summary>
        protected object _Reference = "";
        bool _Creation = true;
        bool _Valide;
        RecordWindow _Fenetre;
        Form _Proprietaire;

        /// <summary>La fenêtre de la fiche vient d'être montrée.</summary>
        public event EventHandler ContainerShown;

        protected RecordTemplate()
        {
            vToolTip = new VTooltip();
        }

        /// <summary>Le contexte donné par la liste ou l'écran qui a ouvert la fiche.</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public object BrowseContext { get; private set; }

        /// <summary>Vrai si la fiche crée un enregistrement (et n'en modifie pas un).</summary>
        [Browsable(false)]
        public bool IsCreation { get { return _Creation; } }

        /// <summary>La table de l'enregistrement.</summary>
        protected virtual string GetSQLTableName() { return ""; }

        /// <summary>Le titre de la fenêtre en création.</summary>
        protected virtual string GetTitleOnCreate() { return LoadPack.Translate("Création"); }

        /// <summary>Le titre de la fenêtre en modification.</summary>
        protected virtual string GetTitleOnUpdate() { return LoadPack.Translate("Modification"); }

        /// <summary>Vérifie la saisie avant l'enregistrement (les erreurs sont montrées sur les contrôles) ; faux : pas d'enregistrement.</summary>
        protected virtual bool CheckData() { return true; }

        public virtual void SetBrowseContext(object Data)
        {
            BrowseContext = Data;
        }

        public VForm CreateRecordWindow(Form Owner)
        {
            _Proprietaire = Owner;
            _Fenetre = new RecordWindow(this);
            if (Owner != null && !Owner.IsDisposed) _Fenetre.Owner = Owner;
            return _Fenetre;
        }

        /// <summary>La fenêtre de la fiche (null avant CreateRecordWindow).</summary>
        [Browsable(false)]
        public VForm Fenetre { get { return _Fenetre; } }

        public void LoadData(object Reference)
        {
            LoadData(Reference == null ? "" : Convert.ToString(Reference, System.Globalization.CultureInfo.InvariantCulture), false);
        }

        public void LoadData(string Reference, bool Clone)
        {
            _Reference = Reference ?? "";
            _Creation = string.IsNullOrEmpty(Reference) || Clone;
            _Valide = false;
            if (string.IsNullOrEmpty(Reference)) ChargerCreation();
            else ChargerModification(Reference, Clone);
        }

        /// <summary>Prépare un nouvel enregistrement, puis appelle Montrer.</summary>
        protected abstract void ChargerCreation();

        /// <summary>Charge l'enregistrement Reference (Clone : pour en faire un nouveau), puis appelle Montrer.</summary>
        protected abstract void ChargerModification(string Reference, bool Clone);

        /// <summary>Enregistre, hors de l'interface ; rend la référence de l'enregistrement.</summary>
        protected abstract string Enregistrer(DesignProgress.Traitment Traitment);

        /// <summary>Montre la fenêtre de la fiche avec le titre du mode (après le chargement).</summary>
        protected void Montrer()
        {
            if (_Fenetre == null) CreateRecordWindow(_Proprietaire ?? Form.ActiveForm);
            _Fenetre.Text = _Creation ? GetTitleOnCreate() : GetTitleOnUpdate();
            if (!_Fenetre.Visible)
            {
                _Fenetre.ShowOwned(_Proprietaire);
                if (ContainerShown != null) ContainerShown(this, EventArgs.Empty);
            }
        }

        /// <summary>Passe la fiche en modification de l'enregistrement Reference (après une création enregistrée).</summary>
        protected void DevenirModification(string Reference)
        {
            _Reference = Reference ?? "";
            _Creation = string.IsNullOrEmpty(Reference);
        }

        public bool GetIfRecordValidated() { return _Valide; }

        public string GetActiveReference()
        {
            return _Reference == null ? "" : Convert.ToString(_Reference, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Le bouton Valider : vérification, enregistrement hors de l'interface, puis fermeture de la fenêtre.</summary>
        internal void Valider()
        {
            if (!CheckData()) return;
            string reference = null;
            SGBDM.Action(_Fenetre,
                c => reference = Enregistrer(c.ProgressTraitment as DesignProgress.Traitment ?? new DesignProgress.Traitment()),
                t =>
                {
                    DevenirModification(reference);
                    _Valide = true;
                    _Fenetre.DialogResult = DialogResult.OK;
                    _Fenetre.Close();
                });
        }

        /// <summary>La fenêtre d'une fiche : la fiche, et les boutons Valider et Annuler.</summary>
        public class RecordWindow : VForm, IBrowseRecordFormTemplateContainer
        {
            readonly RecordTemplate _Fiche;
            readonly VButtonTemplate _Valider;
            readonly VButtonTemplate _Annuler;

            public RecordWindow(RecordTemplate Fiche)
            {
                _Fiche = Fiche;
                Panel bas = new Panel { Dock = DockStyle.Bottom, Height = 40 };
                _Valider = new VButtonTemplate { ButtonTemplate = VButtonTemplateType.OK, Text = LoadPack.Translate("&Valider"), Size = new Size(90, 28) };
                _Annuler = new VButtonTemplate { ButtonTemplate = VButtonTemplateType.Annuler, Text = LoadPack.Translate("&Annuler"), Size = new Size(90, 28) };
                _Valider.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                _Annuler.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                _Valider.DialogResult = DialogResult.None;
                _Annuler.DialogResult = DialogResult.Cancel;
                bas.Controls.Add(_Valider);
                bas.Controls.Add(_Annuler);
                _Valider.Click += (s, e) => _Fiche.Valider();
                _Annuler.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
                CancelButton = _Annuler;
                Fiche.Dock = DockStyle.Fill;
                Size taille = Fiche.Size;
                ClientSize = new Size(Math.Max(taille.Width, 220), taille.Height + bas.Height);
                Controls.Add(Fiche);
                Controls.Add(bas);
                bas.Layout += (s, e) =>
                {
                    _Annuler.Location = new Point(bas.ClientSize.Width - _Annuler.Width - 8, 6);
                    _Valider.Location = new Point(_Annuler.Left - _Valider.Width - 6, 6);
                };
                StartPosition = FormStartPosition.CenterParent;
            }

            public IBrowseRecordFormTemplate GetContain() { return _Fiche; }

            /// <summary>La position et la taille sont gardées pour chaque type de fiche (chacune a sa taille).</summary>
            protected override string NomPosition { get { return base.NomPosition + "." + _Fiche.GetType().FullName; } }
        }
    }
}
