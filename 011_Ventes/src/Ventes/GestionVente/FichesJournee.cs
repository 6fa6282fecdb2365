/*
 * Record form for a sales day in table entvte, with its controls built in code. A day passed
 * through SetBrowseContext is returned by CreationMetier as the record to create. Without one, the
 * fields are preset and no record exists yet. ModificationMetier loads the day from _Reference,
 * and DataLoaded fills the controls and locks date and register. CheckData validates the revenue
 * target, refuses a closed or finished day, creates the day on the spot when none exists, then
 * writes the label and target into _Journee.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using AvForm;
using Browse;
using DesignProgress;
using LienSGBDM;
using Listes;
using LoadResources;
using RepCommon;
using RepGestionSQL;
using RepMetier;
using ralrifen_Ventes;
using TemplateRecord;
using VegaControl;

namespace Ventes
{
    /// <summary>
    /// La fiche d'une journée de ventes (entvte) : son magasin, sa date et sa caisse, son libellé et son objectif de C.A.
    /// Contexte : la journée à créer (MetierJourneeVente neuve, à l'ouverture de la caisse sur un jour nouveau) ou la liste des journées
    /// (création d'une journée : date, caisse ; le magasin est celui de l'utilisateur). Modification : la journée de la référence.
    /// Une journée clôturée ou terminée ne se modifie plus.
    /// </summary>
    public class ModifVenteNF525 : RecordMetier
    {
        /// <summary>
        /// The loaded or newly created day that CheckData writes into. It is null only while
        /// creating from the list.
        /// </summary>
        private MetierJourneeVente _Journee;
        /// <summary>
        /// The day supplied by the browse context, when creation starts from opening the register.
        /// </summary>
        private MetierJourneeVente _AContexte;
        private VLabel vLabelMagasin, vLabelDate, vLabelCaisse, vLabelLibelle, vLabelObjectif, vLabelEtat;
        private VTextBox vTextMagasin, vTextLibelle, vTextObjectif;
        private DateTimePicker vDate;
        private VNumericUpDown vCaisse;

        public ModifVenteNF525()
        {
            Size = new Size(400, 200);
            vLabelMagasin = Etiquette("Magasin", 12);
            vTextMagasin = new VTextBox { ReadOnly = true, TabStop = false };
            vTextMagasin.SetBounds(110, 12, 270, 20);
            vLabelDate = Etiquette("Date", 40);
            vDate = new DateTimePicker { Format = DateTimePickerFormat.Short, TabIndex = 0 };
            vDate.SetBounds(110, 40, 120, 20);
            vLabelCaisse = Etiquette("Caisse", 68);
            // The register number is limited to 1 through 99. Values coming from the token or from
            // the day are clamped to this range before being set.
            vCaisse = new VNumericUpDown { Minimum = 1, Maximum = 99, TabIndex = 1 };
            vCaisse.SetBounds(110, 68, 60, 20);
            vLabelLibelle = Etiquette("Libellé", 96);
            vTextLibelle = new VTextBox { MaxLength = 255, TabIndex = 2 };
            vTextLibelle.SetBounds(110, 96, 270, 20);
            vLabelObjectif = Etiquette("Objectif de C.A.", 124);
            vTextObjectif = new VTextBox { TabIndex = 3, TextAlign = HorizontalAlignment.Right };
            vTextObjectif.SetBounds(110, 124, 120, 20);
            vLabelEtat = new VLabel { ForeColor = Color.DarkRed };
            vLabelEtat.SetBounds(12, 156, 370, 16);
            Controls.AddRange(new Control[] { vLabelMagasin, vTextMagasin, vLabelDate, vDate, vLabelCaisse, vCaisse, vLabelLibelle, vTextLibelle, vLabelObjectif, vTextObjectif, vLabelEtat });
        }

        private VLabel Etiquette(string Texte, int y)
        {
            VLabel l = new VLabel { Text = LoadPack.Translate(Texte) };
            // The label is placed 3 pixels below the control row y to line up with the text boxes.
            l.SetBounds(12, y + 3, 96, 16);
            return l;
        }

        public override void SetBrowseContext(object Data)
        {
            base.SetBrowseContext(Data);
            _AContexte = Data as MetierJourneeVente;
        }

        protected override string GetSQLTableName() { return "entvte"; }

        protected override string GetTitleOnCreate() { return LoadPack.Translate("Nouvelle journée de ventes"); }

        protected override string GetTitleOnUpdate() { return LoadPack.Translate("Journée de ventes"); }

        protected override CMetier CreationMetier()
        {
            if (_AContexte != null) return _AContexte;
            // Depuis la liste des journées : une journée du magasin de l'utilisateur, au jour et à la caisse choisis à l'enregistrement.
            vDate.Value = DateTime.Today;
            // Token register 0 becomes 1 and 120 becomes 99, so the value always stays within the
            // control's bounds.
            vCaisse.Value = Math.Max(1, Math.Min(99, SGBDM.Replicateur.CurrentToken.CodeCaisse == 0 ? 1 : SGBDM.Replicateur.CurrentToken.CodeCaisse));
            vTextMagasin.Text = SGBDM.Replicateur.CurrentToken.NoMagasin;
            return null;
        }

        protected override CMetier ModificationMetier(SQLDirectReader LoadingTraitment)
        {
            // _Reference is read as an invariant-culture long and used as the number of the day to
            // load.
            return MetierJourneeVente.LoadEntVte(new ContexteFrontEnd(LoadingTraitment), Convert.ToInt64(_Reference, CultureInfo.InvariantCulture), false, false);
        }

        protected override void DataLoaded(object LoadedData)
        {
            base.DataLoaded(LoadedData);
            _Journee = LoadedData as MetierJourneeVente;
            // With no day, the controls keep the values set by CreationMetier.
            if (_Journee == null) return;
            vTextMagasin.Text = _Journee.GetCodeMagasin() + " " + _Journee.GetNomMagasin();
            vDate.Value = _Journee.GetEntVteDateVte();
            vCaisse.Value = Math.Max(1, Math.Min(99, (int)_Journee.GetEntVteCaisse()));
            // Once a day exists, its date and register are fixed; only the label and target stay
            // editable.
            vDate.Enabled = false;
            vCaisse.Enabled = false;
            vTextLibelle.Text = _Journee.GetEntVteLibelle();
            // The "0.##" format drops trailing zeros. In a culture with a comma decimal separator,
            // 1234.50 shows as 1234,5.
            vTextObjectif.Text = _Journee.GetEntVteObjectif().ToString("0.##", CultureInfo.CurrentCulture);
            // A closed or finished day makes the label and target read-only and shows the reason
            // in red.
            bool fermee = _Journee.IsCloture || _Journee.IsFinDeJournee;
            vTextLibelle.ReadOnly = fermee;
            vTextObjectif.ReadOnly = fermee;
            vLabelEtat.Text = _Journee.IsCloture ? LoadPack.Translate("La journée est clôturée : elle ne se modifie plus")
                : _Journee.IsFinDeJournee ? LoadPack.Translate("La journée est terminée : elle ne se modifie plus") : "";
        }

        protected override bool CheckData()
        {
            decimal objectif;
            string texte = vTextObjectif.Text.Trim();
            // An empty target means 0. Unparsable or negative text, such as "-5", is refused at
            // the target box.
            if (texte == "") objectif = 0m;
            else if (!decimal.TryParse(texte, NumberStyles.Number, CultureInfo.CurrentCulture, out objectif) || objectif < 0)
            {
                new VCtrlHotSpot(vTextObjectif, 150994945);
                return false;
            }
            // The closed-day check comes after the target is parsed. The two flags go to
            // ListeVentesNF525.VerificationCloture and the save is refused.
            if (_Journee != null && (_Journee.IsCloture || _Journee.IsFinDeJournee))
            {
                ListeVentesNF525.VerificationCloture(_Journee.IsCloture, _Journee.IsFinDeJournee, FindForm());
                return false;
            }
            if (_Journee == null)
            {
                // Création depuis la liste : la journée est faite maintenant, au jour et à la caisse choisis.
                MetierJourneeVente nouvelle = null;
                DateTime jour = vDate.Value.Date;
                short caisse = (short)vCaisse.Value;
                // The store is the token's NoMagasin, or the user's No_Magasin when the token's is
                // empty, parsed as an invariant long.
                long magasin = Convert.ToInt64(SGBDM.Replicateur.CurrentToken.NoMagasin == "" ? Parametre.CurrentUser.Params.No_Magasin : SGBDM.Replicateur.CurrentToken.NoMagasin, CultureInfo.InvariantCulture);
                nouvelle = MetierJourneeVente.CreateMetierJourneeVente(new ContexteFrontEnd(new Traitment()), jour, magasin, caisse, false, false, false);
                // If no day can be created, the save is refused.
                if (nouvelle == null) return false;
                // DataLoaded overwrites the text boxes with the new day's values. The typed label
                // and target text are therefore saved here and put back afterwards.
                string libelle = vTextLibelle.Text;
                // This also sets _Journee and locks date and register, so the lines below write
                // into the new day.
                DataLoaded(nouvelle);
                vTextLibelle.Text = libelle;
                vTextObjectif.Text = texte;
            }
            // The label is stored trimmed, and the target is the value parsed above.
            _Journee.SetEntVteLibelle(vTextLibelle.Text.Trim());
            _Journee.SetEntVteObjectif(objectif);
            return true;
        }
    }
}
