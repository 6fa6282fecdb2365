using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Browse;
using DesignProgress;
using LienSGBDM;
using Listes;
using LoadResources;
using RepCommon;
using RepGestionBase;
using ralrifen_Ventes;
using Ventes.GestionVente;
using Ventes.Statistiques;
using VegaControl;
using VegaControl.Templates;

namespace Ventes
{
    /// <summary>
    /// Journées de ventes et tickets (NF525) : la mise en page (InitializeComponent), les requêtes des trois listes et les
    /// traitements de leurs lignes (icônes, arbre), les boutons de la journée (débits, création, modification, statistiques).
    /// Liste du haut (browse1) : une ligne par journée (magasin, date, caisse) avec le C.A., l'objectif, le réalisé, les passages
    /// et l'état ; onglet « Tickets » (browse2) : les débits de la journée choisie ; onglet « Suivi » (browse3) : les chaînes de
    /// tickets annulés et modifiés (le ticket d'origine, son annulation, son remplaçant).
    /// </summary>
    public partial class ListeVentesNF525
    {
        // Données personnalisées (SqlAddColSelect) des tickets, dans cet ordre.
        const int CustomFlag = 0, CustomAnnule = 1, CustomCompensation = 2, CustomMembre = 3, CustomTypeVente = 4, CustomNegatif = 5, CustomErreur = 6, CustomChaine = 7;

        /// <summary>Le C.A. réalisé d'une journée : les articles des tickets validés, hors annulations et ventes extérieures.</summary>
        const string SqlRealise = "(SELECT COALESCE(SUM(dr.pvt - dr.remise), 0) FROM detvte AS dr JOIN ligvte AS lr ON (lr.no_ligvte = dr.no_ligvte) " +
            "WHERE lr.no_entvte = e.no_entvte AND lr.flag & 3 = 0 AND lr.annulation = false AND lr.no_ligvteann IS NULL AND lr.typevente & 1 <> 1 " +
            "AND lr.quarantaine = 0 AND dr.quarantaine = 0)";

        /// <summary>Les colonnes d'un ticket communes aux deux onglets : données personnalisées (format : {0} masque, {1} crédit).</summary>
        const string SqlCustomTicket = "l.flag, (l.annulation OR l.no_ligvteann IS NOT NULL), " +
            "(SELECT COUNT(*) FROM modreg AS mc JOIN reglement AS rc ON (rc.no_reglement = mc.no_reglement) WHERE mc.no_ligvte = l.no_ligvte AND mc.quarantaine = 0 AND rc.flag & {0} = {1}), " +
            "COALESCE(l.no_membre, ca.no_membre, 0), l.typevente, " +
            "(SELECT COUNT(*) FROM detvte AS dn JOIN article AS an ON (an.no_article = dn.no_article) WHERE dn.no_ligvte = l.no_ligvte AND dn.quarantaine = 0 AND an.stock < 0), " +
            "(SELECT COUNT(*) FROM detvte AS de WHERE de.no_ligvte = l.no_ligvte AND de.quarantaine = 0 AND l.flag & 1 = 0 AND de.maj <> 2)";

        const string SqlTablesTicket = "ligvte AS l LEFT JOIN entvte AS e ON (e.no_entvte = l.no_entvte) LEFT JOIN magasin AS mag ON (mag.no_magasin = e.no_magasin) " +
            "LEFT JOIN carte AS ca ON (ca.no_carte = l.no_carte) LEFT JOIN membre AS me ON (me.no_membre = COALESCE(l.no_membre, ca.no_membre))";

        /// <summary>Total des règlements comptés en C.A. (format : {0} masque, {1} remise, {2} bon d'achat, {3} date d'activation, {4} option).</summary>
        const string SqlTotalCa = "(SELECT COALESCE(SUM(mt.rg), 0) FROM modreg AS mt LEFT JOIN reglement AS rt ON (rt.no_reglement = mt.no_reglement) " +
            "WHERE mt.no_ligvte = l.no_ligvte AND mt.quarantaine = 0 AND rt.flag & {1} <> {1} AND NOT (rt.flag & {0} = {2} AND e.date_vte >= '{3}' AND {4}))";

        /// <summary>Total des remises (règlements de remise, bons d'achat après la date d'activation).</summary>
        const string SqlRemise = "(SELECT COALESCE(SUM(mt.rg), 0) FROM modreg AS mt LEFT JOIN reglement AS rt ON (rt.no_reglement = mt.no_reglement) " +
            "WHERE mt.no_ligvte = l.no_ligvte AND mt.quarantaine = 0 AND (rt.flag & {1} = {1} OR (rt.flag & {0} = {2} AND e.date_vte >= '{3}' AND {4})))";

        const string SqlQte = "(SELECT COALESCE(SUM(dq.qt_vte), 0) FROM detvte AS dq WHERE dq.no_ligvte = l.no_ligvte AND dq.quarantaine = 0)";

        private ContextMenuStrip _MenuStat;

        #region Traitements des lignes

