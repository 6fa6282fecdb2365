/*
 * Holds two forms for a sold service. ImpressionService collects the message lines, an optional
 * expected date, 1 to 9 copies and a duplicate flag. Init prefills it from the service's info, and
 * the caller reads its properties afterwards. ModifGestionService edits a tssuivis record.
 * SetBrowseContext stores the five-value sale context, CreationMetier creates the record in the
 * background and passes it to DataLoaded, and ModificationMetier loads an existing record by
 * reference. DataLoaded shows the record's date and notes, and CheckData writes the edited values
 * back into it.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using AvForm;
using DesignProgress;
using LienSGBDM;
using LoadResources;
using RepMetier;
using RepGestionSQL;
using ralrifen_Ventes;
using TemplateRecord;
using VegaControl;
using VegaControl.Templates;

namespace GestionVteBis.TicketService
{
    /// <summary>
    /// Le ticket d'un service vendu sans fiche de suivi (retouche, gravure…) : les messages à imprimer, la date prévue, le nombre
    /// d'exemplaires et un duplicata à garder au magasin. OK imprime (la vente lit Message, DatePrevisionnel, NombreDeCopy, GetDuplicata).
    /// </summary>
    public class ImpressionService : VForm
    {
        private MetierTicketService _Service;
        private VLabel vLabelService;
        private VTextBox vTextMessage;
        private VCheckBox vCheckDate;
        private DateTimePicker vDate;
        private VLabel vLabelCopies;
        private VNumericUpDown vCopies;
        private VCheckBox vCheckDuplicata;
        private VButtonTemplate vOk;
        private VButtonTemplate vAnnuler;

        public ImpressionService()
        {
            InitializeComponent();
        }

        /// <summary>Le service vendu : son libellé, son délai (date prévue), son nombre d'exemplaires.</summary>
        public void Init(MetierTicketService Service)
        {
            _Service = Service;
            MetierTicketService.InfoServiceTicket info = Service.InfoService;
            vLabelService.Text = info.Libelle;
            // Clamps the copies into the range from 1 to Maximum, so 0 becomes 1 and 12 becomes 9,
            // because the control rejects values outside its range.
            vCopies.Value = Math.Max(1, Math.Min((int)vCopies.Maximum, info.NombreDeCopy));
            // A delay of 3 days set on the 10th gives the 13th. The box is ticked only for a
            // positive delay, so with a delay of 0 DatePrevisionnel is null.
            vDate.Value = DateTime.Today.AddDays(info.Delai);
            vCheckDate.Checked = info.Delai > 0;
        }

        /// <summary>Les lignes de message à imprimer.</summary>
        public string[] Message
        {
            // One string per typed line.
            get { return vTextMessage.Lines; }
        }

        /// <summary>La date prévue (null : pas de date).</summary>
        public DateTime? DatePrevisionnel
        {
            // Date drops the time part, so the result is midnight of the chosen day.
            get { return vCheckDate.Checked ? vDate.Value.Date : (DateTime?)null; }
        }

        public int NombreDeCopy
        {
            // Always between the control's Minimum (1) and Maximum (9).
            get { return (int)vCopies.Value; }
        }

        /// <summary>Vrai : un duplicata est imprimé en plus, pour le magasin.</summary>
        public bool GetDuplicata()
        {
            return vCheckDuplicata.Checked;
        }

        private void InitializeComponent()
        {
            this.vLabelService = new VLabel();
            this.vTextMessage = new VTextBox();
            this.vCheckDate = new VCheckBox();
            this.vDate = new DateTimePicker();
            this.vLabelCopies = new VLabel();
            this.vCopies = new VNumericUpDown();
            this.vCheckDuplicata = new VCheckBox();
            this.vOk = new VButtonTemplate();
            this.vAnnuler = new VButtonTemplate();
            this.SuspendLayout();
            this.vLabelService.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold);
            this.vLabelService.SetBounds(12, 12, 376, 18);
            this.vTextMessage.Multiline = true;
            this.vTextMessage.SetBounds(12, 36, 376, 80);
            this.vTextMessage.TabIndex = 0;
            this.vCheckDate.Text = LoadPack.Translate("Prévu le");
            this.vCheckDate.SetBounds(12, 126, 90, 20);
            this.vCheckDate.TabIndex = 1;
            this.vDate.Format = DateTimePickerFormat.Short;
            this.vDate.SetBounds(104, 124, 120, 20);
            this.vDate.TabIndex = 2;
            this.vLabelCopies.Text = LoadPack.Translate("Exemplaires");
            this.vLabelCopies.SetBounds(12, 156, 90, 16);
            this.vCopies.Minimum = 1;
            this.vCopies.Maximum = 9;
            this.vCopies.SetBounds(104, 154, 50, 20);
            this.vCopies.TabIndex = 3;
            this.vCheckDuplicata.Text = LoadPack.Translate("Duplicata pour le magasin");
            this.vCheckDuplicata.SetBounds(170, 154, 220, 20);
            this.vCheckDuplicata.TabIndex = 4;
            this.vOk.ButtonTemplate = VButtonTemplateType.OK;
            this.vOk.SetBounds(216, 186, 84, 32);
            this.vOk.Text = LoadPack.Translate("&Imprimer");
            this.vOk.TabIndex = 5;
            this.vAnnuler.ButtonTemplate = VButtonTemplateType.Annuler;
            this.vAnnuler.SetBounds(304, 186, 84, 32);
            this.vAnnuler.Text = LoadPack.Translate("&Annuler");
            this.vAnnuler.TabIndex = 6;
            this.AcceptButton = this.vOk;
            this.CancelButton = this.vAnnuler;
            this.ClientSize = new Size(400, 230);
            this.Controls.AddRange(new Control[] { vLabelService, vTextMessage, vCheckDate, vDate, vLabelCopies, vCopies, vCheckDuplicata, vOk, vAnnuler });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = LoadPack.Translate("Ticket de service");
            this.ResumeLayout(false);
        }
    }

    /// <summary>
    /// La fiche de suivi d'un service vendu (réparation…) : créée à la vente (contexte : { service, magasin, client, prix × 1000 par
    /// unité, détail de vente }), avec la date prévue et les notes pour le client ; validée, elle est enregistrée (MetierSuiviService)
    /// et son ticket est imprimé par la vente.
    /// </summary>
    public class ModifGestionService : RecordMetier
    {
        /// <summary>
        /// Starts as five nulls, so creating a record without a context gives null ids and a price
        /// of 0.
        /// </summary>
        private long?[] _Contexte = new long?[5];
        private MetierTicketService _Service;
        private VLabel vLabelService;
        private VLabel vLabelDate;
        private DateTimePicker vDate;
        private VLabel vLabelNotes;
        private VTextBox vTextNotes;
        private VCheckBox vAutre;

        public ModifGestionService()
        {
            vLabelService = new VLabel { Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold) };
            vLabelService.SetBounds(12, 12, 376, 18);
            vLabelDate = new VLabel { Text = LoadPack.Translate("Date prévue") };
            vLabelDate.SetBounds(12, 42, 90, 16);
            vDate = new DateTimePicker { Format = DateTimePickerFormat.Short };
            vDate.SetBounds(104, 40, 120, 20);
            vLabelNotes = new VLabel { Text = LoadPack.Translate("Notes pour le client") };
            vLabelNotes.SetBounds(12, 70, 376, 16);
            vTextNotes = new VTextBox { Multiline = true };
            vTextNotes.SetBounds(12, 88, 376, 90);
            vAutre = new VCheckBox { Text = LoadPack.Translate("Saisir une autre fiche après celle-ci") };
            vAutre.SetBounds(12, 186, 300, 20);
            Controls.AddRange(new Control[] { vLabelService, vLabelDate, vDate, vLabelNotes, vTextNotes, vAutre });
            Size = new Size(400, 214);
        }

        /// <summary>Le contexte de la vente : { no_ts_params, no_magasin, no_membre, prix × 1000, no_detvte }.</summary>
        public override void SetBrowseContext(object Data)
        {
            base.SetBrowseContext(Data);
            long?[] c = Data as long?[];
            // Only a long?[] with at least five entries replaces the context; anything else keeps
            // the current one.
            if (c != null && c.Length >= 5) _Contexte = c;
        }

        /// <summary>Le service vendu.</summary>
        public void Init(MetierTicketService Service)
        {
            _Service = Service;
            vLabelService.Text = Service.InfoService.Libelle;
        }

        /// <summary>Faux : la fiche se ferme après l'enregistrement (pas de saisie enchaînée).</summary>
        public void SetAgainFlag(bool Again)
        {
            vAutre.Checked = Again;
            // False unchecks the box and hides it.
            vAutre.Visible = Again;
        }

        protected override string GetSQLTableName() { return "tssuivis"; }

        protected override string GetTitleOnCreate() { return LoadPack.Translate("Fiche de suivi du service"); }

        protected override string GetTitleOnUpdate() { return LoadPack.Translate("Fiche de suivi du service"); }

        protected override CMetier CreationMetier()
        {
            MetierSuiviService suivi = null;
            // The price arrives multiplied by 1000, so 12500 becomes 12.5, and a null price
            // becomes 0.
            decimal prix = (_Contexte[3] ?? 0) / 1000m;
            // The record is created in the background and reaches the form through DataLoaded once
            // the work ends; this method itself returns null at once.
            SGBDM.Action(FindForm(), c => suivi = MetierSuiviService.CreateSuiviService(c, _Contexte[0], _Contexte[1], _Contexte[2], prix, _Contexte[4]),
                t => DataLoaded(suivi));
            return null;
        }

        protected override CMetier ModificationMetier(SQLDirectReader LoadingTraitment)
        {
            // _Reference is converted as an invariant-culture number to find the tssuivis row.
            return MetierSuiviService.LoadFromTSSuivis(new ContexteFrontEnd(LoadingTraitment), Convert.ToInt64(_Reference, CultureInfo.InvariantCulture));
        }

        protected override void DataLoaded(object LoadedData)
        {
            base.DataLoaded(LoadedData);
            MetierSuiviService suivi = LoadedData as MetierSuiviService;
            if (suivi == null) return;
            // Without a stored date, the picker keeps its current value.
            if (suivi.GetTSSuivieDatePrevue() != null) vDate.Value = suivi.GetTSSuivieDatePrevue().Value;
            vTextNotes.Lines = suivi.GetTSSuivieNoteClients();
        }

        protected override bool CheckData()
        {
            // Returns false when the current record is missing or is not a tracking record.
            MetierSuiviService suivi = Metier as MetierSuiviService;
            if (suivi == null) return false;
            // Only the day is stored, without any time part.
            suivi.SetTSSuivieDatePrevue(vDate.Value.Date);
            suivi.SetTSSuivieNoteClients(vTextNotes.Lines);
            return true;
        }
    }
}
