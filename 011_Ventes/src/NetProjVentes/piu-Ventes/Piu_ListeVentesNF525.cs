/*
 * Sets up a Windows Forms window that lists sales in three views: browse1, ordered by sale date,
 * store code and register; browse2, listing tickets; and browse3, which shares browse2's row
 * styles, payment columns and ticket-number formatting. The constructor wires everything in one
 * pass. It registers row styles and icons, fills the SQL templates of the amount columns with the
 * current user's activation date and discount setting, records column and style indexes, and
 * attaches context-menu items. Menu items either forward to form buttons (vStat, vVoir) or open a
 * client edit window whose validation reloads the list. Handlers share the readonly index fields,
 * the _TestLecture flag that holds back tree-mode reloads, and _OrdreArbre, which picks browse1's
 * date sort direction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Browse;
using Listes;
using VegaControl;
using VegaControl.Templates;
using AvForm;
using LienSGBDM;
using RepMetier;
using RepCommon;
using IOLicence;
using LoadResources;
using RepGestionBase;
using TemplateObjet.ParamsControl;
using System.Linq;

namespace Ventes
{
    public partial class ListeVentesNF525 : VForm
    {
        /// <summary>
        /// Gate for vTree_CheckedChanged. While it is false, which is its default, toggling the
        /// tree checkbox triggers no reload.
        /// </summary>
        bool _TestLecture;
		/// <summary>
		/// Context menu item that opens the client of the selected ticket. It is added to browse2's
		/// context menu and enabled by ContextMenu_Popup2 and ContextMenu_Popup3 only when the
		/// selected row carries a client number other than "0".
		/// </summary>
		VegaControl.VMenuItem _VMClient;


        /// <summary>
        /// Sort direction for browse1, read by OrdreArbre: 1 means newest date first, and any other
        /// value means oldest first. The value is also used as the image index of the first column
        /// header.
        /// </summary>
        int _OrdreArbre = 1;
        VegaControl.VMenuItem _VmStat;


        /// <summary>
        /// Indexes of the objective, achieved and percentage columns, captured once in the
        /// constructor from the designer-created columns.
        /// </summary>
        readonly int _IndexObjectif;
        readonly int _IndexRealise;
        readonly int _PoucentageObjectif;
        /// <summary>
        /// Positions of browse1's row styles in its StyleCase, looked up with IndexOf in the
        /// constructor. A style absent from that list gives -1.
        /// </summary>
        readonly int _IndexStyleMag;
        readonly int _IndexStyleJournee;
        readonly int _IndexStyleErr;
        readonly int _IndexStyleOK;
        readonly int _IndexDStyleErr;

        /// <summary>
        /// Positions of ticket row styles in browse2's StyleCase. The OK index points to the local
        /// stOk style (ImageIndex 4), not to the designer bOk style that is also added to browse2.
        /// </summary>
        readonly int _IndexDStyleOK;
        readonly int _IndexDEnAttente;
        readonly int _IndexDAnnuler;
        readonly int _IndexStyleCloture;
        readonly int _IndexStyleFin;
        readonly int _IndexStyleFinErr;
        readonly int _IndexExterieur;
        readonly int _IndexNegatif;
        readonly int _IndexDCompensation;
        readonly int _IndexInterieur;
        /// <summary>
        /// Indexes of the six payment columns bRg1 to bRg6 of browse2, in that order, filled in the
        /// constructor.
        /// </summary>
        int[] _IndexReg = new int[6];
        string _ChampNo = "0";
        int[] _SauveOrdre;
        VegaControl.VMenuItem _Modification;
        VegaControl.VMenuItem _Separateur;

        private AvForm.VCtrlHotSpot _VCtrlHotSpot;
        private System.ComponentModel.IContainer components;
        private VegaControl.VSplitContainer vSplitContainer1;
        private VegaControl.Templates.VButtonTemplate vButtonTemplate2;
        private VegaControl.VTabControl vTabControl1;
        private VegaControl.VTabPage tabPage1;
        private VegaControl.VTabControl vTabControl2;
        private VegaControl.VTabPage tabPage3;
        private VegaControl.VButton vBDebit;
        private VegaControl.Templates.VButtonTemplate vBModif;
        private VegaControl.Templates.VButtonTemplate vBCreer;
        private Browse.Browse browse1;
        private Browse.Browse browse2;
        private Browse.BrowseColumnHeader browseColumnHeader1;
        private Browse.BrowseColumnHeader browseColumnHeader2;
        private Browse.BrowseColumnHeader browseColumnHeader3;
        private Browse.BrowseColumnHeader bCodedebit;
        private Browse.BrowseColumnHeader bTotalCa;
        private Browse.BrowseColumnHeader bQte;
        private Browse.BrowseColumnHeader browseColumnHeader7;
        private Listes.CheckBoxList vTree;
        private Listes.OInfoRecherche oDate;
        private Listes.OInfoRecherche oMag;
        private Listes.OInfoRecherche oCaisse;
        private VegaControl.VLabel vLabelNbart;
        private Browse.BrowseColumnHeader bCarte;
        private Browse.BrowseColumnHeader bNom;
        private Browse.BrowseColumnHeader bPrenom;
        private Browse.BrowseColumnHeader cObjectif;
        private Browse.BrowseColumnHeader cRealise;
        private Browse.BrowseColumnHeader cPCent;
        private Listes.BStyle bMagasin;
        private Listes.BStyle bJournee;
        private System.Windows.Forms.ImageList imageList;
        private Listes.BStyle bErr;
        private Listes.BStyle bOk;
        private VegaControl.VButton vStat;
        private Browse.BrowseColumnHeader bRemise;
        private Browse.BrowseColumnHeader bNote;
        private Browse.BrowseColumnHeader bRg1;
        private Browse.BrowseColumnHeader bRg2;
        private Browse.BrowseColumnHeader bRg3;
        private Browse.BrowseColumnHeader bRg4;
        private Browse.BrowseColumnHeader bRg5;
        private Browse.BrowseColumnHeader bRg6;
        private Browse.BrowseColumnHeader cPassage;
        private VegaControl.VLabel vLabel1;
        private Listes.BStyle bClose;
        private Browse.BrowseColumnHeader browseColumnHeader4;
        private Listes.BStyle bFin;
        private Listes.BStyle bFinErr;
        private VegaControl.VButton vAnnuler;
        private VegaControl.VButton vAnnuleModif;
        private VegaControl.VButton vVoir;
        private VegaControl.VButton vImprimer;
        private Browse.BrowseColumnHeader bNVente;
        private Browse.BrowseColumnHeader bNVteA;
        private VegaControl.VTextBox vTextCodeTicket;
        private VegaControl.VButton vLibelle;
        private VegaControl.VTabPage vTabPage1;
        private Browse.Browse browse3;
        private Browse.BrowseColumnHeader bSMCodeDebit;
        private Browse.BrowseColumnHeader bSMDateVente;
        private Browse.BrowseColumnHeader bSMCaisse;
        private Browse.BrowseColumnHeader bSMRemise;
        private Browse.BrowseColumnHeader bSMNote;
        private Browse.BrowseColumnHeader bSMRg1;
        private Browse.BrowseColumnHeader bSMRg2;
        private Browse.BrowseColumnHeader bSMRg3;
        private Browse.BrowseColumnHeader bSMRg4;
        private Browse.BrowseColumnHeader bSMRg5;
        private Browse.BrowseColumnHeader bSMRg6;
        private Browse.BrowseColumnHeader bSMNVente;
        private Browse.BrowseColumnHeader bSMNVteA;
        private Browse.BrowseColumnHeader bSMCarte;
        private Browse.BrowseColumnHeader bSMNom;
        private Browse.BrowseColumnHeader bSMPrenom;
        private Browse.BrowseColumnHeader bSMTotalCa;
        private Browse.BrowseColumnHeader bSMQte;
        private VegaControl.VButton vButtonErreurStock;
        private System.Windows.Forms.Timer timer1;

        /// <summary>
        /// SQL condition template on l.no_ligvte, where {0} is a sale header number. It keeps that
        /// header's lines that are cancelled or carry a cancellation or modification link, the
        /// lines those links point to, and any line whose no_ligvteann or no_ligvtemodif points
        /// back at one of them. Because {0} appears several times, one string.Format argument fills
        /// every occurrence.
        /// </summary>
        private string chainesuivie =
@"l.no_ligvte IN(
SELECT distinct no_ligvte
FROM ligvte
WHERE
no_ligvte IN(SELECT distinct no_ligvte FROM ligvte WHERE (annulation or no_ligvteann is not null or no_ligvtemodif is not null) and no_entvte = {0}
UNION SELECT distinct no_ligvteann FROM ligvte WHERE (no_ligvteann is not null) and no_entvte = {0}
UNION SELECT distinct no_ligvtemodif FROM ligvte WHERE (no_ligvtemodif is not null) and no_entvte = {0})
or no_ligvteann IN(SELECT distinct no_ligvte FROM ligvte WHERE (annulation or no_ligvteann is not null or no_ligvtemodif is not null) and no_entvte = {0})
or no_ligvtemodif IN(SELECT distinct no_ligvte FROM ligvte WHERE (annulation or no_ligvteann is not null or no_ligvtemodif is not null) and no_entvte = {0})
)";




        /// <summary>
        /// Builds the whole form in one pass. InitializeComponent must run first because every
        /// later step reads columns, lists and menus created by the designer.
        /// </summary>
        public ListeVentesNF525()
            : base()
        {
            //-
            // Cet appel est requis par le Concepteur Windows Form.
            //-
            InitializeComponent();

            // The store and register columns get forced formats with their table aliases ("mag"
            // and "l"). The register column's cell text then goes through _TransformeNdebit2.
            AutoFormat.ForceFormat(browseColumnHeader2, FormatHeaderType.Magasin, "mag");
            AutoFormat.ForceFormat(bCodedebit, FormatHeaderType.Caisse, "l");
            bCodedebit.procStyle = _TransformeNdebit2;

            // The tree checkbox is hosted inside the first column header, and MargeColumn is given
            // a width of minus the checkbox width to match the space the checkbox takes.
            browseColumnHeader1.AddControl(vTree);
            browseColumnHeader1.MargeColumn = new System.Drawing.Rectangle(0, 0, -vTree.Width, 0);

		    // Called once directly so the checkbox is placed before any resize happens, then again
		    // on every size change of the header control.
		    Control_SizeChanged(browseColumnHeader1, EventArgs.Empty);
            browseColumnHeader1.Control.SizeChanged += new EventHandler(Control_SizeChanged);

            // The procGT callbacks supply the per-row data for each list. browse3 has its own
            // callback even though it shares style objects with browse2.
            browse1.procGT = DonneeDeLArbre;
            browse2.procGT = _DetailIcone2;
            browse2.StyleCase.Add(bOk);
            browse2.StyleCase.Add(bErr);

            // These extra row styles differ only by ImageIndex. They are appended after bOk and
            // bErr, so their positions in StyleCase depend on this order, and the index fields at
            // the end of the constructor read those positions back.
            BStyle stEAF = new BStyle();
            stEAF.ImageIndex = 2;
            browse2.StyleCase.Add(stEAF);

            BStyle stAnnuler = new BStyle();
            stAnnuler.ImageIndex = 6;
            browse2.StyleCase.Add(stAnnuler);

            BStyle stOk = new BStyle();
            stOk.ImageIndex = 4;
            browse2.StyleCase.Add(stOk);

            BStyle stExterieur = new BStyle();
            stExterieur.ImageIndex = 7;
            browse2.StyleCase.Add(stExterieur);

            BStyle stNegatif = new BStyle();
            stNegatif.ImageIndex = 8;
            browse2.StyleCase.Add(stNegatif);

            BStyle stCompensation = new BStyle();
            stCompensation.ImageIndex = 9;
            browse2.StyleCase.Add(stCompensation);

            BStyle stInterieur = new BStyle();
            stInterieur.ImageIndex = 10;
            browse2.StyleCase.Add(stInterieur);

            this.browse3.procGT = _DetailIcone3;

            // browse3 receives the very same BStyle instances, in the same order as browse2, so
            // changing one of these objects later affects both lists.
            this.browse3.StyleCase.Add(this.bOk);
            this.browse3.StyleCase.Add(this.bErr);
            this.browse3.StyleCase.Add(stEAF);
            this.browse3.StyleCase.Add(stAnnuler);
            this.browse3.StyleCase.Add(stOk);
            this.browse3.StyleCase.Add(stExterieur);
            this.browse3.StyleCase.Add(stNegatif);
            this.browse3.StyleCase.Add(stCompensation);
            this.browse3.StyleCase.Add(stInterieur);

            // Icons are appended to imageList in a fixed order, after whatever the designer placed
            // there. Any ImageIndex pointing into this list relies on that order, so inserting an
            // icon in the middle would shift every later one.
            this.imageList.Images.Add(LoadResources.LoadPack.Images("IconNotice16"));
            this.imageList.Images.Add(LoadResources.LoadPack.Images("e_rouge"));
            this.imageList.Images.Add(LoadResources.LoadPack.Images("aa_violet"));
            this.imageList.Images.Add(LoadResources.LoadPack.Images("canas16"));
            this.imageList.Images.Add(LoadResources.LoadPack.Images("t_bleu"));
            this.imageList.Images.Add(LoadResources.LoadPack.Images("IconDebug16"));
            this.imageList.Images.Add(LoadResources.LoadPack.Images("a_orange"));
            this.imageList.Images.Add(LoadResources.LoadPack.Images("ex_orange"));
            this.imageList.Images.Add(LoadResources.LoadPack.Images("inf_0_rouge"));
            this.imageList.Images.Add(LoadResources.LoadPack.Images("c_jaune"));
            this.imageList.Images.Add(LoadResources.LoadPack.Images("In_bleu"));

            // The legend texts pass through Translate. The register column of browse2 and the code
            // column of browse3 get identical legends.
            bCodedebit.InfoToolTip =
                LoadResources.LoadPack.Translate("?IMG<t_bleu>  Ticket mis à jour sans erreur\n" +
                "?IMG<inf_0_rouge>  Ticket mis à jour sans erreur mais au moins un des articles a un stock négatif\n" +
                "\n?IMG<e_rouge>  Ticket avec au moins une erreur de mise à jour\n" +
                "?IMG<aa_violet>  Ticket en attente (obsolète)\n" +
                "?IMG<a_orange>  Ticket annulé\n" +
                "?IMG<c_jaune>  Ticket de compensation ");

            bSMCodeDebit.InfoToolTip =
                    LoadResources.LoadPack.Translate("?IMG<t_bleu>  Ticket mis à jour sans erreur\n" +
                    "?IMG<inf_0_rouge>  Ticket mis à jour sans erreur mais au moins un des articles a un stock négatif\n" +
                    "\n?IMG<e_rouge>  Ticket avec au moins une erreur de mise à jour\n" +
                    "?IMG<aa_violet>  Ticket en attente (obsolète)\n" +
                    "?IMG<a_orange>  Ticket annulé\n" +
                    "?IMG<c_jaune>  Ticket de compensation ");


            browseColumnHeader1.InfoToolTip =
                LoadResources.LoadPack.Translate("?IMG<IconNotice16>  Journée sans erreur de mise à jour de stock\n" +
                "?IMG<e_rouge>  Journée avec des erreurs de mise à jour de stock");

            browseColumnHeader4.InfoToolTip =
                LoadResources.LoadPack.Translate("?IMG<canas16> Journée sans erreur de mise à jour de stock et clôturée\n" +
                "?IMG<IconChecked16>  Journée validée par une fin de journée\n" +
                "?IMG<IconDebug16> Erreur sur la journée contacter la Hotline!!!");

 
            // The += appends to any tooltip text already set on the total columns instead of
            // replacing it.
            bTotalCa.InfoToolTip += LoadResources.LoadPack.Translate("?IMG<In_bleu>  Ticket saisi sur une caisse\n" +
                                                                "?IMG<ex_orange>  Ticket importé d'un autre système automatiquement ou manuellement");
            
            bSMTotalCa.InfoToolTip += LoadResources.LoadPack.Translate("?IMG<In_bleu>  Ticket saisi sur une caisse\n" +
                                                                "?IMG<ex_orange>  Ticket importé d'un autre système automatiquement ou manuellement");

            // These indexes are read after the designer has created the columns, so they follow
            // the column order at construction time.
            _IndexObjectif = cObjectif.Index;
            _IndexRealise = cRealise.Index;
            _PoucentageObjectif = cPCent.Index;

            _IndexStyleMag = browse1.StyleCase.IndexOf(bMagasin);
            _IndexStyleJournee = browse1.StyleCase.IndexOf(bJournee);
            _IndexStyleOK = browse1.StyleCase.IndexOf(bOk);
            _IndexStyleErr = browse1.StyleCase.IndexOf(bErr);
            _IndexStyleCloture = browse1.StyleCase.IndexOf(bClose);
            _IndexStyleFin = browse1.StyleCase.IndexOf(bFin);
            _IndexStyleFinErr = browse1.StyleCase.IndexOf(bFinErr);

            // These positions are looked up only now, because stOk and the other local styles were
            // added above. bErr's position in browse2 can differ from its position in browse1.
            _IndexDStyleOK = browse2.StyleCase.IndexOf(stOk);
            _IndexDStyleErr = browse2.StyleCase.IndexOf(bErr);
            _IndexDEnAttente = browse2.StyleCase.IndexOf(stEAF);
            _IndexDAnnuler = browse2.StyleCase.IndexOf(stAnnuler);
            _IndexDCompensation = browse2.StyleCase.IndexOf(stCompensation);
            _IndexExterieur = browse2.StyleCase.IndexOf(stExterieur);
            _IndexInterieur = browse2.StyleCase.IndexOf(stInterieur);
            _IndexNegatif = this.browse2.StyleCase.IndexOf(stNegatif);



            // The client item is appended to browse2's context menu. Its Popup handler moves it to
            // index 1 and sets Enabled each time the menu opens.
            _VMClient = new VMenuItem(LoadResources.LoadPack.Translate("Modification du client"));
            _VMClient.Click+=new EventHandler(_VMClient_Click);
            ((VContextMenu)browse2.ContextMenu).MenuItems.Add(_VMClient);

            browse2.ContextMenu.Popup += new EventHandler(ContextMenu_Popup2);

            // The SQL templates contain format placeholders that are filled here with fixed
            // numeric arguments. The remise and total columns also receive, as their fourth and
            // fifth arguments, the user's activation date formatted by FormatSQLDate and the
            // RbRemise setting.
            browse2.SqlAddColSelect = string.Format(browse2.SqlAddColSelect,
                                                                        133693440, 1048576);

            bRemise.ChampSQL = string.Format(bRemise.ChampSQL,
                                                                    133693440, 4096, 5767168,
                                                                    StringSQL.FormatSQLDate(Parametre.CurrentUser.Params.Comportement.DateDActivation), Parametre.CurrentUser.Params.Comportement.RbRemise);

            // The browse2 and browse3 amount columns receive the same five arguments, so both
            // views compute their amounts from the same settings.
            bTotalCa.ChampSQL = string.Format(bTotalCa.ChampSQL,
                                                                    133693440, 4096, 5767168,
                                                                    StringSQL.FormatSQLDate(Parametre.CurrentUser.Params.Comportement.DateDActivation), Parametre.CurrentUser.Params.Comportement.RbRemise);

            this.browse3.ContextMenu.Popup += new EventHandler(ContextMenu_Popup3);

            browse3.SqlAddColSelect = string.Format(browse3.SqlAddColSelect,
                                                                                133693440, 1048576);

            bSMRemise.ChampSQL = string.Format(bSMRemise.ChampSQL,
                                                                    133693440, 4096, 5767168,
                                                                    StringSQL.FormatSQLDate(Parametre.CurrentUser.Params.Comportement.DateDActivation), Parametre.CurrentUser.Params.Comportement.RbRemise);

            bSMTotalCa.ChampSQL = string.Format(bSMTotalCa.ChampSQL,
                                                                    133693440, 4096, 5767168,
                                                                    StringSQL.FormatSQLDate(Parametre.CurrentUser.Params.Comportement.DateDActivation), Parametre.CurrentUser.Params.Comportement.RbRemise);


            // The detail item and a separator are added to browse2's MBrowse menu at positions 0
            // and 1. MBrowse_Popup restores those positions and mirrors vVoir's enabled state.
            _Modification = new VMenuItem(LoadResources.LoadPack.Translate("Détail du débit"));
            _Separateur = new VMenuItem("-");

            _Modification.Click += new EventHandler(_Modification_Click);
            browse2.MBrowse.Popup += new EventHandler(MBrowse_Popup);
            browse2.MBrowse.MenuItems.AddRange(new VMenuItem[] {
            _Modification, /* Index 0  */ 
            _Separateur /* Index 1 */ });

            // The statistics item is added to browse1's context menu, while the Popup handler that
            // positions it is attached to browse1.MBrowse.
            _VmStat = new VMenuItem(LoadResources.LoadPack.Translate("Statistiques et utilitaires"));
            ((VContextMenu)browse1.ContextMenu).MenuItems.Add(_VmStat);
            _VmStat.Click += new System.EventHandler(this._VmStat_Click);
            browse1.MBrowse.Popup += new System.EventHandler(this.MBrowse_Popup2);

            // All twelve payment columns share TransformReg for their cell text. Only the browse2
            // column indexes are kept in _IndexReg.
            bRg1.procStyle = TransformReg;
            bRg2.procStyle = TransformReg;
            bRg3.procStyle = TransformReg;
            bRg4.procStyle = TransformReg;
            bRg5.procStyle = TransformReg;
            bRg6.procStyle = TransformReg;

            bSMRg1.procStyle = TransformReg;
            bSMRg2.procStyle = TransformReg;
            bSMRg3.procStyle = TransformReg;
            bSMRg4.procStyle = TransformReg;
            bSMRg5.procStyle = TransformReg;
            bSMRg6.procStyle = TransformReg;
	
            _IndexReg[0] = bRg1.Index;
            _IndexReg[1] = bRg2.Index;
            _IndexReg[2] = bRg3.Index;
            _IndexReg[3] = bRg4.Index;
            _IndexReg[4] = bRg5.Index;
            _IndexReg[5] = bRg6.Index;
            // The fifth and sixth payment columns start hidden in both views.
            bRg5.Cacher();
            bRg6.Cacher();
            bSMRg5.Cacher();
            bSMRg6.Cacher();

            AutoFormat.ForceFormat(bTotalCa, FormatHeaderType.Reglement, "mag");
            AutoFormat.ForceFormat(bRemise, FormatHeaderType.Reglement, "mag");
            AutoFormat.ForceFormat(bSMTotalCa, FormatHeaderType.Reglement, "mag");
            AutoFormat.ForceFormat(bSMRemise, FormatHeaderType.Reglement, "mag");
            AutoFormat.ForceFormat(cObjectif, FormatHeaderType.Reglement, "mag");
            AutoFormat.ForceFormat(cRealise, FormatHeaderType.Reglement, "mag");

            // Appending mag.t_symbole to each payment column's SQL adds that store field to the
            // values selected for the column, after the existing expression.
            bRg1.ChampSQL += ", mag.t_symbole";
            bRg2.ChampSQL += ", mag.t_symbole";
            bRg3.ChampSQL += ", mag.t_symbole";
            bRg4.ChampSQL += ", mag.t_symbole";
            bRg5.ChampSQL += ", mag.t_symbole";
            bRg6.ChampSQL += ", mag.t_symbole";

            bSMRg1.ChampSQL += ", mag.t_symbole";
            bSMRg2.ChampSQL += ", mag.t_symbole";
            bSMRg3.ChampSQL += ", mag.t_symbole";
            bSMRg4.ChampSQL += ", mag.t_symbole";
            bSMRg5.ChampSQL += ", mag.t_symbole";
            bSMRg6.ChampSQL += ", mag.t_symbole";

	
            // Each LieurDebit gets a browse and the index of one ticket-number column: bNVente and
            // bNVteA in browse2, and their counterparts in browse3.
            AvSaisie.Lieur.LieurDebit v = new AvSaisie.Lieur.LieurDebit(this.browse2, this.bNVente.Index, true);
            AvSaisie.Lieur.LieurDebit vv = new AvSaisie.Lieur.LieurDebit(this.browse2, this.bNVteA.Index, true);

            AvSaisie.Lieur.LieurDebit vv3 = new AvSaisie.Lieur.LieurDebit(this.browse3, this.bSMNVente.Index, true);
            AvSaisie.Lieur.LieurDebit vv33 = new AvSaisie.Lieur.LieurDebit(this.browse3, this.bSMNVteA.Index, true);

            // Ticket-number cells are formatted by Signature.FormatNF525DocumentTicket from the
            // first reader value. The main number is cast straight to long, so it must be a
            // non-null long. The second number column instead returns an empty string for null or
            // DBNull.
            bSMNVente.procStyle = delegate(IParamsValues UserParams, IDonneeTransform IDonneeTransform, object[] Reader)
            {
                return Signature.FormatNF525DocumentTicket((long)Reader[0]);
            };

            bSMNVteA.procStyle = delegate(IParamsValues UserParams, IDonneeTransform IDonneeTransform, object[] Reader)
            {
                return Reader[0] == null || Reader[0] == System.DBNull.Value ? "" : Signature.FormatNF525DocumentTicket((long)Reader[0]);
            };

            bNVente.procStyle = delegate(IParamsValues UserParams, IDonneeTransform IDonneeTransform, object[] Reader)
            {
                return Signature.FormatNF525DocumentTicket((long)Reader[0]);
            };

            bNVteA.procStyle = delegate(IParamsValues UserParams, IDonneeTransform IDonneeTransform, object[] Reader)
            {
                return Reader[0] == null || Reader[0] == System.DBNull.Value ? "" : Signature.FormatNF525DocumentTicket((long)Reader[0]);
            };


            // The label button is enabled only when the current rights contain all of
            // GestionDesVentesInSchedulerNF525.
            vLibelle.Enabled = LienSGBDM.SGBDM.Replicateur.CurrentRights.ContainsAll(CSTRights.GestionDesVentesInSchedulerNF525);




            // browse3 gets a tree formatting callback for its grouped rows.
            this.browse3.TreeFormat = new TTreeFormat(this.browse3_TreeFormat);

        }

        /// <summary>
        /// Runs each time browse1's MBrowse opens and moves the statistics item to position 2.
        /// </summary>
        void MBrowse_Popup2(object sender, EventArgs e)
        {
            this._VmStat.Index = 2;
        }

        /// <summary>
        /// Forwards to the statistics button only when browse1 has a valid selection, so the
        /// button's handler never receives an empty selection from this path.
        /// </summary>
        void _VmStat_Click(object sender, EventArgs e)
        {
            if (browse1.SelectValide())
            {
                this.vStat.PerformClick();
            }
        }





        /// <summary>
        /// Each time browse2's menu opens, this puts the detail item and separator back at the top.
        /// It enables the item exactly when vVoir is enabled, so the menu never offers a detail the
        /// button would not.
        /// </summary>
        void MBrowse_Popup(object sender, EventArgs e)
        {
            _Modification.Index = 0;
            _Separateur.Index = 1;
            _Modification.Enabled = vVoir.Enabled;
        }

        /// <summary>
        /// Reuses vVoir's click handler, so the menu and the button share one code path.
        /// </summary>
        void _Modification_Click(object sender, EventArgs e)
        {
            vVoir.PerformClick();
        }

        /// <summary>
        /// When browse2 is printing its total row, the raw first value is returned unformatted; for
        /// example, 42 in Reader[0] shows as "42". Otherwise PCode formats the value with the
        /// current user's parameters, and the UserParams argument is not used.
        /// </summary>
        private string _TransformeNdebit2(IParamsValues UserParams, IDonneeTransform IDonneeTransform, object[] Reader)
        {
            if (browse2.PrintTotal)
                return Convert.ToString(Reader[0]);
			 
			return ProcedureFormatage.PCode(Parametre.CurrentUser.Params, IDonneeTransform, Reader);
        }


        /// <summary>
        /// Same rule as _TransformeNdebit2, but keyed on browse3's PrintTotal flag.
        /// </summary>
        private string _TransformeNdebit3(IParamsValues UserParams, IDonneeTransform IDonneeTransform, object[] Reader)
        {
            if (browse3.PrintTotal)
                return Convert.ToString(Reader[0]);

            return ProcedureFormatage.PCode(Parametre.CurrentUser.Params, IDonneeTransform, Reader);
        }

        /// <summary>
        /// Enables the client item only when browse2 has a valid selection and custom data slot 3
        /// of that row is not "0". Calling ToString on slot 3 assumes the value is not null.
        /// </summary>
        void ContextMenu_Popup2(object sender, EventArgs e)
        {
            _VMClient.Index = 1;
		   
		    if(browse2.SelectValide())
		    {
		  	    if(browse2.GetCustomData(3).ToString()!="0")
				   _VMClient.Enabled=true;
			    else
				   _VMClient.Enabled=false;
		    }
		    else
			    _VMClient.Enabled=false;
	    }


        /// <summary>
        /// Unlike the browse2 variant, slot 3 is read only for rows whose NiveauAbs is above 1, and
        /// only when it is not null. A top-level tree row or a null value leaves code at "0" and
        /// disables the item.
        /// </summary>
        void ContextMenu_Popup3(object sender, EventArgs e)
        {
            _VMClient.Index = 1;

            if (browse3.SelectValide())
            {

                string code = "0";

                if (browse3.SelectedItem.NiveauAbs > 1 && browse3.GetCustomData(3) != null)
                {
                    code = browse3.GetCustomData(3).ToString();
                }

                if (code != "0")
                    _VMClient.Enabled = true;
                else
                    _VMClient.Enabled = false;
            }
            else
                _VMClient.Enabled = false;
        }



        /// <summary>
        /// The visible list decides the source, checking browse2 first, and a client number of "0"
        /// opens nothing. The owner and the ApresParentReactive handler are set before LoadData, so
        /// the refresh is hooked up before the record is loaded.
        /// </summary>
        void _VMClient_Click(object sender, EventArgs e)
        {
            if (browse2.Visible)
            {

                if (browse2.SelectValide())
                {
                    string no_client = browse2.GetCustomData(3).ToString();
                    if (no_client != "0")
                    {
                        Clients.ClientsModif f = new Clients.ClientsModif();
                        VForm wind = f.CreateRecordWindow(this);
                        ((Form)wind).Owner = (Form)this;
                        wind.ApresParentReactive += new EventHandler(Window_ApresParentReactive_Membre2);
                        f.LoadData(no_client, false);
                    }
                }

            }
            else if (browse3.Visible)
            {
                if (browse3.SelectValide())
                {
                    string no_client = browse3.GetCustomData(3).ToString();
                    if (no_client != "0")
                    {
                        Clients.ClientsModif f = new Clients.ClientsModif();
                        VForm wind = f.CreateRecordWindow(this);
                        ((Form)wind).Owner = (Form)this;
                        wind.ApresParentReactive += new EventHandler(Window_ApresParentReactive_Membre3);
                        f.LoadData(no_client, false);
                    }
                }
            }
        }

        /// <summary>
        /// Called when this form becomes active again after the client window closes. browse2 is
        /// regenerated only if the record was validated, so cancelling leaves it unchanged. sender
        /// must implement IBrowseRecordFormTemplateContainer, or the cast throws.
        /// </summary>
        void Window_ApresParentReactive_Membre2(object sender, EventArgs e)
        {
            if (((IBrowseRecordFormTemplateContainer)sender).GetContain().GetIfRecordValidated())
            {
                browse2.ActiveFocus = true;
                browse2.GeneListe();
            }
        }

        /// <summary>
        /// Same behaviour as Window_ApresParentReactive_Membre2, applied to browse3.
        /// </summary>
        void Window_ApresParentReactive_Membre3(object sender, EventArgs e)
        {
            if (((IBrowseRecordFormTemplateContainer)sender).GetContain().GetIfRecordValidated())
            {
                browse3.ActiveFocus = true;
                browse3.GeneListe();
            }
        }


        /// <summary>
        /// Right-aligns the checkbox 4 pixels from the header's right edge and centres it
        /// vertically. For a 120-wide, 20-high header and a 16x14 checkbox, it lands at x = 100 and
        /// y = 3 (integer division).
        /// </summary>
        void Control_SizeChanged(object sender, EventArgs e)
        {
            vTree.SetBounds(browseColumnHeader1.Width - vTree.Width-4, (browseColumnHeader1.Control.Height - vTree.Height) / 2, vTree.Width, vTree.Height);
        }


        /// <summary>
        /// Does nothing while _TestLecture is false. Otherwise it switches the display mode via
        /// EnArbre, empties browse1 when entering tree mode so no old rows remain, then gives
        /// browse1 focus and regenerates the list.
        /// </summary>
        private void vTree_CheckedChanged(object sender, EventArgs e)
        {
            if (!_TestLecture)
                return;

            EnArbre();
            if (vTree.Checked)
            {
                browse1.Items.Clear();
            }
            browse1.ActiveFocus = true;
            browse1.GeneListe();
        }

        /// <summary>
        /// Sets browse1's SQL ordering from _OrdreArbre, with store code and register breaking ties
        /// in both directions, and keeps oDate's OrdreCroissant consistent with it. The header icon
        /// takes the value of _OrdreArbre, for example 1 for the descending order.
        /// </summary>
        void OrdreArbre()
        {
            if (_OrdreArbre == 1)
            {
                browse1.SqlAddOrder = "e.Date_Vte DESC,mag.code_magasin,e.caisse";
                oDate.OrdreCroissant = false;
            }
            else
            {
                browse1.SqlAddOrder = "e.Date_Vte,mag.code_magasin,e.caisse";
                oDate.OrdreCroissant = true;
            }
            browseColumnHeader1.ImageIndex = _OrdreArbre;
        }
    }
}