        /// <summary>Les journées : icône d'erreur de mise à jour du stock, état (clôturée, terminée), pourcentage réalisé des nœuds.</summary>
        private void DonneeDeLArbre(Browse.Browse Source, BListViewItem Ligne)
        {
            if (Ligne.Noeud)
            {
                // Nœud de l'arbre (date ou magasin) : objectif et réalisé sont les sommes de ses journées.
                decimal objectif = Montant(Ligne.data[_IndexObjectif].donnee), realise = Montant(Ligne.data[_IndexRealise].donnee);
                Ligne.data[_PoucentageObjectif].donnee = objectif == 0 ? 0m : realise / objectif;
                Ligne.data[0].Apparence = Ligne.NiveauAbs == 1 ? _IndexStyleJournee : _IndexStyleMag;
                return;
            }
            long erreurs = Entier(Ligne.data[Source.Columns.Count + 1].donnee);
            Ligne.data[0].Apparence = erreurs > 0 ? _IndexStyleErr : _IndexStyleOK;
            object[] etat = Ligne.data[browseColumnHeader4.Index].donnee as object[];
            bool cloture = etat != null && etat[0] is bool && (bool)etat[0];
            bool fin = etat != null && etat[1] is bool && (bool)etat[1];
            if (cloture)
                Ligne.data[browseColumnHeader4.Index].Apparence = _IndexStyleCloture;
            else if (fin)
                Ligne.data[browseColumnHeader4.Index].Apparence = erreurs > 0 ? _IndexStyleFinErr : _IndexStyleFin;
        }

        /// <summary>Les tickets de la journée : l'icône de l'état du ticket (colonne du code) et de son origine (colonne du C.A.).</summary>
        private void _DetailIcone2(Browse.Browse Source, BListViewItem Ligne)
        {
            IconeTicket(Source, Ligne, bCodedebit.Index, bTotalCa.Index);
        }

        private void _DetailIcone3(Browse.Browse Source, BListViewItem Ligne)
        {
            if (Ligne.Noeud)
            {
                Ligne.data[0].Apparence = _IndexDAnnuler;
                return;
            }
            IconeTicket(Source, Ligne, bSMCodeDebit.Index, bSMTotalCa.Index);
        }

        private void IconeTicket(Browse.Browse Source, BListViewItem Ligne, int ColonneCode, int ColonneCa)
        {
            if (Ligne.Noeud) return;
            int debut = Source.Columns.Count + 1;
            long flag = Entier(Ligne.data[debut + CustomFlag].donnee);
            bool annule = Ligne.data[debut + CustomAnnule].donnee is bool && (bool)Ligne.data[debut + CustomAnnule].donnee;
            if (annule)
                Ligne.data[ColonneCode].Apparence = _IndexDAnnuler;
            else if (Entier(Ligne.data[debut + CustomCompensation].donnee) > 0)
                Ligne.data[ColonneCode].Apparence = _IndexDCompensation;
            else if ((flag & 1) == 1)
                Ligne.data[ColonneCode].Apparence = _IndexDEnAttente;
            else if (Entier(Ligne.data[debut + CustomErreur].donnee) > 0)
                Ligne.data[ColonneCode].Apparence = _IndexDStyleErr;
            else if (Entier(Ligne.data[debut + CustomNegatif].donnee) > 0)
                Ligne.data[ColonneCode].Apparence = _IndexNegatif;
            else
                Ligne.data[ColonneCode].Apparence = _IndexDStyleOK;
            Ligne.data[ColonneCa].Apparence = (Entier(Ligne.data[debut + CustomTypeVente].donnee) & 1) == 1 ? _IndexExterieur : _IndexInterieur;
        }

        /// <summary>L'arbre du suivi : chaque chaîne sous le code NF525 de son ticket d'origine.</summary>
        private string[] browse3_TreeFormat(BListViewItem Ligne)
        {
            object origine = Ligne.data[browse3.Columns.Count + 1 + CustomChaine].donnee;
            if (origine == null || origine is DBNull) return new string[0];
            return new[] { LoadPack.StringFormat("Ticket {0}", Signature.FormatNF525DocumentTicket(Convert.ToInt64(origine, CultureInfo.InvariantCulture))) };
        }

        /// <summary>L'arbre des journées : par date, puis par magasin ; les feuilles sont les caisses.</summary>
        private string[] browse1_TreeFormat(BListViewItem Ligne)
        {
            object date = Ligne.data[browseColumnHeader1.Index].donnee;
            object[] mag = Ligne.data[browseColumnHeader2.Index].donnee as object[];
            string tdate = date is DateTime ? ((DateTime)date).ToString("D", CultureInfo.CurrentCulture) : Convert.ToString(date, CultureInfo.CurrentCulture);
            string tmag = mag != null ? ProcedureFormatage.PMagasin(Parametre.CurrentUser.Params, browseColumnHeader2, mag) : "";
            return new[] { tdate, tmag };
        }

        /// <summary>Passe la liste des journées en arbre (case « arbre » cochée) ou à plat.</summary>
        private void EnArbre()
        {
            if (vTree.Checked)
            {
                browse1.TreeFormat = browse1_TreeFormat;
                browse1.TreeColumn = browseColumnHeader1;
                browse1.SelectNiveauTree = 3;
            }
            else
            {
                browse1.TreeFormat = null;
                browse1.TreeColumn = null;
                browse1.SelectNiveauTree = 0;
            }
            OrdreArbre();
        }

        static decimal Montant(object Donnee)
        {
            object v = Donnee is object[] && ((object[])Donnee).Length > 0 ? ((object[])Donnee)[0] : Donnee;
            if (v == null || v is DBNull) return 0m;
            try { return Convert.ToDecimal(v, CultureInfo.InvariantCulture); }
            catch (FormatException) { return 0m; }
            catch (InvalidCastException) { return 0m; }
        }

        static long Entier(object Donnee)
        {
            if (Donnee == null || Donnee is DBNull) return 0;
            if (Donnee is bool) return (bool)Donnee ? 1 : 0;
            return Convert.ToInt64(Donnee, CultureInfo.InvariantCulture);
        }

        private string _TransformeEtat(TemplateObjet.ParamsControl.IParamsValues UserParams, IDonneeTransform IDonneeTransform, object[] Reader)
        {
            if (Reader == null || Reader.Length < 2) return "";
            if (Reader[0] is bool && (bool)Reader[0]) return LoadPack.Translate("Clôturée");
            if (Reader[1] is bool && (bool)Reader[1]) return LoadPack.Translate("Terminée");
            return LoadPack.Translate("En cours");
        }

