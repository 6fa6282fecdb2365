/*
 * Shows the archived grand totals per ticket, per day and per period for one station number (NUR)
 * and a date range, in three tabbed browse lists. The constructor attaches display formatters to
 * the code and per-rate amount columns. The load handler presets the station number from the
 * current service. Every change of station, either date or tab goes through calculFiltre, which
 * rebuilds the SQL filter of the visible list only and reloads that list when its filter text has
 * changed.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using AvForm;
using AvSaisie.Lieur;
using LienSGBDM;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet.ParamsControl;
using VegaControl;

namespace Ventes
{
    public class GrandX : VForm
    {
        private IContainer components = null;
        private VegaControl.Templates.VButtonTemplate vButtonTemplate1;
        private Browse.Browse bGT;
        private Browse.Browse bGJ;
        private Browse.Browse bGM;
        private Browse.BrowseColumnHeader bGTCode;
        private Browse.BrowseColumnHeader bGTGt;
        private Browse.BrowseColumnHeader bGTGtp;
        private Browse.BrowseColumnHeader bGTheurecloture;
        private Browse.BrowseColumnHeader bGTMontantpartaux;
        private Browse.BrowseColumnHeader bGJCode;
        private Browse.BrowseColumnHeader bGJGt;
        private Browse.BrowseColumnHeader bGJGtp;
        private Browse.BrowseColumnHeader bGJheurecloture;
        private Browse.BrowseColumnHeader bGJMontantpartaux;
        private Browse.BrowseColumnHeader bGMCode;
        private Browse.BrowseColumnHeader bGMGt;
        private Browse.BrowseColumnHeader bGMGtp;
        private Browse.BrowseColumnHeader bGMheurecloture;
        private Browse.BrowseColumnHeader bGMMontantpartaux;
        private VTabControl vTabControl1;
        private VTabPage vTabPage1;
        private VTabPage vTabPage2;
        private VTabPage vTabPage3;
        private VLabel vLabel1;
        private VNumericUpDown vNumericUpDown1;
        private VLabel vLabel2;
        private AvDate avDate1;
        private AvDate avDate2;
        private VLabel vLabel3;
        private Browse.BrowseColumnHeader bGTCodeTicket;

        public GrandX()
        {
            //
            // Requis pour la prise en charge du concepteur Windows Forms
            //
            InitializeComponent();

            bGTCode.FormatChamp = ColumnCasing.MAJUSCULES;
            // The code column reads Reader[0] as a 64-bit integer and renders it through
            // Signature.FormatNF525DocumentTicket; the cast throws if the column holds any other
            // type.
            bGTCode.procStyle = delegate(IParamsValues UserParams, IDonneeTransform IDonneeTransform, object[] Reader)
                {
                    return Signature.FormatNF525DocumentTicket((Int64)Reader[0]);
                };

            bGTCodeTicket.FormatChamp = ColumnCasing.MAJUSCULES;
            // Same formatter on no_ligvte, so the ticket reference is displayed in the same form
            // as the grand ticket code.
            bGTCodeTicket.procStyle = delegate(IParamsValues UserParams, IDonneeTransform IDonneeTransform, object[] Reader)
                {
                    return Signature.FormatNF525DocumentTicket((Int64)Reader[0]);
                };
            // LieurDebit receives the ticket grid and the ticket column index; the instance is not
            // kept in a field.
            new LieurDebit(bGT, bGTCodeTicket.Index, true);

            bGTMontantpartaux.FormatChamp = ColumnCasing.MAJUSCULES;
            // The three per-rate columns share one formatter, so every tab displays montantpartaux
            // identically.
            bGTMontantpartaux.procStyle = PTransformMontantpartaux;
            bGJMontantpartaux.FormatChamp = ColumnCasing.MAJUSCULES;
            bGJMontantpartaux.procStyle = PTransformMontantpartaux;
            bGMMontantpartaux.FormatChamp = ColumnCasing.MAJUSCULES;
            bGMMontantpartaux.procStyle = PTransformMontantpartaux;
        }

        /// <summary>
        /// Turns the packed montantpartaux text into readable text. Entries are separated by '|'
        /// and each holds rate:amount as integers, the rate in hundredths of a percent and the
        /// amount in hundredths. For example, "2000:1550" gives tva 0.2 and c 15.5, printed as
        /// "15.5 à 20.00 % " with a trailing space; decimal and percent separators follow the
        /// current culture.
        /// </summary>
        private string PTransformMontantpartaux(IParamsValues UserParams, IDonneeTransform IDonneeTransform, object[] Reader)
        {
            var l_v1 = (string)Reader[0];
            // An empty string yields an empty cell without splitting.
            if (l_v1 != "")
            {
                var l_sb = new System.Text.StringBuilder();
                foreach (var l_v2 in l_v1.Split('|'))
                {
                    var v = l_v2.Split(':');
                    // Convert.ToDecimal parses with the current culture and throws on non-numeric
                    // text; an entry without ':' throws on v[1].
                    var tva = (Convert.ToDecimal(v[0])) / 10000;
                    var c = (Convert.ToDecimal(v[1])) / 100;
                    l_sb.AppendFormat("{0} à {1:p} ", c, tva);
                }
                return l_sb.ToString();
            }
            return "";
        }

        /// <summary>
        /// All four change handlers only recompute the filter, so a tab shown later is brought up
        /// to date by its own SelectedIndexChanged.
        /// </summary>
        private void vNumericUpDown1_DataChanged(object sender, EventArgs e)
        {
            calculFiltre();
        }

        private void avDate1_DataChanged(object sender, EventArgs e)
        {
            calculFiltre();
        }

        private void avDate2_DataChanged(object sender, EventArgs e)
        {
            calculFiltre();
        }

        private void vTabControl1_SelectedIndexChanged(object sender, EventArgs e)
        {
            calculFiltre();
        }

        private void GrandX_Load(object sender, EventArgs e)
        {
            // The station number is preset to the current service's NUR before the first filter is
            // built.
            vNumericUpDown1.ValueInt = SGBDM.Replicateur.CurrentService.NUR;
            calculFiltre();
        }

        private void calculFiltre()
        {
            // Each block handles one tab; only the selected tab's browse gets a table, key column
            // and WHERE clause.
            if (vTabControl1.SelectedTab == vTabPage1)
            {
                bGT.SqlAddTable = "grandticket";
                bGT.SqlChampDeReference = "no_grandticket";
                // & 16383 keeps the low 14 bits of the key, compared with the chosen NUR (the
                // spinner's maximum is 10000). The end date moves one day forward under a strict <
                // so the whole last day counts: 1 to 31 March gives heurecloture >= 1 March and <
                // 1 April.
                var l_s = string.Format("no_grandticket & 16383 = {0} and heurecloture >= '{1}' and heurecloture < '{2}'",
                        vNumericUpDown1.ValueInt, StringSQL.FormatSQLDate(avDate1.Date),
                        StringSQL.FormatSQLDate(avDate2.Date.AddDays(1)));
                // Reloading only on a changed clause avoids a new query when the user returns to a
                // tab whose inputs are unchanged.
                if (bGT.SqlAddWhere != l_s)
                {
                    bGT.SqlAddWhere = l_s;
                    bGT.GeneListe();
                }
            }

            if (vTabControl1.SelectedTab == vTabPage2)
            {
                bGJ.SqlAddTable = "grandtotal";
                bGJ.SqlChampDeReference = "no_grandtotal";
                // Same filter as the ticket tab, applied to grandtotal keys.
                var l_s = string.Format("no_grandtotal & 16383 = {0} and heurecloture >= '{1}' and heurecloture < '{2}'",
                        vNumericUpDown1.ValueInt, StringSQL.FormatSQLDate(avDate1.Date),
                        StringSQL.FormatSQLDate(avDate2.Date.AddDays(1)));
                if (bGJ.SqlAddWhere != l_s)
                {
                    bGJ.SqlAddWhere = l_s;
                    bGJ.GeneListe();
                }
            }

            if (vTabControl1.SelectedTab == vTabPage3)
            {
                bGM.SqlAddTable = "grandtotalperiode";
                bGM.SqlChampDeReference = "no_grandtotalperiode";
                // Same filter again, applied to grandtotalperiode keys.
                var l_s = string.Format("no_grandtotalperiode & 16383 = {0} and heurecloture >= '{1}' and heurecloture < '{2}'",
                        vNumericUpDown1.ValueInt, StringSQL.FormatSQLDate(avDate1.Date),
                        StringSQL.FormatSQLDate(avDate2.Date.AddDays(1)));
                if (bGM.SqlAddWhere != l_s)
                {
                    bGM.SqlAddWhere = l_s;
                    bGM.GeneListe();
                }
            }
        }

        private void vButtonTemplate1_Click(object sender, EventArgs e)
        {
            // The Fermer template button just closes the form.
            Close();
        }

        /// <summary>
        /// Libérer les ressources utilisées.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Designer components are released only on explicit disposal, not from a finalizer.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Code généré par le Concepteur Windows Form

        /// <summary>
        /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
        /// le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        private void InitializeComponent()
        {
            this.vButtonTemplate1 = new VegaControl.Templates.VButtonTemplate();
            this.vTabControl1 = new VegaControl.VTabControl();
            this.vTabPage1 = new VegaControl.VTabPage();
            this.bGT = new Browse.Browse();
            this.bGTCode = new Browse.BrowseColumnHeader();
            this.bGTGt = new Browse.BrowseColumnHeader();
            this.bGTGtp = new Browse.BrowseColumnHeader();
            this.bGTheurecloture = new Browse.BrowseColumnHeader();
            this.bGTMontantpartaux = new Browse.BrowseColumnHeader();
            this.bGTCodeTicket = new Browse.BrowseColumnHeader();
            this.vTabPage2 = new VegaControl.VTabPage();
            this.bGJ = new Browse.Browse();
            this.bGJCode = new Browse.BrowseColumnHeader();
            this.bGJGt = new Browse.BrowseColumnHeader();
            this.bGJGtp = new Browse.BrowseColumnHeader();
            this.bGJheurecloture = new Browse.BrowseColumnHeader();
            this.bGJMontantpartaux = new Browse.BrowseColumnHeader();
            this.vTabPage3 = new VegaControl.VTabPage();
            this.bGM = new Browse.Browse();
            this.bGMCode = new Browse.BrowseColumnHeader();
            this.bGMGt = new Browse.BrowseColumnHeader();
            this.bGMGtp = new Browse.BrowseColumnHeader();
            this.bGMheurecloture = new Browse.BrowseColumnHeader();
            this.bGMMontantpartaux = new Browse.BrowseColumnHeader();
            this.vLabel1 = new VegaControl.VLabel();
            this.vNumericUpDown1 = new VegaControl.VNumericUpDown();
            this.vLabel2 = new VegaControl.VLabel();
            this.avDate1 = new AvForm.AvDate();
            this.avDate2 = new AvForm.AvDate();
            this.vLabel3 = new VegaControl.VLabel();
            this.vTabControl1.SuspendLayout();
            this.vTabPage1.SuspendLayout();
            this.vTabPage2.SuspendLayout();
            this.vTabPage3.SuspendLayout();
            this.SuspendLayout();
            // 
            // vButtonTemplate1
            // 
            this.vButtonTemplate1.ButtonTemplate = VegaControl.Templates.VButtonTemplateType.Fermer;
            this.vButtonTemplate1.Location = new System.Drawing.Point(709, 465);
            this.vButtonTemplate1.Name = "vButtonTemplate1";
            this.vButtonTemplate1.TabIndex = 1;
            this.vToolTip.SetToolTip(this.vButtonTemplate1, "Ferme la fenêtre");
            this.vButtonTemplate1.UseVisualStyleBackColor = true;
            this.vButtonTemplate1.Click += new System.EventHandler(this.vButtonTemplate1_Click);
            // 
            // vTabControl1
            // 
            this.vTabControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.vTabControl1.Controls.Add(this.vTabPage1);
            this.vTabControl1.Controls.Add(this.vTabPage2);
            this.vTabControl1.Controls.Add(this.vTabPage3);
            this.vTabControl1.Location = new System.Drawing.Point(12, 56);
            this.vTabControl1.Name = "vTabControl1";
            this.vTabControl1.SelectedIndex = 0;
            this.vTabControl1.Size = new System.Drawing.Size(772, 403);
            this.vTabControl1.TabIndex = 2;
            this.vToolTip.SetToolTip(this.vTabControl1, "");
            this.vTabControl1.SelectedIndexChanged += new System.EventHandler(this.vTabControl1_SelectedIndexChanged);
            // 
            // vTabPage1
            // 
            this.vTabPage1.Controls.Add(this.bGT);
            this.vTabPage1.Location = new System.Drawing.Point(4, 22);
            this.vTabPage1.Name = "vTabPage1";
            this.vTabPage1.Size = new System.Drawing.Size(764, 377);
            this.vTabPage1.TabIndex = 0;
            this.vTabPage1.Text = "Grand total ticket";
            this.vToolTip.SetToolTip(this.vTabPage1, "");
            // 
            // bGT
            // 
            this.bGT.ActiveLecture = false;
            this.bGT.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
            this.bGT.BackColor_ligne2 = System.Drawing.SystemColors.Window;
            this.bGT.BClone = null;
            this.bGT.BCreer = null;
            this.bGT.BLien = null;
            this.bGT.BModifier = null;
            this.bGT.BSelect = null;
            this.bGT.BSupprimer = null;
            this.bGT.ColorDisable = System.Drawing.SystemColors.GrayText;
            this.bGT.ColorFondTotal = System.Drawing.SystemColors.Window;
            this.bGT.ColorGrille = System.Drawing.Color.LightGray;
            this.bGT.ColorPreSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(233)))), ((int)(((byte)(242)))), ((int)(((byte)(250)))));
            this.bGT.ColorSelectContour = System.Drawing.SystemColors.Highlight;
            this.bGT.ColorSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(189)))), ((int)(((byte)(219)))), ((int)(((byte)(248)))));
            this.bGT.ColorTotal = System.Drawing.SystemColors.WindowText;
            this.bGT.Columns.AddRange(new Browse.BrowseColumnHeader[] {
            this.bGTCode,
            this.bGTGt,
            this.bGTGtp,
            this.bGTheurecloture,
            this.bGTMontantpartaux,
            this.bGTCodeTicket});
            this.bGT.Dock = System.Windows.Forms.DockStyle.Fill;
            this.bGT.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
            this.bGT.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
            this.bGT.GuidBrowse = "{5AFBDB41-CDC5-402D-90F6-B7243D4B35DF}";
            this.bGT.LinkedTabForms = null;
            this.bGT.Location = new System.Drawing.Point(0, 0);
            this.bGT.Metro = false;
            this.bGT.Name = "bGT";
            this.bGT.SelectNiveauTree = 0;
            this.bGT.Size = new System.Drawing.Size(764, 377);
            this.bGT.SQLLien = "";
            this.bGT.SupportLocalization = false;
            this.bGT.TabIndex = 0;
            this.bGT.TailleHeader = 20;
            this.bGT.Tailleligne = 18;
            this.bGT.TailleSupHeader = 20;
            this.bGT.Text = "browse1";
            this.vToolTip.SetToolTip(this.bGT, "");
            this.bGT.TreeColumn = null;
            this.bGT.TypeFormSaisie = "";
            // 
            // bGTCode
            // 
            this.bGTCode.AutoGt = true;
            this.bGTCode.ChampSQL = "no_grandticket";
            this.bGTCode.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGTCode.ColForeColor = System.Drawing.Color.Black;
            this.bGTCode.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGTCode.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bGTCode.IconPackImg = null;
            this.bGTCode.ImageIndex = 0;
            this.bGTCode.ListView = this.bGT;
            this.bGTCode.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bGTCode.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGTCode.Text = "Code";
            this.bGTCode.Width = 90;
            // 
            // bGTGt
            // 
            this.bGTGt.AutoGt = true;
            this.bGTGt.ChampSQL = "gt";
            this.bGTGt.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGTGt.ColForeColor = System.Drawing.Color.Black;
            this.bGTGt.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGTGt.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bGTGt.FormatChamp = RepCommon.ColumnCasing.MAJUSCULES_et_minuscules;
            this.bGTGt.IconPackImg = null;
            this.bGTGt.ListView = this.bGT;
            this.bGTGt.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bGTGt.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGTGt.Text = "Grand total ticket";
            this.bGTGt.Width = 90;
            // 
            // bGTGtp
            // 
            this.bGTGtp.AutoGt = true;
            this.bGTGtp.ChampSQL = "gtp";
            this.bGTGtp.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGTGtp.ColForeColor = System.Drawing.Color.Black;
            this.bGTGtp.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGTGtp.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bGTGtp.FormatChamp = RepCommon.ColumnCasing.MAJUSCULES_et_minuscules;
            this.bGTGtp.IconPackImg = null;
            this.bGTGtp.ListView = this.bGT;
            this.bGTGtp.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bGTGtp.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGTGtp.Text = "Grand total ticket perpétuel";
            this.bGTGtp.Width = 90;
            // 
            // bGTheurecloture
            // 
            this.bGTheurecloture.AutoGt = true;
            this.bGTheurecloture.ChampSQL = "heurecloture";
            this.bGTheurecloture.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGTheurecloture.ColForeColor = System.Drawing.Color.Black;
            this.bGTheurecloture.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGTheurecloture.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bGTheurecloture.FormatChamp = RepCommon.ColumnCasing.Standard;
            this.bGTheurecloture.IconPackImg = null;
            this.bGTheurecloture.ListView = this.bGT;
            this.bGTheurecloture.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bGTheurecloture.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGTheurecloture.Text = "Horodatage";
            this.bGTheurecloture.Width = 90;
            // 
            // bGTMontantpartaux
            // 
            this.bGTMontantpartaux.AutoGt = true;
            this.bGTMontantpartaux.ChampSQL = "montantpartaux";
            this.bGTMontantpartaux.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGTMontantpartaux.ColForeColor = System.Drawing.Color.Black;
            this.bGTMontantpartaux.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGTMontantpartaux.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bGTMontantpartaux.FormatChamp = RepCommon.ColumnCasing.RIEN;
            this.bGTMontantpartaux.IconPackImg = null;
            this.bGTMontantpartaux.ListView = this.bGT;
            this.bGTMontantpartaux.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bGTMontantpartaux.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGTMontantpartaux.Text = "Montant par taux";
            this.bGTMontantpartaux.Width = 180;
            // 
            // bGTCodeTicket
            // 
            this.bGTCodeTicket.AutoGt = true;
            this.bGTCodeTicket.ChampSQL = "no_ligvte";
            this.bGTCodeTicket.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGTCodeTicket.ColForeColor = System.Drawing.Color.Black;
            this.bGTCodeTicket.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGTCodeTicket.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bGTCodeTicket.FormatChamp = RepCommon.ColumnCasing.MAJUSCULES;
            this.bGTCodeTicket.IconPackImg = null;
            this.bGTCodeTicket.ListView = this.bGT;
            this.bGTCodeTicket.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bGTCodeTicket.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGTCodeTicket.Text = "Code du ticket";
            this.bGTCodeTicket.Width = 90;
            // 
            // vTabPage2
            // 
            this.vTabPage2.Controls.Add(this.bGJ);
            this.vTabPage2.Location = new System.Drawing.Point(4, 22);
            this.vTabPage2.Name = "vTabPage2";
            this.vTabPage2.Size = new System.Drawing.Size(764, 377);
            this.vTabPage2.TabIndex = 1;
            this.vTabPage2.Text = "Grand total journalier";
            this.vToolTip.SetToolTip(this.vTabPage2, "");
            // 
            // bGJ
            // 
            this.bGJ.ActiveLecture = false;
            this.bGJ.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
            this.bGJ.BackColor_ligne2 = System.Drawing.SystemColors.Window;
            this.bGJ.BClone = null;
            this.bGJ.BCreer = null;
            this.bGJ.BLien = null;
            this.bGJ.BModifier = null;
            this.bGJ.BSelect = null;
            this.bGJ.BSupprimer = null;
            this.bGJ.ColorDisable = System.Drawing.SystemColors.GrayText;
            this.bGJ.ColorFondTotal = System.Drawing.SystemColors.Window;
            this.bGJ.ColorGrille = System.Drawing.Color.LightGray;
            this.bGJ.ColorPreSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(233)))), ((int)(((byte)(242)))), ((int)(((byte)(250)))));
            this.bGJ.ColorSelectContour = System.Drawing.SystemColors.Highlight;
            this.bGJ.ColorSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(189)))), ((int)(((byte)(219)))), ((int)(((byte)(248)))));
            this.bGJ.ColorTotal = System.Drawing.SystemColors.WindowText;
            this.bGJ.Columns.AddRange(new Browse.BrowseColumnHeader[] {
            this.bGJCode,
            this.bGJGt,
            this.bGJGtp,
            this.bGJheurecloture,
            this.bGJMontantpartaux});
            this.bGJ.Dock = System.Windows.Forms.DockStyle.Fill;
            this.bGJ.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
            this.bGJ.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
            this.bGJ.GuidBrowse = "{15E7D6AD-2D67-4AA5-BBF8-F91FA1A4435C}";
            this.bGJ.LinkedTabForms = null;
            this.bGJ.Location = new System.Drawing.Point(0, 0);
            this.bGJ.Metro = false;
            this.bGJ.Name = "bGJ";
            this.bGJ.SelectNiveauTree = 0;
            this.bGJ.Size = new System.Drawing.Size(764, 377);
            this.bGJ.SQLLien = "";
            this.bGJ.SupportLocalization = false;
            this.bGJ.TabIndex = 9;
            this.bGJ.TailleHeader = 20;
            this.bGJ.Tailleligne = 18;
            this.bGJ.TailleSupHeader = 20;
            this.bGJ.Text = "browse2";
            this.vToolTip.SetToolTip(this.bGJ, "");
            this.bGJ.TreeColumn = null;
            this.bGJ.TypeFormSaisie = "";
            // 
            // bGJCode
            // 
            this.bGJCode.AutoGt = true;
            this.bGJCode.ChampSQL = "code_grandtotal";
            this.bGJCode.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGJCode.ColForeColor = System.Drawing.Color.Black;
            this.bGJCode.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGJCode.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bGJCode.FormatChamp = RepCommon.ColumnCasing.RIEN;
            this.bGJCode.IconPackImg = null;
            this.bGJCode.ImageIndex = 0;
            this.bGJCode.ListView = this.bGJ;
            this.bGJCode.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bGJCode.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGJCode.Text = "Code";
            this.bGJCode.Width = 90;
            // 
            // bGJGt
            // 
            this.bGJGt.AutoGt = true;
            this.bGJGt.ChampSQL = "gt";
            this.bGJGt.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGJGt.ColForeColor = System.Drawing.Color.Black;
            this.bGJGt.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGJGt.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bGJGt.FormatChamp = RepCommon.ColumnCasing.MAJUSCULES_et_minuscules;
            this.bGJGt.IconPackImg = null;
            this.bGJGt.ListView = this.bGJ;
            this.bGJGt.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bGJGt.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGJGt.Text = "Grand total journalier";
            this.bGJGt.Width = 90;
            // 
            // bGJGtp
            // 
            this.bGJGtp.AutoGt = true;
            this.bGJGtp.ChampSQL = "gtp";
            this.bGJGtp.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGJGtp.ColForeColor = System.Drawing.Color.Black;
            this.bGJGtp.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGJGtp.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bGJGtp.FormatChamp = RepCommon.ColumnCasing.MAJUSCULES_et_minuscules;
            this.bGJGtp.IconPackImg = null;
            this.bGJGtp.ListView = this.bGJ;
            this.bGJGtp.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bGJGtp.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGJGtp.Text = "Grand total journalier perpétuel";
            this.bGJGtp.Width = 90;
            // 
            // bGJheurecloture
            // 
            this.bGJheurecloture.AutoGt = true;
            this.bGJheurecloture.ChampSQL = "heurecloture";
            this.bGJheurecloture.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGJheurecloture.ColForeColor = System.Drawing.Color.Black;
            this.bGJheurecloture.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGJheurecloture.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bGJheurecloture.FormatChamp = RepCommon.ColumnCasing.Standard;
            this.bGJheurecloture.IconPackImg = null;
            this.bGJheurecloture.ListView = this.bGJ;
            this.bGJheurecloture.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bGJheurecloture.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGJheurecloture.Text = "Horodatage";
            this.bGJheurecloture.Width = 90;
            // 
            // bGJMontantpartaux
            // 
            this.bGJMontantpartaux.AutoGt = true;
            this.bGJMontantpartaux.ChampSQL = "montantpartaux";
            this.bGJMontantpartaux.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGJMontantpartaux.ColForeColor = System.Drawing.Color.Black;
            this.bGJMontantpartaux.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGJMontantpartaux.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bGJMontantpartaux.FormatChamp = RepCommon.ColumnCasing.RIEN;
            this.bGJMontantpartaux.IconPackImg = null;
            this.bGJMontantpartaux.ListView = this.bGJ;
            this.bGJMontantpartaux.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bGJMontantpartaux.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGJMontantpartaux.Text = "Montant par taux";
            this.bGJMontantpartaux.Width = 180;
            // 
            // vTabPage3
            // 
            this.vTabPage3.Controls.Add(this.bGM);
            this.vTabPage3.Location = new System.Drawing.Point(4, 22);
            this.vTabPage3.Name = "vTabPage3";
            this.vTabPage3.Size = new System.Drawing.Size(764, 377);
            this.vTabPage3.TabIndex = 2;
            this.vTabPage3.Text = "Grand total mensuel";
            this.vToolTip.SetToolTip(this.vTabPage3, "");
            // 
            // bGM
            // 
            this.bGM.ActiveLecture = false;
            this.bGM.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
            this.bGM.BackColor_ligne2 = System.Drawing.SystemColors.Window;
            this.bGM.BClone = null;
            this.bGM.BCreer = null;
            this.bGM.BLien = null;
            this.bGM.BModifier = null;
            this.bGM.BSelect = null;
            this.bGM.BSupprimer = null;
            this.bGM.ColorDisable = System.Drawing.SystemColors.GrayText;
            this.bGM.ColorFondTotal = System.Drawing.SystemColors.Window;
            this.bGM.ColorGrille = System.Drawing.Color.LightGray;
            this.bGM.ColorPreSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(233)))), ((int)(((byte)(242)))), ((int)(((byte)(250)))));
            this.bGM.ColorSelectContour = System.Drawing.SystemColors.Highlight;
            this.bGM.ColorSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(189)))), ((int)(((byte)(219)))), ((int)(((byte)(248)))));
            this.bGM.ColorTotal = System.Drawing.SystemColors.WindowText;
            this.bGM.Columns.AddRange(new Browse.BrowseColumnHeader[] {
            this.bGMCode,
            this.bGMGt,
            this.bGMGtp,
            this.bGMheurecloture,
            this.bGMMontantpartaux});
            this.bGM.Dock = System.Windows.Forms.DockStyle.Fill;
            this.bGM.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
            this.bGM.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
            this.bGM.GuidBrowse = "{2860BB9C-9DE6-49EB-B91E-C04F1B2FF39F}";
            this.bGM.LinkedTabForms = null;
            this.bGM.Location = new System.Drawing.Point(0, 0);
            this.bGM.Metro = false;
            this.bGM.Name = "bGM";
            this.bGM.SelectNiveauTree = 0;
            this.bGM.Size = new System.Drawing.Size(764, 377);
            this.bGM.SQLLien = "";
            this.bGM.SupportLocalization = false;
            this.bGM.TabIndex = 10;
            this.bGM.TailleHeader = 20;
            this.bGM.Tailleligne = 18;
            this.bGM.TailleSupHeader = 20;
            this.bGM.Text = "browse3";
            this.vToolTip.SetToolTip(this.bGM, "");
            this.bGM.TreeColumn = null;
            this.bGM.TypeFormSaisie = "";
            // 
            // bGMCode
            // 
            this.bGMCode.AutoGt = true;
            this.bGMCode.ChampSQL = "code_grandtotalperiode";
            this.bGMCode.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGMCode.ColForeColor = System.Drawing.Color.Black;
            this.bGMCode.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGMCode.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bGMCode.FormatChamp = RepCommon.ColumnCasing.RIEN;
            this.bGMCode.IconPackImg = null;
            this.bGMCode.ImageIndex = 0;
            this.bGMCode.ListView = this.bGM;
            this.bGMCode.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bGMCode.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGMCode.Text = "Code";
            this.bGMCode.Width = 90;
            // 
            // bGMGt
            // 
            this.bGMGt.AutoGt = true;
            this.bGMGt.ChampSQL = "gt";
            this.bGMGt.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGMGt.ColForeColor = System.Drawing.Color.Black;
            this.bGMGt.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGMGt.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bGMGt.FormatChamp = RepCommon.ColumnCasing.MAJUSCULES_et_minuscules;
            this.bGMGt.IconPackImg = null;
            this.bGMGt.ListView = this.bGM;
            this.bGMGt.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bGMGt.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGMGt.Text = "Grand total mensuel";
            this.bGMGt.Width = 90;
            // 
            // bGMGtp
            // 
            this.bGMGtp.AutoGt = true;
            this.bGMGtp.ChampSQL = "gtp";
            this.bGMGtp.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGMGtp.ColForeColor = System.Drawing.Color.Black;
            this.bGMGtp.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGMGtp.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bGMGtp.FormatChamp = RepCommon.ColumnCasing.MAJUSCULES_et_minuscules;
            this.bGMGtp.IconPackImg = null;
            this.bGMGtp.ListView = this.bGM;
            this.bGMGtp.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bGMGtp.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGMGtp.Text = "Grand total mensuel perpétuel";
            this.bGMGtp.Width = 90;
            // 
            // bGMheurecloture
            // 
            this.bGMheurecloture.AutoGt = true;
            this.bGMheurecloture.ChampSQL = "heurecloture";
            this.bGMheurecloture.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGMheurecloture.ColForeColor = System.Drawing.Color.Black;
            this.bGMheurecloture.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGMheurecloture.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bGMheurecloture.FormatChamp = RepCommon.ColumnCasing.Standard;
            this.bGMheurecloture.IconPackImg = null;
            this.bGMheurecloture.ListView = this.bGM;
            this.bGMheurecloture.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bGMheurecloture.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGMheurecloture.Text = "Horodatage";
            this.bGMheurecloture.Width = 90;
            // 
            // bGMMontantpartaux
            // 
            this.bGMMontantpartaux.AutoGt = true;
            this.bGMMontantpartaux.ChampSQL = "montantpartaux";
            this.bGMMontantpartaux.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGMMontantpartaux.ColForeColor = System.Drawing.Color.Black;
            this.bGMMontantpartaux.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGMMontantpartaux.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bGMMontantpartaux.FormatChamp = RepCommon.ColumnCasing.RIEN;
            this.bGMMontantpartaux.IconPackImg = null;
            this.bGMMontantpartaux.ListView = this.bGM;
            this.bGMMontantpartaux.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bGMMontantpartaux.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bGMMontantpartaux.Text = "Montant par taux";
            this.bGMMontantpartaux.Width = 180;
            // 
            // vLabel1
            // 
            this.vLabel1.Location = new System.Drawing.Point(13, 19);
            this.vLabel1.Name = "vLabel1";
            this.vLabel1.Size = new System.Drawing.Size(67, 21);
            this.vLabel1.TabIndex = 3;
            this.vLabel1.Text = "Poste (NUR)";
            this.vLabel1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.vToolTip.SetToolTip(this.vLabel1, "");
            // 
            // vNumericUpDown1
            // 
            this.vNumericUpDown1.BackColor = System.Drawing.SystemColors.Window;
            this.vNumericUpDown1.ForeColor = System.Drawing.SystemColors.WindowText;
            this.vNumericUpDown1.Location = new System.Drawing.Point(97, 19);
            this.vNumericUpDown1.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
            this.vNumericUpDown1.Name = "vNumericUpDown1";
            this.vNumericUpDown1.Size = new System.Drawing.Size(100, 21);
            this.vNumericUpDown1.TabIndex = 4;
            this.vToolTip.SetToolTip(this.vNumericUpDown1, "");
            this.vNumericUpDown1.DataChanged += new System.EventHandler(this.vNumericUpDown1_DataChanged);
            // 
            // vLabel2
            // 
            this.vLabel2.Location = new System.Drawing.Point(258, 19);
            this.vLabel2.Name = "vLabel2";
            this.vLabel2.Size = new System.Drawing.Size(144, 21);
            this.vLabel2.TabIndex = 5;
            this.vLabel2.Text = "Période d\'archivage du";
            this.vLabel2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.vToolTip.SetToolTip(this.vLabel2, "");
            // 
            // avDate1
            // 
            this.avDate1.BackColor = System.Drawing.SystemColors.Control;
            this.avDate1.DateMin = null;
            this.avDate1.Location = new System.Drawing.Point(408, 19);
            this.avDate1.Name = "avDate1";
            this.avDate1.Size = new System.Drawing.Size(101, 21);
            this.avDate1.TabIndex = 6;
            this.vToolTip.SetToolTip(this.avDate1, "");
            this.avDate1.DataChanged += new System.EventHandler(this.avDate1_DataChanged);
            // 
            // avDate2
            // 
            this.avDate2.BackColor = System.Drawing.SystemColors.Control;
            this.avDate2.DateMin = this.avDate1;
            this.avDate2.Location = new System.Drawing.Point(561, 19);
            this.avDate2.Name = "avDate2";
            this.avDate2.Size = new System.Drawing.Size(101, 21);
            this.avDate2.TabIndex = 7;
            this.vToolTip.SetToolTip(this.avDate2, "");
            this.avDate2.DataChanged += new System.EventHandler(this.avDate2_DataChanged);
            // 
            // vLabel3
            // 
            this.vLabel3.Location = new System.Drawing.Point(515, 19);
            this.vLabel3.Name = "vLabel3";
            this.vLabel3.Size = new System.Drawing.Size(19, 21);
            this.vLabel3.TabIndex = 8;
            this.vLabel3.Text = "au";
            this.vLabel3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.vToolTip.SetToolTip(this.vLabel3, "");
            // 
            // GrandX
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(796, 500);
            this.Controls.Add(this.vLabel3);
            this.Controls.Add(this.avDate2);
            this.Controls.Add(this.avDate1);
            this.Controls.Add(this.vLabel2);
            this.Controls.Add(this.vNumericUpDown1);
            this.Controls.Add(this.vLabel1);
            this.Controls.Add(this.vTabControl1);
            this.Controls.Add(this.vButtonTemplate1);
            this.Name = "GrandX";
            this.Text = "Analyse des grands totaux";
            this.vToolTip.SetToolTip(this, "");
            this.Load += new System.EventHandler(this.GrandX_Load);
            this.vTabControl1.ResumeLayout(false);
            this.vTabPage1.ResumeLayout(false);
            this.vTabPage2.ResumeLayout(false);
            this.vTabPage3.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
