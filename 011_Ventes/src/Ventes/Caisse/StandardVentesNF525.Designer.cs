using System.Drawing;
using System.Windows.Forms;

namespace Ventes
{
    public partial class StandardVentesNF525
    {
        private System.ComponentModel.IContainer components = null;
        private VegaControl.VLabel vLabelTitre;
        private VegaControl.VLabel vLabelNDebit;
        private VegaControl.VTextBox vTextNDebit;
        private VegaControl.VButton vButtonListeDebit;
        private VegaControl.VLabel vLabelCaissier;
        private AvTextBox.AvRechFile avRechCaissier;
        private VegaControl.VLabel vLabelTicket;
        private VegaControl.VComboBox vComboTicket;
        private VegaControl.VLabel vLabelRecherche;
        private VegaControl.VTextBox vTextRecherche;
        private VegaControl.VSplitContainer vSplitDroite;
        private VegaControl.VSplitContainer vSplitBas;
        private VegaControl.VSplitContainer vSplitListes;
        private VegaControl.VSplitContainer vSplitInfo;
        private BDetailVente bDetailVente;
        private BReglementVente bReglementVente;
        private PanneauInformation vInformation;
        private Diaporama vDiaporama;
        private GestionVte.Tactile.PanneauTactile vTactileBas;
        private GestionVte.Tactile.PanneauTactile vTactileDroite;
        private VegaControl.VLabel vLabelNote;
        private VegaControl.VTextBox vTextNote;
        private VegaControl.VLabel vLabelPhase;
        private VegaControl.VLabel vLabelTotal;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.vLabelTitre = new VegaControl.VLabel();
            this.vLabelNDebit = new VegaControl.VLabel();
            this.vTextNDebit = new VegaControl.VTextBox();
            this.vButtonListeDebit = new VegaControl.VButton();
            this.vLabelCaissier = new VegaControl.VLabel();
            this.avRechCaissier = new AvTextBox.AvRechFile();
            this.vLabelTicket = new VegaControl.VLabel();
            this.vComboTicket = new VegaControl.VComboBox();
            this.vLabelRecherche = new VegaControl.VLabel();
            this.vTextRecherche = new VegaControl.VTextBox();
            this.vSplitDroite = new VegaControl.VSplitContainer();
            this.vSplitBas = new VegaControl.VSplitContainer();
            this.vSplitListes = new VegaControl.VSplitContainer();
            this.vSplitInfo = new VegaControl.VSplitContainer();
            this.bDetailVente = new BDetailVente();
            this.bReglementVente = new BReglementVente();
            this.vInformation = new PanneauInformation();
            this.vDiaporama = new Diaporama();
            this.vTactileBas = new GestionVte.Tactile.PanneauTactile();
            this.vTactileDroite = new GestionVte.Tactile.PanneauTactile();
            this.vLabelNote = new VegaControl.VLabel();
            this.vTextNote = new VegaControl.VTextBox();
            this.vLabelPhase = new VegaControl.VLabel();
            this.vLabelTotal = new VegaControl.VLabel();
            ((System.ComponentModel.ISupportInitialize)(this.vSplitDroite)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.vSplitBas)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.vSplitListes)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.vSplitInfo)).BeginInit();
            this.vSplitDroite.Panel1.SuspendLayout();
            this.vSplitDroite.Panel2.SuspendLayout();
            this.vSplitDroite.SuspendLayout();
            this.vSplitBas.Panel1.SuspendLayout();
            this.vSplitBas.Panel2.SuspendLayout();
            this.vSplitBas.SuspendLayout();
            this.vSplitListes.SuspendLayout();
            this.vSplitInfo.SuspendLayout();
            this.SuspendLayout();
            // 
            // vLabelTitre
            // 
            this.vLabelTitre.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.vLabelTitre.Font = new Font("Microsoft Sans Serif", 11F, FontStyle.Bold);
            this.vLabelTitre.Location = new Point(12, 8);
            this.vLabelTitre.Name = "vLabelTitre";
            this.vLabelTitre.Size = new Size(1000, 22);
            // 
            // vLabelNDebit / vTextNDebit / vButtonListeDebit
            // 
            this.vLabelNDebit.Location = new Point(12, 40);
            this.vLabelNDebit.Name = "vLabelNDebit";
            this.vLabelNDebit.Size = new Size(50, 16);
            this.vLabelNDebit.Text = "Débit";
            this.vTextNDebit.Location = new Point(64, 37);
            this.vTextNDebit.Name = "vTextNDebit";
            this.vTextNDebit.Size = new Size(110, 20);
            this.vTextNDebit.TabIndex = 0;
            this.vToolTip.SetToolTip(this.vTextNDebit, "Numéro du débit (caisse-numéro) ; Tab sur le numéro proposé : nouveau débit ; F3 : débits en attente");
            this.vButtonListeDebit.Location = new Point(178, 35);
            this.vButtonListeDebit.Name = "vButtonListeDebit";
            this.vButtonListeDebit.Size = new Size(28, 24);
            this.vButtonListeDebit.TabIndex = 1;
            this.vButtonListeDebit.TabStop = false;
            this.vButtonListeDebit.Text = "…";
            this.vToolTip.SetToolTip(this.vButtonListeDebit, "Débits en attente (F3)");
            // 
            // vLabelCaissier / avRechCaissier
            // 
            this.vLabelCaissier.Location = new Point(220, 40);
            this.vLabelCaissier.Name = "vLabelCaissier";
            this.vLabelCaissier.Size = new Size(60, 16);
            this.vLabelCaissier.Text = "Caissier";
            this.avRechCaissier.Location = new Point(282, 37);
            this.avRechCaissier.Name = "avRechCaissier";
            this.avRechCaissier.Size = new Size(220, 21);
            this.avRechCaissier.TableToUse = AvTextBox.AvRechFile.table.Vendeur;
            this.avRechCaissier.TabIndex = 2;
            this.avRechCaissier.Enabled = false;
            // 
            // vLabelTicket / vComboTicket
            // 
            this.vLabelTicket.Location = new Point(520, 40);
            this.vLabelTicket.Name = "vLabelTicket";
            this.vLabelTicket.Size = new Size(50, 16);
            this.vLabelTicket.Text = "Ticket";
            this.vComboTicket.DropDownStyle = ComboBoxStyle.DropDownList;
            this.vComboTicket.Items.AddRange(new object[] {
                LoadResources.LoadPack.Translate("Pas de ticket"),
                LoadResources.LoadPack.Translate("Ticket"),
                LoadResources.LoadPack.Translate("Facture"),
                LoadResources.LoadPack.Translate("Ticket et ticket sans prix"),
                LoadResources.LoadPack.Translate("Ticket et duplicata")});
            this.vComboTicket.Location = new Point(572, 37);
            this.vComboTicket.Name = "vComboTicket";
            this.vComboTicket.Size = new Size(190, 21);
            this.vComboTicket.TabIndex = 3;
            this.vComboTicket.TabStop = false;
            // 
            // vLabelRecherche / vTextRecherche
            // 
            this.vLabelRecherche.Location = new Point(12, 72);
            this.vLabelRecherche.Name = "vLabelRecherche";
            this.vLabelRecherche.Size = new Size(50, 16);
            this.vLabelRecherche.Text = "&Article";
            this.vTextRecherche.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.vTextRecherche.Enabled = false;
            this.vTextRecherche.Font = new Font("Microsoft Sans Serif", 12F);
            this.vTextRecherche.Location = new Point(64, 66);
            this.vTextRecherche.Name = "vTextRecherche";
            this.vTextRecherche.Size = new Size(948, 26);
            this.vTextRecherche.TabIndex = 4;
            this.vToolTip.SetToolTip(this.vTextRecherche, "Code barres, code d'article, de règlement ou d'action (F2 : règlements, F6 : clients, F7 : articles, FT : fin de transaction)");
            // 
            // bDetailVente / bReglementVente
            // 
            this.bDetailVente.Dock = DockStyle.Fill;
            this.bDetailVente.Name = "bDetailVente";
            this.bDetailVente.TabIndex = 0;
            this.bDetailVente.Text = "Détail du débit";
            this.bReglementVente.Dock = DockStyle.Fill;
            this.bReglementVente.Name = "bReglementVente";
            this.bReglementVente.TabIndex = 1;
            this.bReglementVente.Text = "Règlements";
            this.vSplitListes.Dock = DockStyle.Fill;
            this.vSplitListes.Name = "vSplitListes";
            this.vSplitListes.Orientation = Orientation.Horizontal;
            this.vSplitListes.Panel1.Controls.Add(this.bDetailVente);
            this.vSplitListes.Panel2.Controls.Add(this.bReglementVente);
            this.vSplitListes.Size = new Size(640, 420);
            this.vSplitListes.SplitterDistance = 260;
            // 
            // vInformation / vDiaporama
            // 
            this.vInformation.Dock = DockStyle.Fill;
            this.vInformation.Name = "vInformation";
            this.vDiaporama.Dock = DockStyle.Fill;
            this.vDiaporama.Name = "vDiaporama";
            this.vSplitInfo.Dock = DockStyle.Fill;
            this.vSplitInfo.Name = "vSplitInfo";
            this.vSplitInfo.Orientation = Orientation.Horizontal;
            this.vSplitInfo.Panel1.Controls.Add(this.vInformation);
            this.vSplitInfo.Panel2.Controls.Add(this.vDiaporama);
            this.vSplitInfo.Size = new Size(300, 420);
            this.vSplitInfo.SplitterDistance = 300;
            // 
            // vSplitBas : les listes et l'information, le clavier tactile du bas
            // 
            this.vSplitBas.Dock = DockStyle.Fill;
            this.vSplitBas.Name = "vSplitBas";
            this.vSplitBas.Orientation = Orientation.Horizontal;
            this.vSplitBas.Panel2Collapsed = true;
            this.vTactileBas.Dock = DockStyle.Fill;
            this.vTactileBas.Name = "vTactileBas";
            this.vSplitBas.Panel2.Controls.Add(this.vTactileBas);
            var centre = new VegaControl.VSplitContainer();
            centre.Dock = DockStyle.Fill;
            centre.Panel1.Controls.Add(this.vSplitListes);
            centre.Panel2.Controls.Add(this.vSplitInfo);
            centre.Size = new Size(960, 420);
            centre.SplitterDistance = 640;
            this.vSplitBas.Panel1.Controls.Add(centre);
            // 
            // vSplitDroite : le centre et le clavier tactile de droite
            // 
            this.vSplitDroite.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right)));
            this.vSplitDroite.Location = new Point(12, 98);
            this.vSplitDroite.Name = "vSplitDroite";
            this.vSplitDroite.Panel1.Controls.Add(this.vSplitBas);
            this.vSplitDroite.Panel2.Controls.Add(this.vTactileDroite);
            this.vSplitDroite.Panel2Collapsed = true;
            this.vTactileDroite.Dock = DockStyle.Fill;
            this.vTactileDroite.Name = "vTactileDroite";
            this.vSplitDroite.Size = new Size(1000, 500);
            this.vSplitDroite.TabIndex = 5;
            // 
            // vLabelNote / vTextNote
            // 
            this.vLabelNote.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.vLabelNote.Location = new Point(12, 612);
            this.vLabelNote.Name = "vLabelNote";
            this.vLabelNote.Size = new Size(60, 16);
            this.vLabelNote.Text = "Message";
            this.vTextNote.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left) | AnchorStyles.Right)));
            this.vTextNote.Enabled = false;
            this.vTextNote.Location = new Point(74, 609);
            this.vTextNote.Name = "vTextNote";
            this.vTextNote.Size = new Size(600, 20);
            this.vTextNote.TabIndex = 6;
            // 
            // vLabelPhase / vLabelTotal
            // 
            this.vLabelPhase.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left) | AnchorStyles.Right)));
            this.vLabelPhase.ForeColor = Color.DarkBlue;
            this.vLabelPhase.Location = new Point(12, 638);
            this.vLabelPhase.Name = "vLabelPhase";
            this.vLabelPhase.Size = new Size(662, 16);
            this.vLabelTotal.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.vLabelTotal.BackColor = Color.Black;
            this.vLabelTotal.Font = new Font("Microsoft Sans Serif", 18F, FontStyle.Bold);
            this.vLabelTotal.ForeColor = Color.Lime;
            this.vLabelTotal.Location = new Point(690, 604);
            this.vLabelTotal.Name = "vLabelTotal";
            this.vLabelTotal.Size = new Size(322, 56);
            this.vLabelTotal.TextAlign = ContentAlignment.MiddleRight;
            // 
            // StandardVentesNF525
            // 
            this.ClientSize = new Size(1024, 670);
            this.Controls.Add(this.vLabelTitre);
            this.Controls.Add(this.vLabelNDebit);
            this.Controls.Add(this.vTextNDebit);
            this.Controls.Add(this.vButtonListeDebit);
            this.Controls.Add(this.vLabelCaissier);
            this.Controls.Add(this.avRechCaissier);
            this.Controls.Add(this.vLabelTicket);
            this.Controls.Add(this.vComboTicket);
            this.Controls.Add(this.vLabelRecherche);
            this.Controls.Add(this.vTextRecherche);
            this.Controls.Add(this.vSplitDroite);
            this.Controls.Add(this.vLabelNote);
            this.Controls.Add(this.vTextNote);
            this.Controls.Add(this.vLabelPhase);
            this.Controls.Add(this.vLabelTotal);
            this.KeyPreview = true;
            this.Name = "StandardVentesNF525";
            this.Text = "Ventes";
            this.vSplitDroite.Panel1.ResumeLayout(false);
            this.vSplitDroite.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.vSplitDroite)).EndInit();
            this.vSplitDroite.ResumeLayout(false);
            this.vSplitBas.Panel1.ResumeLayout(false);
            this.vSplitBas.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.vSplitBas)).EndInit();
            this.vSplitBas.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.vSplitListes)).EndInit();
            this.vSplitListes.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.vSplitInfo)).EndInit();
            this.vSplitInfo.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