        #endregion

        #region Boutons de la journée

        void ListeVentesNF525_Load(object sender, EventArgs e)
        {
            // L'icône des journées terminées (style bFin, index 11) suit les onze images que le constructeur met dans la liste.
            if (imageList.Images.Count == 11)
                imageList.Images.Add(LoadPack.Images("IconChecked16"));
            vTree.Checked = false;
            EnArbre();
            browse1.GeneListe();
            _TestLecture = true;
            timer1.Interval = 1000;
            timer1.Start();
        }

        /// <summary>Saisie des débits de la journée choisie (la fenêtre de vente sur cette journée).</summary>
        private void vBDebit_Click(object sender, EventArgs e)
        {
            if (!browse1.SelectValide()) return;
            long no_entvte = Convert.ToInt64(browse1.ChampDeReference, CultureInfo.InvariantCulture);
            MetierJourneeVente journeeVente = null;
            SGBDM.Action(this.FindForm(), c =>
            {
                journeeVente = MetierJourneeVente.LoadEntVte(c, no_entvte);
            }, t =>
            {
                if (VerificationCloture(journeeVente.IsCloture, journeeVente.IsFinDeJournee, this.FindForm()))
                    return;
                new OVentesNF525().PluginRun(this.FindForm(), journeeVente, browse1);
            });
        }

        /// <summary>Statistiques de la journée choisie : le menu des analyses.</summary>
        private void vStat_Click(object sender, EventArgs e)
        {
            _MenuStat.Show(vStat, new Point(0, vStat.Height));
        }

        /// <summary>Le magasin, la date et la caisse de la journée choisie (toutes les journées du jour sans sélection).</summary>
        private ParameCaisse ParametresJournee()
        {
            ParameCaisse p = new ParameCaisse();
            p.DateDeb = DateTime.Today;
            p.DateFin = DateTime.Today;
            p.No_Magasin = Parametre.CurrentUser.Params.No_Magasin;
            p.CaisseDeb = 0;
            p.CaisseFin = 99;
            if (browse1.SelectValide() && !browse1.SelectedItem.Noeud)
            {
                object date = browse1.SelectedItem.data[browseColumnHeader1.Index].donnee;
                if (date is DateTime)
                {
                    p.DateDeb = (DateTime)date;
                    p.DateFin = (DateTime)date;
                }
                object caisse = browse1.SelectedItem.data[browseColumnHeader3.Index].donnee;
                if (caisse != null && !(caisse is DBNull))
                {
                    p.CaisseDeb = Convert.ToInt32(caisse, CultureInfo.InvariantCulture);
                    p.CaisseFin = p.CaisseDeb;
                }
                object no_magasin = browse1.GetCustomData(1);
                if (no_magasin != null && !(no_magasin is DBNull))
                    p.No_Magasin = Convert.ToString(no_magasin, CultureInfo.InvariantCulture);
            }
            return p;
        }

        private void _MenuStatRFS_Click(object sender, EventArgs e)
        {
            new AnalyseRFS(ParametresJournee()).ShowOwned(this.FindForm());
        }

        private void _MenuStatHoraire_Click(object sender, EventArgs e)
        {
            new AnalyseCaTrancheHoraire(ParametresJournee()).ShowOwned(this.FindForm());
        }

        private void _MenuStatGrandX_Click(object sender, EventArgs e)
        {
            new GrandX().ShowOwned(this.FindForm());
        }

        private void vButtonTemplate2_Click(object sender, EventArgs e)
        {
            Close();
        }

        #endregion

        #region Code généré par le Concepteur Windows Form

        static BrowseColumnHeader Colonne(Browse.Browse Liste, string Texte, string ChampSQL, int Largeur, ColumnCasing Format, ContentAlignment Alignement = ContentAlignment.MiddleLeft)
        {
            BrowseColumnHeader c = new BrowseColumnHeader();
            c.ChampSQL = ChampSQL;
            c.ColFont = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            c.ColForeColor = Color.Black;
            c.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            c.ForeColor = SystemColors.ControlText;
            c.FormatChamp = Format;
            c.ColAlign = Alignement;
            c.IconPackImg = null;
            c.ImageIndex = -1;
            c.ListView = Liste;
            c.MargeColumn = new Rectangle(0, 0, 0, 0);
            c.SFont = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            c.Text = Texte;
            c.Width = Largeur;
            return c;
        }

        static void Grille(Browse.Browse b, string Nom, string Guid)
        {
            b.ActiveLecture = false;
            b.BackColor_ligne1 = Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
            b.BackColor_ligne2 = SystemColors.Window;
            b.BClone = null;
            b.BLien = null;
            b.BSelect = null;
            b.BSupprimer = null;
            b.ColorDisable = SystemColors.GrayText;
            b.ColorFondTotal = SystemColors.Window;
            b.ColorGrille = Color.LightGray;
            b.ColorPreSelectFond = Color.FromArgb(((int)(((byte)(233)))), ((int)(((byte)(242)))), ((int)(((byte)(250)))));
            b.ColorSelectContour = SystemColors.Highlight;
            b.ColorSelectFond = Color.FromArgb(((int)(((byte)(189)))), ((int)(((byte)(219)))), ((int)(((byte)(248)))));
            b.ColorTotal = SystemColors.WindowText;
            b.Dock = DockStyle.Fill;
            b.ForeColor_ligne1 = SystemColors.WindowText;
            b.ForeColor_ligne2 = SystemColors.WindowText;
            b.GuidBrowse = Guid;
            b.LinkedTabForms = null;
            b.Location = new Point(0, 0);
            b.Metro = false;
            b.Name = Nom;
            b.SupportLocalization = false;
            b.TailleHeader = 20;
            b.Tailleligne = 18;
            b.TailleSupHeader = 20;
            b.TreeColumn = null;
            b.TypeFormSaisie = "";
        }

        static BStyle Style(int ImageIndex)
        {
            BStyle s = new BStyle();
            s.ImageIndex = ImageIndex;
            return s;
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.vSplitContainer1 = new VegaControl.VSplitContainer();
            this.vTabControl2 = new VegaControl.VTabControl();
            this.tabPage3 = new VegaControl.VTabPage();
            this.browse1 = new Browse.Browse();
            this.vTabControl1 = new VegaControl.VTabControl();
            this.tabPage1 = new VegaControl.VTabPage();
            this.browse2 = new Browse.Browse();
            this.vTabPage1 = new VegaControl.VTabPage();
            this.browse3 = new Browse.Browse();
            this.vTree = new Listes.CheckBoxList();
            this.oDate = new Listes.OInfoRecherche();
            this.oMag = new Listes.OInfoRecherche();
            this.oCaisse = new Listes.OInfoRecherche();
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.vLabel1 = new VegaControl.VLabel();
            this.vLabelNbart = new VegaControl.VLabel();
            this.vTextCodeTicket = new VegaControl.VTextBox();
            this.vBDebit = new VegaControl.VButton();
            this.vBModif = new VegaControl.Templates.VButtonTemplate();
            this.vBCreer = new VegaControl.Templates.VButtonTemplate();
            this.vStat = new VegaControl.VButton();
            this.vButtonTemplate2 = new VegaControl.Templates.VButtonTemplate();
            this.vButtonErreurStock = new VegaControl.VButton();
            this.vVoir = new VegaControl.VButton();
            this.vImprimer = new VegaControl.VButton();
            this.vAnnuler = new VegaControl.VButton();
            this.vAnnuleModif = new VegaControl.VButton();
            this.vLibelle = new VegaControl.VButton();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this._MenuStat = new ContextMenuStrip(this.components);
            this.bMagasin = Style(-1);
            this.bJournee = Style(-1);
            this.bOk = Style(0);
            this.bErr = Style(1);
            this.bClose = Style(3);
            this.bFin = Style(11);
            this.bFinErr = Style(5);
            this.bMagasin.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold);
            this.bJournee.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold);
            this.bJournee.ForeColor = Color.DarkBlue;
            ((System.ComponentModel.ISupportInitialize)(this.vSplitContainer1)).BeginInit();
            this.vSplitContainer1.Panel1.SuspendLayout();
            this.vSplitContainer1.Panel2.SuspendLayout();
            this.vSplitContainer1.SuspendLayout();
            this.vTabControl2.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this.vTabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.vTabPage1.SuspendLayout();
            this.SuspendLayout();
            // 
            // imageList
            // 
            this.imageList.ColorDepth = ColorDepth.Depth32Bit;
            this.imageList.ImageSize = new Size(16, 16);
            this.imageList.TransparentColor = Color.Transparent;
            // 
            // browse1 : les journées de ventes
            // 
            Grille(this.browse1, "browse1", "{C4F27F1A-7D0B-4C7E-9B55-0B6F1E7A2D11}");
            this.browseColumnHeader1 = Colonne(this.browse1, "Journée", "e.date_vte", 150, ColumnCasing.Standard);
            this.browseColumnHeader2 = Colonne(this.browse1, "Magasin", "", 150, ColumnCasing.MAJUSCULES_et_minuscules);
            this.browseColumnHeader3 = Colonne(this.browse1, "Caisse", "e.caisse", 50, ColumnCasing.Integer, ContentAlignment.MiddleRight);
            this.cObjectif = Colonne(this.browse1, "Objectif", "e.objectif", 90, ColumnCasing.Currency_WithDefaultCurrency, ContentAlignment.MiddleRight);
            this.cRealise = Colonne(this.browse1, "C.A. réalisé", SqlRealise, 90, ColumnCasing.Currency_WithDefaultCurrency, ContentAlignment.MiddleRight);
            this.cPCent = Colonne(this.browse1, "% réalisé", "SDIV(" + SqlRealise + ", e.objectif)", 70, ColumnCasing.Percent, ContentAlignment.MiddleRight);
            this.cPassage = Colonne(this.browse1, "Passages",
                // Les entrées comptées au magasin ce jour-là, sur la journée de sa première caisse (les totaux ne les comptent qu'une fois).
                "(SELECT COALESCE(SUM(cp.passage), 0) FROM compterpassage AS cp WHERE cp.no_magasin = e.no_magasin AND cp.date = e.date_vte AND cp.quarantaine = 0 AND cp.sens <> 2 " +
                "AND e.caisse = (SELECT MIN(ep.caisse) FROM entvte AS ep WHERE ep.no_magasin = e.no_magasin AND ep.date_vte = e.date_vte AND ep.quarantaine = 0))",
                70, ColumnCasing.Number, ContentAlignment.MiddleRight);
            this.browseColumnHeader4 = Colonne(this.browse1, "État", "e.cloture, e.findejournee", 90, ColumnCasing.RIEN);
            this.browseColumnHeader4.procStyle = _TransformeEtat;
            this.cObjectif.AutoGt = true;
            this.cRealise.AutoGt = true;
            this.cPassage.AutoGt = true;
            this.browse1.Columns.AddRange(new Listes.BColumnHeader[] {
            this.browseColumnHeader1, this.browseColumnHeader2, this.browseColumnHeader3, this.cObjectif, this.cRealise, this.cPCent, this.cPassage, this.browseColumnHeader4});
            this.browse1.SqlAddTable = "entvte AS e LEFT JOIN magasin AS mag ON (mag.no_magasin = e.no_magasin)";
            this.browse1.SqlChampDeReference = "e.no_entvte";
            // Données personnalisées : erreurs de mise à jour du stock de la journée, numéro du magasin.
            this.browse1.SqlAddColSelect = "(SELECT COUNT(*) FROM detvte AS dj JOIN ligvte AS lj ON (lj.no_ligvte = dj.no_ligvte) WHERE lj.no_entvte = e.no_entvte " +
                "AND lj.flag & 1 = 0 AND lj.quarantaine = 0 AND dj.quarantaine = 0 AND dj.maj <> 2), e.no_magasin";
            this.browse1.SQLLien = "e.quarantaine = 0";
            this.browse1.SelectNiveauTree = 0;
            this.browse1.SmallImageList = this.imageList;
            this.browse1.StyleCase.Add(this.bMagasin);
            this.browse1.StyleCase.Add(this.bJournee);
            this.browse1.StyleCase.Add(this.bOk);
            this.browse1.StyleCase.Add(this.bErr);
            this.browse1.StyleCase.Add(this.bClose);
            this.browse1.StyleCase.Add(this.bFin);
            this.browse1.StyleCase.Add(this.bFinErr);
            this.browse1.BCreer = this.vBCreer;
            this.browse1.BModifier = this.vBModif;
            this.browse1.TypeFormSaisie = "Ventes.ModifVenteNF525, Ventes";
            this.browse1.Text = "Journées de ventes";
            this.browse1.TabIndex = 0;
            this.browse1.EventCreation += new Listes.ListeAvecBouton.PBrowseEventData(this.browse1_EventCreation);
            this.browse1.SelectedIndexChanged += new Listes.BListView.PSelectedIndexChanged(this.browse1_SelectedIndexChanged);
            this.oDate.ChampSQL = "e.date_vte";
            this.oDate.Libelle = "Date";
            this.oDate.Colonne = this.browseColumnHeader1;
            this.oMag.ChampSQL = "mag.code_magasin";
            this.oMag.Libelle = "Magasin";
            this.oCaisse.ChampSQL = "e.caisse";
            this.oCaisse.Libelle = "Caisse";
            // 
            // vTree : la case « arbre » de l'en-tête des journées
            // 
            this.vTree.Name = "vTree";
            this.vTree.TabIndex = 0;
            this.vToolTip.SetToolTip(this.vTree, "Présenter les journées en arbre (par date puis par magasin)");
            this.vTree.CheckedChanged += new EventHandler(this.vTree_CheckedChanged);
            // 
            // browse2 : les tickets de la journée
            // 
            Grille(this.browse2, "browse2", "{0E2B7C55-6B8A-4B8E-A7E4-2A9C1C7D3E21}");
            this.bCodedebit = Colonne(this.browse2, "Débit", "l.n_debit", 90, ColumnCasing.RIEN);
            this.bNVente = Colonne(this.browse2, "N° ticket", "l.no_ligvte", 100, ColumnCasing.MAJUSCULES);
            this.bNVteA = Colonne(this.browse2, "Ticket annulé", "l.no_ligvteann", 100, ColumnCasing.MAJUSCULES);
            this.bTotalCa = Colonne(this.browse2, "Total", SqlTotalCa, 80, ColumnCasing.Currency_WithDefaultCurrency, ContentAlignment.MiddleRight);
            this.bRemise = Colonne(this.browse2, "Remise", SqlRemise, 70, ColumnCasing.Currency_WithDefaultCurrency, ContentAlignment.MiddleRight);
            this.bRg1 = Colonne(this.browse2, "Règlement 1", "'', 0", 90, ColumnCasing.RIEN);
            this.bRg2 = Colonne(this.browse2, "Règlement 2", "'', 0", 90, ColumnCasing.RIEN);
            this.bRg3 = Colonne(this.browse2, "Règlement 3", "'', 0", 90, ColumnCasing.RIEN);
            this.bRg4 = Colonne(this.browse2, "Règlement 4", "'', 0", 90, ColumnCasing.RIEN);
            this.bRg5 = Colonne(this.browse2, "Règlement 5", "'', 0", 90, ColumnCasing.RIEN);
            this.bRg6 = Colonne(this.browse2, "Règlement 6", "'', 0", 90, ColumnCasing.RIEN);
            this.bCarte = Colonne(this.browse2, "Carte", "ca.code", 90, ColumnCasing.MAJUSCULES);
            this.bNom = Colonne(this.browse2, "Nom", "me.nom", 100, ColumnCasing.MAJUSCULES);
            this.bPrenom = Colonne(this.browse2, "Prénom", "me.prenom", 90, ColumnCasing.MAJUSCULES_et_minuscules);
            this.bQte = Colonne(this.browse2, "Qté", SqlQte, 40, ColumnCasing.Number, ContentAlignment.MiddleRight);
            this.bNote = Colonne(this.browse2, "Message", "l.libelle", 150, ColumnCasing.RIEN);
            this.browseColumnHeader7 = Colonne(this.browse2, "Heure", "to_char(l.heure, 'HH24:MI')", 50, ColumnCasing.RIEN);
            this.bTotalCa.AutoTotal = true;
            this.bRemise.AutoTotal = true;
            this.bQte.AutoTotal = true;
            this.browse2.Columns.AddRange(new Listes.BColumnHeader[] {
            this.bCodedebit, this.bNVente, this.bNVteA, this.bTotalCa, this.bRemise, this.bRg1, this.bRg2, this.bRg3, this.bRg4, this.bRg5, this.bRg6,
            this.bCarte, this.bNom, this.bPrenom, this.bQte, this.bNote, this.browseColumnHeader7});
            this.browse2.SqlAddTable = SqlTablesTicket;
            this.browse2.SqlChampDeReference = "l.no_ligvte";
            this.browse2.SqlAddColSelect = SqlCustomTicket;
            this.browse2.SqlAddWhere = "false";
            this.browse2.SQLLien = "l.quarantaine = 0";
            this.browse2.SqlAddOrder = "l.n_debit";
            this.browse2.LigneTotal = true;
            this.browse2.SmallImageList = this.imageList;
            this.browse2.DoubleClick += new EventHandler(this.browse2_DoubleClick);
            this.browse2.AppelTraitement += new Browse.PAppelTraitement(this.browse2_AppelTraitement);
            this.browse2.EventAvantGesliste += new EventHandler(this.browse2_EventAvantGesliste);
            this.browse2.SelectedIndexChanged += new Listes.BListView.PSelectedIndexChanged(this.browse2_SelectedIndexChanged);
            this.browse2.Text = "Tickets de la journée";
            this.browse2.TabIndex = 0;
            // 
            // browse3 : le suivi des tickets annulés et modifiés
            // 
            Grille(this.browse3, "browse3", "{9D1A6E33-2F4C-4C1B-8E0A-5B7D2C9F4A31}");
            this.bSMCodeDebit = Colonne(this.browse3, "Débit", "l.n_debit", 110, ColumnCasing.RIEN);
            // Le débit « caisse-numéro », comme dans les tickets (le constructeur le fait pour bCodedebit).
            Browse.AutoFormat.ForceFormat(this.bSMCodeDebit, Browse.FormatHeaderType.Caisse, "l");
            this.bSMCodeDebit.procStyle = this._TransformeNdebit3;
            this.bSMDateVente = Colonne(this.browse3, "Date", "e.date_vte", 80, ColumnCasing.Standard);
            this.bSMCaisse = Colonne(this.browse3, "Caisse", "e.caisse", 45, ColumnCasing.Integer, ContentAlignment.MiddleRight);
            this.bSMNVente = Colonne(this.browse3, "N° ticket", "l.no_ligvte", 100, ColumnCasing.MAJUSCULES);
            this.bSMNVteA = Colonne(this.browse3, "Ticket annulé", "l.no_ligvteann", 100, ColumnCasing.MAJUSCULES);
            this.bSMTotalCa = Colonne(this.browse3, "Total", SqlTotalCa, 80, ColumnCasing.Currency_WithDefaultCurrency, ContentAlignment.MiddleRight);
            this.bSMRemise = Colonne(this.browse3, "Remise", SqlRemise, 70, ColumnCasing.Currency_WithDefaultCurrency, ContentAlignment.MiddleRight);
            this.bSMRg1 = Colonne(this.browse3, "Règlement 1", "'', 0", 90, ColumnCasing.RIEN);
            this.bSMRg2 = Colonne(this.browse3, "Règlement 2", "'', 0", 90, ColumnCasing.RIEN);
            this.bSMRg3 = Colonne(this.browse3, "Règlement 3", "'', 0", 90, ColumnCasing.RIEN);
            this.bSMRg4 = Colonne(this.browse3, "Règlement 4", "'', 0", 90, ColumnCasing.RIEN);
            this.bSMRg5 = Colonne(this.browse3, "Règlement 5", "'', 0", 90, ColumnCasing.RIEN);
            this.bSMRg6 = Colonne(this.browse3, "Règlement 6", "'', 0", 90, ColumnCasing.RIEN);
            this.bSMCarte = Colonne(this.browse3, "Carte", "ca.code", 90, ColumnCasing.MAJUSCULES);
            this.bSMNom = Colonne(this.browse3, "Nom", "me.nom", 100, ColumnCasing.MAJUSCULES);
            this.bSMPrenom = Colonne(this.browse3, "Prénom", "me.prenom", 90, ColumnCasing.MAJUSCULES_et_minuscules);
            this.bSMQte = Colonne(this.browse3, "Qté", SqlQte, 40, ColumnCasing.Number, ContentAlignment.MiddleRight);
            this.bSMNote = Colonne(this.browse3, "Message", "l.libelle", 150, ColumnCasing.RIEN);
            this.browse3.Columns.AddRange(new Listes.BColumnHeader[] {
            this.bSMCodeDebit, this.bSMDateVente, this.bSMCaisse, this.bSMNVente, this.bSMNVteA, this.bSMTotalCa, this.bSMRemise,
            this.bSMRg1, this.bSMRg2, this.bSMRg3, this.bSMRg4, this.bSMRg5, this.bSMRg6, this.bSMCarte, this.bSMNom, this.bSMPrenom, this.bSMQte, this.bSMNote});
            this.browse3.SqlAddTable = SqlTablesTicket;
            this.browse3.SqlChampDeReference = "l.no_ligvte";
            // Données personnalisées des tickets, puis le ticket d'origine de la chaîne.
            this.browse3.SqlAddColSelect = SqlCustomTicket + ", COALESCE(l.no_ligvteann, l.no_ligvtemodif, l.no_ligvte)";
            this.browse3.SqlAddWhere = "false";
            this.browse3.SQLLien = "l.quarantaine = 0";
            this.browse3.SqlAddOrder = "COALESCE(l.no_ligvteann, l.no_ligvtemodif, l.no_ligvte), l.no_ligvte";
            this.browse3.TreeColumn = this.bSMCodeDebit;
            this.browse3.SelectNiveauTree = 2;
            this.browse3.SmallImageList = this.imageList;
            this.browse3.AppelTraitement += new Browse.PAppelTraitement(this.browse3_AppelTraitement);
            this.browse3.Text = "Suivi des tickets annulés et modifiés";
            this.browse3.TabIndex = 0;
            // 
            // vSplitContainer1
            // 
            this.vSplitContainer1.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right)));
            this.vSplitContainer1.Location = new Point(12, 12);
            this.vSplitContainer1.Name = "vSplitContainer1";
            this.vSplitContainer1.Orientation = Orientation.Horizontal;
            this.vSplitContainer1.Panel1.Controls.Add(this.vTabControl2);
            this.vSplitContainer1.Panel2.Controls.Add(this.vTabControl1);
            this.vSplitContainer1.Size = new Size(976, 520);
            this.vSplitContainer1.SplitterDistance = 220;
            this.vSplitContainer1.TabIndex = 0;
            // 
            // vTabControl2 / tabPage3
            // 
            this.vTabControl2.Controls.Add(this.tabPage3);
            this.vTabControl2.Dock = DockStyle.Fill;
            this.vTabControl2.Name = "vTabControl2";
            this.vTabControl2.TabIndex = 0;
            this.tabPage3.Controls.Add(this.browse1);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Text = "Journées de ventes";
            // 
            // vTabControl1 / tabPage1 / vTabPage1
            // 
            this.vTabControl1.Controls.Add(this.tabPage1);
            this.vTabControl1.Controls.Add(this.vTabPage1);
            this.vTabControl1.Dock = DockStyle.Fill;
            this.vTabControl1.Name = "vTabControl1";
            this.vTabControl1.TabIndex = 0;
            this.tabPage1.Controls.Add(this.browse2);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Text = "Tickets";
            this.vTabPage1.Controls.Add(this.browse3);
            this.vTabPage1.Name = "vTabPage1";
            this.vTabPage1.Text = "Suivi des annulations et modifications";
            // 
            // Boutons de la journée (à droite de la liste des journées)
            // 
            this.vBDebit.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.vBDebit.Enabled = false;
            this.vBDebit.Location = new Point(12, 540);
            this.vBDebit.Name = "vBDebit";
            this.vBDebit.Size = new Size(90, 32);
            this.vBDebit.TabIndex = 1;
            this.vBDebit.Text = "&Débits";
            this.vToolTip.SetToolTip(this.vBDebit, "Saisir les débits de la journée choisie");
            this.vBDebit.Click += new EventHandler(this.vBDebit_Click);
            this.vBCreer.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.vBCreer.ButtonTemplate = VButtonTemplateType.MultiImageTexte;
            this.vBCreer.DialogResult = DialogResult.None;
            this.vBCreer.ImageFromIconPack = "Nouveau";
            this.vBCreer.Location = new Point(106, 540);
            this.vBCreer.Name = "vBCreer";
            this.vBCreer.Size = new Size(90, 32);
            this.vBCreer.TabIndex = 2;
            this.vBCreer.Text = "&Nouvelle";
            this.vToolTip.SetToolTip(this.vBCreer, "Créer une journée de ventes");
            this.vBModif.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.vBModif.ButtonTemplate = VButtonTemplateType.MultiImageTexte;
            this.vBModif.DialogResult = DialogResult.None;
            this.vBModif.ImageFromIconPack = "Modifier";
            this.vBModif.Location = new Point(200, 540);
            this.vBModif.Name = "vBModif";
            this.vBModif.Size = new Size(90, 32);
            this.vBModif.TabIndex = 3;
            this.vBModif.Text = "&Modifier";
            this.vToolTip.SetToolTip(this.vBModif, "Modifier la journée de ventes choisie");
            this.vStat.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.vStat.Location = new Point(294, 540);
            this.vStat.Name = "vStat";
            this.vStat.Size = new Size(90, 32);
            this.vStat.TabIndex = 4;
            this.vStat.Text = "&Statistiques";
            this.vStat.Click += new EventHandler(this.vStat_Click);
            this._MenuStat.Items.Add(new ToolStripMenuItem(LoadPack.Translate("C.A. par rayon, famille, sous-famille, vendeur et marque"), null, this._MenuStatRFS_Click));
            this._MenuStat.Items.Add(new ToolStripMenuItem(LoadPack.Translate("C.A. par tranches horaires et indices de passages"), null, this._MenuStatHoraire_Click));
            this._MenuStat.Items.Add(new ToolStripMenuItem(LoadPack.Translate("Grands totaux NF525"), null, this._MenuStatGrandX_Click));
            this.vButtonErreurStock.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.vButtonErreurStock.Location = new Point(388, 540);
            this.vButtonErreurStock.Name = "vButtonErreurStock";
            this.vButtonErreurStock.Size = new Size(180, 32);
            this.vButtonErreurStock.TabIndex = 5;
            this.vButtonErreurStock.Text = "Anomalie de stock";
            this.vToolTip.SetToolTip(this.vButtonErreurStock, "Articles du magasin en stock négatif");
            this.vButtonErreurStock.Click += new EventHandler(this.vButtonErreurStock_Click);
            // 
            // Boutons du ticket
            // 
            this.vVoir.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.vVoir.Location = new Point(574, 540);
            this.vVoir.Name = "vVoir";
            this.vVoir.Size = new Size(64, 32);
            this.vVoir.TabIndex = 6;
            this.vVoir.Text = "&Voir";
            this.vToolTip.SetToolTip(this.vVoir, "Voir le ticket (lecture seule)");
            this.vVoir.Click += new EventHandler(this.vVoir_Click);
            this.vImprimer.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.vImprimer.Location = new Point(640, 540);
            this.vImprimer.Name = "vImprimer";
            this.vImprimer.Size = new Size(80, 32);
            this.vImprimer.TabIndex = 7;
            this.vImprimer.Text = "&Réimprimer";
            this.vToolTip.SetToolTip(this.vImprimer, "Réimprimer le ticket (duplicata)");
            this.vImprimer.Click += new EventHandler(this.vImprimer_Click);
            this.vAnnuler.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.vAnnuler.Enabled = false;
            this.vAnnuler.Location = new Point(722, 540);
            this.vAnnuler.Name = "vAnnuler";
            this.vAnnuler.Size = new Size(64, 32);
            this.vAnnuler.TabIndex = 8;
            this.vAnnuler.Text = "&Annuler";
            this.vToolTip.SetToolTip(this.vAnnuler, "Annuler le ticket (avec un motif)");
            this.vAnnuler.Click += new EventHandler(this.vAnnuler_Click);
            this.vAnnuleModif.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.vAnnuleModif.Enabled = false;
            this.vAnnuleModif.Location = new Point(788, 540);
            this.vAnnuleModif.Name = "vAnnuleModif";
            this.vAnnuleModif.Size = new Size(110, 32);
            this.vAnnuleModif.TabIndex = 9;
            this.vAnnuleModif.Text = "Annuler et &modifier";
            this.vToolTip.SetToolTip(this.vAnnuleModif, "Annuler le ticket et en saisir un nouveau à partir de lui");
            this.vAnnuleModif.Click += new EventHandler(this.vAnnuleModif_Click);
            this.vLibelle.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.vLibelle.Enabled = false;
            this.vLibelle.Location = new Point(900, 540);
            this.vLibelle.Name = "vLibelle";
            this.vLibelle.Size = new Size(88, 32);
            this.vLibelle.TabIndex = 10;
            this.vLibelle.Text = "M&essage";
            this.vToolTip.SetToolTip(this.vLibelle, "Modifier le message du ticket");
            this.vLibelle.Click += new EventHandler(this.vLibelle_Click);
            // 
            // Recherche d'un ticket par son code NF525
            // 
            this.vLabelNbart.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.vLabelNbart.Location = new Point(12, 584);
            this.vLabelNbart.Name = "vLabelNbart";
            this.vLabelNbart.Size = new Size(150, 16);
            this.vLabelNbart.Text = "Ticket (code NF525) :";
            this.vTextCodeTicket.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.vTextCodeTicket.Location = new Point(166, 581);
            this.vTextCodeTicket.Name = "vTextCodeTicket";
            this.vTextCodeTicket.Size = new Size(160, 20);
            this.vTextCodeTicket.TabIndex = 11;
            this.vToolTip.SetToolTip(this.vTextCodeTicket, "Taper le numéro NF525 imprimé sur le ticket pour l'ouvrir");
            this.vTextCodeTicket.Validated += new EventHandler(this.vTextCodeTicket_Validated);
            // Entrée vaut Tab (le code lu sur le ticket par une douchette se termine par Entrée) ; vide, la zone garde le focus.
            this.vTextCodeTicket.PressTabKey += (s, e) => e.Cancel = this.vTextCodeTicket.Text.Trim() == "";
            this.vLabel1.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.vLabel1.Location = new Point(340, 584);
            this.vLabel1.Name = "vLabel1";
            this.vLabel1.Size = new Size(400, 16);
            this.vLabel1.Text = "";
            this.vButtonTemplate2.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.vButtonTemplate2.ButtonTemplate = VButtonTemplateType.Fermer;
            this.vButtonTemplate2.DialogResult = DialogResult.None;
            this.vButtonTemplate2.Location = new Point(900, 578);
            this.vButtonTemplate2.Name = "vButtonTemplate2";
            this.vButtonTemplate2.Size = new Size(88, 32);
            this.vButtonTemplate2.TabIndex = 12;
            this.vButtonTemplate2.Text = "&Fermer";
            this.vToolTip.SetToolTip(this.vButtonTemplate2, "Ferme la fenêtre");
            this.vButtonTemplate2.Click += new EventHandler(this.vButtonTemplate2_Click);
            // 
            // timer1 : le compte des articles en stock négatif (toutes les 5 minutes)
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new EventHandler(this.timer1_Tick);
            // 
            // ListeVentesNF525
            // 
            this.ClientSize = new Size(1000, 620);
            this.Controls.Add(this.vSplitContainer1);
            this.Controls.Add(this.vBDebit);
            this.Controls.Add(this.vBCreer);
            this.Controls.Add(this.vBModif);
            this.Controls.Add(this.vStat);
            this.Controls.Add(this.vButtonErreurStock);
            this.Controls.Add(this.vVoir);
            this.Controls.Add(this.vImprimer);
            this.Controls.Add(this.vAnnuler);
            this.Controls.Add(this.vAnnuleModif);
            this.Controls.Add(this.vLibelle);
            this.Controls.Add(this.vLabelNbart);
            this.Controls.Add(this.vTextCodeTicket);
            this.Controls.Add(this.vLabel1);
            this.Controls.Add(this.vButtonTemplate2);
            this.CancelButton = this.vButtonTemplate2;
            this.Name = "ListeVentesNF525";
            this.Text = "Journées de ventes";
            this.Load += new EventHandler(this.ListeVentesNF525_Load);
            this.vSplitContainer1.Panel1.ResumeLayout(false);
            this.vSplitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.vSplitContainer1)).EndInit();
            this.vSplitContainer1.ResumeLayout(false);
            this.vTabControl2.ResumeLayout(false);
            this.tabPage3.ResumeLayout(false);
            this.vTabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.vTabPage1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
