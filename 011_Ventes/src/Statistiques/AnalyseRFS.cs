/*
 * Shows sales revenue broken down by rayon, famille, sous-famille, vendeur and marque, with one
 * Browse grid per tab and the same ten measures in each grid. The constructor fixes each grid's
 * column formats, adds a filter to its WHERE text based on the user's rights, and then saves every
 * SQL fragment that holds the {0} placeholder. When blockDePassage1 raises EvActionCommande,
 * _Lecture restores those saved fragments, fills {0} with the command text and regenerates only
 * the grid on the selected tab. Before a grid is generated, EventAvantGesliste zeroes the
 * hand-computed cells of its total row, and SelectedIndexChanged recomputes them from the summed
 * revenue and quantity.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LienSGBDM;
using IOLicence;
using RepCommon;
using TemplateObjet;
using ParamsControl = TemplateObjet.ParamsControl;

namespace Ventes.Statistiques
{
    /// <summary>
    /// A VForm that holds the selector block, five tab pages and a close button. Every tab repeats
    /// the same grid layout, and only the grouping key (SqlChampDeReference) and the key column
    /// differ.
    /// </summary>
    public class AnalyseRFS : AvForm.VForm
    {
        /// <summary>
        /// Designer container released in Dispose. InitializeComponent never assigns it, so
        /// Dispose's null check is what keeps disposal from failing.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Holds the five tab pages. _Lecture compares SelectedTab with them to pick the single
        /// grid it regenerates.
        /// </summary>
        private VegaControl.VTabControl vTabControl1;
        private VegaControl.VTabPage vRayon;
        private VegaControl.VTabPage vFamille;
        private VegaControl.VTabPage vSousfamille;
        private VegaControl.VTabPage vVendeur;
        private VegaControl.VTabPage vMarque;
        /// <summary>
        /// Cancel-template button that is also the form's CancelButton, so pressing Escape closes
        /// the form the same way a click does.
        /// </summary>
        private VegaControl.Templates.VButtonTemplate vFermer;
        /// <summary>
        /// Sous-famille grid, grouped on COALESCE(sf.no_sous_famille,0). Its columns are: 1 key, 2
        /// revenue, 3 revenue share, 4 quantity, 5 quantity share, 6 revenue per unit, 7 distinct
        /// sale lines, 8 sale-line share, 9 units per sale line, 10 revenue per sale line. The
        /// other four grids use the same numbering.
        /// </summary>
        private Browse.Browse browseSF;
        private Browse.BrowseColumnHeader bHeaderSF1;
        private Browse.BrowseColumnHeader bHeaderSF2;
        private Browse.BrowseColumnHeader bHeaderSF3;
        private Browse.BrowseColumnHeader bHeaderSF4;
        private Browse.BrowseColumnHeader bHeaderSF5;
        private Browse.BrowseColumnHeader bHeaderSF6;
        private Browse.BrowseColumnHeader bHeaderSF7;
        private Browse.BrowseColumnHeader bHeaderSF8;
        private Browse.BrowseColumnHeader bHeaderSF9;
        /// <summary>
        /// Famille grid, grouped on COALESCE(sf.no_famille,0), with its key column read from
        /// code_rfs.
        /// </summary>
        private Browse.Browse browseF;
        private Browse.BrowseColumnHeader bHeaderF1;
        private Browse.BrowseColumnHeader bHeaderF2;
        private Browse.BrowseColumnHeader bHeaderF3;
        private Browse.BrowseColumnHeader bHeaderF4;
        private Browse.BrowseColumnHeader bHeaderF5;
        private Browse.BrowseColumnHeader bHeaderF6;
        private Browse.BrowseColumnHeader bHeaderF7;
        private Browse.BrowseColumnHeader bHeaderF8;
        private Browse.BrowseColumnHeader bHeaderF9;
        /// <summary>
        /// Rayon grid, grouped on COALESCE(r.no_rayon,0). It is the tab selected when the form
        /// opens.
        /// </summary>
        private Browse.Browse browseR;
        private Browse.BrowseColumnHeader bHeaderR1;
        private Browse.BrowseColumnHeader bHeaderR2;
        private Browse.BrowseColumnHeader bHeaderR3;
        private Browse.BrowseColumnHeader bHeaderR4;
        private Browse.BrowseColumnHeader bHeaderR5;
        private Browse.BrowseColumnHeader bHeaderR6;
        private Browse.BrowseColumnHeader bHeaderR7;
        private Browse.BrowseColumnHeader bHeaderR8;
        private Browse.BrowseColumnHeader bHeaderR9;
        /// <summary>
        /// Vendeur grid, grouped on COALESCE(v.no_vendeur,0). Its key column is rendered by
        /// _TransformV.
        /// </summary>
        private Browse.Browse browseV;
        private Browse.BrowseColumnHeader bHeaderV1;
        private Browse.BrowseColumnHeader bHeaderV2;
        private Browse.BrowseColumnHeader bHeaderV3;
        private Browse.BrowseColumnHeader bHeaderV4;
        private Browse.BrowseColumnHeader bHeaderV5;
        private Browse.BrowseColumnHeader bHeaderV6;
        private Browse.BrowseColumnHeader bHeaderV7;
        private Browse.BrowseColumnHeader bHeaderV8;
        private Browse.BrowseColumnHeader bHeaderV9;
        /// <summary>
        /// Marque grid, grouped on COALESCE(m.no_marque,0). Unlike the others, its key column reads
        /// m.nom.
        /// </summary>
        private Browse.Browse browseM;
        private Browse.BrowseColumnHeader bHeaderM1;
        private Browse.BrowseColumnHeader bHeaderM2;
        private Browse.BrowseColumnHeader bHeaderM3;
        private Browse.BrowseColumnHeader bHeaderM4;
        private Browse.BrowseColumnHeader bHeaderM5;
        private Browse.BrowseColumnHeader bHeaderM6;
        private Browse.BrowseColumnHeader bHeaderM7;
        private Browse.BrowseColumnHeader bHeaderM8;
        private Browse.BrowseColumnHeader bHeaderM9;
        /// <summary>
        /// Selector block. It receives ParameCaisse from the constructor and raises
        /// EvActionCommande with the text that replaces {0} in every SQL fragment.
        /// </summary>
        private BlockDePassage blockDePassage1;
        /// <summary>
        /// The tenth columns are displayed last, and column 9 is displayed between columns 5 and 6.
        /// All code reaches cells through .Index, so reordering the columns doesn't shift the
        /// total-row arithmetic.
        /// </summary>
        private Browse.BrowseColumnHeader bHeaderR10;
        private Browse.BrowseColumnHeader bHeaderF10;
        private Browse.BrowseColumnHeader bHeaderSF10;
        private Browse.BrowseColumnHeader bHeaderV10;
        private Browse.BrowseColumnHeader bHeaderM10;

        /// <summary>
        /// Builds the controls only. The saved-template fields keep their empty initial values
        /// until the other constructor fills them, so reads need an instance built through that
        /// constructor.
        /// </summary>
        public AnalyseRFS()
        {
            // Requis pour la prise en charge du concepteur Windows Form
            InitializeComponent();
        }

        /// <summary>
        /// Prepares four things in this order: the register range, the column formats, the rights
        /// filter and the saved SQL templates. The templates must be saved after the filter is
        /// appended, or every read would drop the filter.
        /// </summary>
        public AnalyseRFS(RepCommon.ParameCaisse ParameCaisse) :
            this()
        {            
            // Keeps only the last two digits of each register number; for example, 1203 becomes 3.
            // This matches the caisse % 100 comparison used in the rights filter below.
            ParameCaisse.CaisseDeb = ParameCaisse.CaisseDeb % 100;
            ParameCaisse.CaisseFin = ParameCaisse.CaisseFin % 100;
            // The block receives the range after the reduction, so it only sees two-digit register
            // numbers.
            this.blockDePassage1.ParameCaisse = ParameCaisse;

            // Each key column gets the display format for its grouping and a procStyle pointing at
            // the matching _Transform method. That method decides, row by row, between the normal
            // label and the placeholder text.
            Browse.AutoFormat.ForceFormat(this.bHeaderSF1, Browse.FormatHeaderType.fSousFamille, new string[] { "sf" });
            this.bHeaderSF1.procStyle = new ProcedureFormatage.PTransform(_TransformRFS);
            Browse.AutoFormat.ForceFormat(this.bHeaderF1, Browse.FormatHeaderType.fFamille, new string[] { "f" });
            this.bHeaderF1.procStyle = new ProcedureFormatage.PTransform(_TransformF);
            Browse.AutoFormat.ForceFormat(this.bHeaderR1, Browse.FormatHeaderType.fRayon, new string[] { "r" });
            this.bHeaderR1.procStyle = new ProcedureFormatage.PTransform(_TransformR);
            Browse.AutoFormat.ForceFormat(this.bHeaderV1, Browse.FormatHeaderType.fVendeur, new string[] { "v" });
            this.bHeaderV1.procStyle = new ProcedureFormatage.PTransform(_TransformV);
            Browse.AutoFormat.ForceFormat(this.bHeaderM1, Browse.FormatHeaderType.fMarque, new string[] { "m" });
            this.bHeaderM1.procStyle = new ProcedureFormatage.PTransform(_TransformM);

            // Columns 2, 6 and 10 of every grid use the store-amount format. Their total-row cells
            // are the two-element arrays {amount, second value} that the event handlers below
            // build and read.
            Browse.AutoFormat.ForceFormat(this.bHeaderF2, Browse.FormatHeaderType.fMagasin, new string[] { "mag" });
            Browse.AutoFormat.ForceFormat(this.bHeaderF6, Browse.FormatHeaderType.fMagasin, new string[] { "mag" });

            Browse.AutoFormat.ForceFormat(this.bHeaderR2, Browse.FormatHeaderType.fMagasin, new string[] { "mag" });
            Browse.AutoFormat.ForceFormat(this.bHeaderR6, Browse.FormatHeaderType.fMagasin, new string[] { "mag" });
            
            Browse.AutoFormat.ForceFormat(this.bHeaderSF2, Browse.FormatHeaderType.fMagasin, new string[] { "mag" });
            Browse.AutoFormat.ForceFormat(this.bHeaderSF6, Browse.FormatHeaderType.fMagasin, new string[] { "mag" });
            
            Browse.AutoFormat.ForceFormat(this.bHeaderV2, Browse.FormatHeaderType.fMagasin, new string[] { "mag" });
            Browse.AutoFormat.ForceFormat(this.bHeaderV6, Browse.FormatHeaderType.fMagasin, new string[] { "mag" });

            Browse.AutoFormat.ForceFormat(this.bHeaderM2, Browse.FormatHeaderType.fMagasin, new string[] { "mag" });
            Browse.AutoFormat.ForceFormat(this.bHeaderM6, Browse.FormatHeaderType.fMagasin, new string[] { "mag" });            
                       
            Browse.AutoFormat.ForceFormat(this.bHeaderV10, Browse.FormatHeaderType.fMagasin, new string[] { "mag" });            
            Browse.AutoFormat.ForceFormat(this.bHeaderR10, Browse.FormatHeaderType.fMagasin, new string[] { "mag" });            
            Browse.AutoFormat.ForceFormat(this.bHeaderF10, Browse.FormatHeaderType.fMagasin, new string[] { "mag" });            
            Browse.AutoFormat.ForceFormat(this.bHeaderSF10, Browse.FormatHeaderType.fMagasin, new string[] { "mag" });            
            Browse.AutoFormat.ForceFormat(this.bHeaderM10, Browse.FormatHeaderType.fMagasin, new string[] { "mag" });            

            Browse.AutoFormat.ForceFormat(this.bHeaderM1, Browse.FormatHeaderType.fMarque, new string[] { "m" });


            // Saves the designer text of the three ratio columns whose subqueries contain {0}.
            // Column 8's denominator counts all matching ligvte rows, not distinct detail lines.
            bHeaderSF3ChampSQL = bHeaderSF3.ChampSQL;
            bHeaderSF5ChampSQL = bHeaderSF5.ChampSQL;
            bHeaderSF8ChampSQL = bHeaderSF8.ChampSQL;
            // Rights decide the extra filter. Without RepAnaVenteListalltype, only the profile's
            // store and the token's register are visible. With it but without
            // RepAnaVenteListMagasinentier, sale headers are limited by their low bits. With both
            // rights, nothing is added.
            if (!SGBDM.Replicateur.CurrentRights.ContainsAll(CSTRights.RepAnaVenteListalltype))
            {
                // The profile number is converted to Int64 and the register code is inserted as
                // text. The fixed parts of this filter contain no braces, so it passes through the
                // later string.Format calls unchanged.
                this.browseSF.SqlAddWhere += string.Format(" AND e.no_magasin = (SELECT no_magasin FROM profil WHERE no_profil = {0}) and e.caisse % 100 = {1}", Convert.ToInt64(SGBDM.Replicateur.CurrentUser.No_Profil), LienSGBDM.SGBDM.Replicateur.CurrentToken.CodeCaisse);
            }
            else if (!SGBDM.Replicateur.CurrentRights.ContainsAll(CSTRights.RepAnaVenteListMagasinentier))
            {
                // Masking with 16383 keeps the low 14 bits of no_entvte. For example, 49157 = 3 ×
                // 16384 + 5 gives 5, which must equal the service's BaseNUR.
                this.browseSF.SqlAddWhere += string.Format(" and (e.no_entvte & 16383) = {0}", SGBDM.Replicateur.CurrentService.BaseNUR);
            }
            // Saved after the filter is added, so each later read reapplies the rights restriction
            // along with the {0} template.
            this.browseSFSqlAddColSelect = this.browseSF.SqlAddColSelect;
            this.browseSFSqlAddWhere = this.browseSF.SqlAddWhere;

            // Same save-and-filter sequence for the famille grid. It must stay identical to the
            // sous-famille block so that every tab shows the same scope of sales.
            bHeaderF3ChampSQL = bHeaderF3.ChampSQL;
            bHeaderF5ChampSQL = bHeaderF5.ChampSQL;
            bHeaderF8ChampSQL = bHeaderF8.ChampSQL;
            if (!SGBDM.Replicateur.CurrentRights.ContainsAll(CSTRights.RepAnaVenteListalltype))
            {
                this.browseF.SqlAddWhere += string.Format(" AND e.no_magasin = (SELECT no_magasin FROM profil WHERE no_profil = {0}) and e.caisse % 100 = {1}", Convert.ToInt64(SGBDM.Replicateur.CurrentUser.No_Profil), LienSGBDM.SGBDM.Replicateur.CurrentToken.CodeCaisse);
            }
            else if (!SGBDM.Replicateur.CurrentRights.ContainsAll(CSTRights.RepAnaVenteListMagasinentier))
            {
                this.browseF.SqlAddWhere += string.Format(" and (e.no_entvte & 16383) = {0}", SGBDM.Replicateur.CurrentService.BaseNUR);
            }
            this.browseFSqlAddColSelect = this.browseF.SqlAddColSelect;
            this.browseFSqlAddWhere = this.browseF.SqlAddWhere;

            // Same save-and-filter sequence for the rayon grid.
            bHeaderR3ChampSQL = bHeaderR3.ChampSQL;
            bHeaderR5ChampSQL = bHeaderR5.ChampSQL;
            bHeaderR8ChampSQL = bHeaderR8.ChampSQL;
            if (!SGBDM.Replicateur.CurrentRights.ContainsAll(CSTRights.RepAnaVenteListalltype))
            {
                this.browseR.SqlAddWhere += string.Format(" AND e.no_magasin = (SELECT no_magasin FROM profil WHERE no_profil = {0}) and e.caisse % 100 = {1}", Convert.ToInt64(SGBDM.Replicateur.CurrentUser.No_Profil), LienSGBDM.SGBDM.Replicateur.CurrentToken.CodeCaisse);
            }
            else if (!SGBDM.Replicateur.CurrentRights.ContainsAll(CSTRights.RepAnaVenteListMagasinentier))
            {
                this.browseR.SqlAddWhere += string.Format(" and (e.no_entvte & 16383) = {0}", SGBDM.Replicateur.CurrentService.BaseNUR);
            }
            this.browseRSqlAddColSelect = this.browseR.SqlAddColSelect;
            this.browseRSqlAddWhere = this.browseR.SqlAddWhere;

            // Same save-and-filter sequence for the vendeur grid.
            bHeaderV3ChampSQL = bHeaderV3.ChampSQL;
            bHeaderV5ChampSQL = bHeaderV5.ChampSQL;
            bHeaderV8ChampSQL = bHeaderV8.ChampSQL;
            if (!SGBDM.Replicateur.CurrentRights.ContainsAll(CSTRights.RepAnaVenteListalltype))
            {
                this.browseV.SqlAddWhere += string.Format(" AND e.no_magasin = (SELECT no_magasin FROM profil WHERE no_profil = {0}) and e.caisse % 100 = {1}", Convert.ToInt64(SGBDM.Replicateur.CurrentUser.No_Profil), LienSGBDM.SGBDM.Replicateur.CurrentToken.CodeCaisse);
            }
            else if (!SGBDM.Replicateur.CurrentRights.ContainsAll(CSTRights.RepAnaVenteListMagasinentier))
            {

                this.browseV.SqlAddWhere += string.Format(" and (e.no_entvte & 16383) = {0}", SGBDM.Replicateur.CurrentService.BaseNUR);
            }
            this.browseVSqlAddColSelect = this.browseV.SqlAddColSelect;
            this.browseVSqlAddWhere = this.browseV.SqlAddWhere;

            // Same save-and-filter sequence for the marque grid.
            bHeaderM3ChampSQL = bHeaderM3.ChampSQL;
            bHeaderM5ChampSQL = bHeaderM5.ChampSQL;
            bHeaderM8ChampSQL = bHeaderM8.ChampSQL;
            if (!SGBDM.Replicateur.CurrentRights.ContainsAll(CSTRights.RepAnaVenteListalltype))
            {
                this.browseM.SqlAddWhere += string.Format(" AND e.no_magasin = (SELECT no_magasin FROM profil WHERE no_profil = {0}) and e.caisse % 100 = {1}", Convert.ToInt64(SGBDM.Replicateur.CurrentUser.No_Profil), LienSGBDM.SGBDM.Replicateur.CurrentToken.CodeCaisse);
            }
            else if (!SGBDM.Replicateur.CurrentRights.ContainsAll(CSTRights.RepAnaVenteListMagasinentier))
            {
                this.browseM.SqlAddWhere += string.Format(" and (e.no_entvte & 16383) = {0}", SGBDM.Replicateur.CurrentService.BaseNUR);
            }
            this.browseMSqlAddColSelect = this.browseM.SqlAddColSelect;
            this.browseMSqlAddWhere = this.browseM.SqlAddWhere;
        }

        /// <summary>
        /// Key-column transform for sous-familles. A string first value goes through
        /// ProcedureFormatage.PSousFamille; any other value, null included, shows the translated
        /// placeholder text.
        /// </summary>
        private string _TransformRFS(ParamsControl.IParamsValues UserParams, IDonneeTransform IDonneeTransform, object[] Reader)
        {
            if (Reader[0] is string)
            {
                return ProcedureFormatage.PSousFamille(UserParams, IDonneeTransform, Reader);
            }
            else
            {
                return LoadResources.LoadPack.Translate("Article inexistant");
            }
        }

        /// <summary>
        /// Famille variant: a string first value is passed to PFamille, and anything else gets the
        /// placeholder.
        /// </summary>
        private string _TransformF(ParamsControl.IParamsValues UserParams, IDonneeTransform IDonneeTransform, object[] Reader)
        {
            if (Reader[0] is string)
            {
                return ProcedureFormatage.PFamille(UserParams, IDonneeTransform, Reader);
            }
            else
            {
                return LoadResources.LoadPack.Translate("Article inexistant");
            }
        }

        /// <summary>
        /// Rayon variant: a string first value is passed to PRayon, and anything else gets the
        /// placeholder.
        /// </summary>
        private string _TransformR(ParamsControl.IParamsValues UserParams, IDonneeTransform IDonneeTransform, object[] Reader)
        {
            if (Reader[0] is string)
            {
                return ProcedureFormatage.PRayon(UserParams, IDonneeTransform, Reader);
            }
            else
            {
                return LoadResources.LoadPack.Translate("Article inexistant");
            }
        }

        /// <summary>
        /// Brand names are styled with FormatString.StylePrenom on the raw text instead of a
        /// ProcedureFormatage helper. Non-string values get the placeholder.
        /// </summary>
        private string _TransformM(ParamsControl.IParamsValues UserParams, IDonneeTransform IDonneeTransform, object[] Reader)
        {
            if (Reader[0] is string)
            {
                return TemplateObjet.API.FormatString.StylePrenom((string)Reader[0]);
            }
            else
            {
                return LoadResources.LoadPack.Translate("Article inexistant");
            }
        }

        /// <summary>
        /// Vendeur labels go straight to PVendeur with no type check, so that helper receives
        /// whatever value the row carries.
        /// </summary>
        private string _TransformV(ParamsControl.IParamsValues UserParams, IDonneeTransform IDonneeTransform, object[] Reader)
        {
            return ProcedureFormatage.PVendeur(UserParams, IDonneeTransform, Reader);
        }

        /// <summary>
        /// Closes the form. The same click also runs on Escape, because this button is the
        /// CancelButton.
        /// </summary>
        private void vFermer_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Every read request from the block arrives here, carrying the command text that replaces
        /// {0}.
        /// </summary>
        private void blockDePassage1_EvActionCommande(object sender, CommandeEventArgs e)
        {
            _Lecture(e.Commande);
        }

        /// <summary>
        /// Rebuilds the SQL of all five grids but queries only the visible one. Each block first
        /// restores the saved templates, because string.Format removes the {0} placeholder. Without
        /// the restore, a second read would keep the first command's values.
        /// </summary>
        private void _Lecture(string commande)
        {
            this.bHeaderSF3.ChampSQL = bHeaderSF3ChampSQL;
            this.bHeaderSF5.ChampSQL = bHeaderSF5ChampSQL;
            this.bHeaderSF8.ChampSQL = bHeaderSF8ChampSQL;
            this.browseSF.SqlAddColSelect = this.browseSFSqlAddColSelect;
            this.browseSF.SqlAddWhere = this.browseSFSqlAddWhere;
            // For example, the fragment 'l.no_entvte IN({0})' with commande '12,15' becomes
            // 'l.no_entvte IN(12,15)'. Any other brace in a template would make string.Format
            // throw a FormatException.
            this.bHeaderSF3.ChampSQL = string.Format(this.bHeaderSF3.ChampSQL, commande);
            this.bHeaderSF5.ChampSQL = string.Format(this.bHeaderSF5.ChampSQL, commande);
            this.bHeaderSF8.ChampSQL = string.Format(this.bHeaderSF8.ChampSQL, commande);
            this.browseSF.SqlAddColSelect = string.Format(this.browseSF.SqlAddColSelect, commande);
            this.browseSF.SqlAddWhere = string.Format(this.browseSF.SqlAddWhere, commande);

            this.bHeaderF3.ChampSQL = bHeaderF3ChampSQL;
            this.bHeaderF5.ChampSQL = bHeaderF5ChampSQL;
            this.bHeaderF8.ChampSQL = bHeaderF8ChampSQL;
            this.browseF.SqlAddColSelect = this.browseFSqlAddColSelect;
            this.browseF.SqlAddWhere = this.browseFSqlAddWhere;
            this.bHeaderF3.ChampSQL = string.Format(this.bHeaderF3.ChampSQL, commande);
            this.bHeaderF5.ChampSQL = string.Format(this.bHeaderF5.ChampSQL, commande);
            this.bHeaderF8.ChampSQL = string.Format(this.bHeaderF8.ChampSQL, commande);
            this.browseF.SqlAddColSelect = string.Format(this.browseF.SqlAddColSelect, commande);
            this.browseF.SqlAddWhere = string.Format(this.browseF.SqlAddWhere, commande);

            this.bHeaderR3.ChampSQL = bHeaderR3ChampSQL;
            this.bHeaderR5.ChampSQL = bHeaderR5ChampSQL;
            this.bHeaderR8.ChampSQL = bHeaderR8ChampSQL;
            this.browseR.SqlAddColSelect = this.browseRSqlAddColSelect;
            this.browseR.SqlAddWhere = this.browseRSqlAddWhere;
            this.bHeaderR3.ChampSQL = string.Format(this.bHeaderR3.ChampSQL, commande);
            this.bHeaderR5.ChampSQL = string.Format(this.bHeaderR5.ChampSQL, commande);
            this.bHeaderR8.ChampSQL = string.Format(this.bHeaderR8.ChampSQL, commande);
            this.browseR.SqlAddColSelect = string.Format(this.browseR.SqlAddColSelect, commande);
            this.browseR.SqlAddWhere = string.Format(this.browseR.SqlAddWhere, commande);

            this.bHeaderV3.ChampSQL = bHeaderV3ChampSQL;
            this.bHeaderV5.ChampSQL = bHeaderV5ChampSQL;
            this.bHeaderV8.ChampSQL = bHeaderV8ChampSQL;
            this.browseV.SqlAddColSelect = this.browseVSqlAddColSelect;
            this.browseV.SqlAddWhere = this.browseVSqlAddWhere;
            this.bHeaderV3.ChampSQL = string.Format(this.bHeaderV3.ChampSQL, commande);
            this.bHeaderV5.ChampSQL = string.Format(this.bHeaderV5.ChampSQL, commande);
            this.bHeaderV8.ChampSQL = string.Format(this.bHeaderV8.ChampSQL, commande);
            this.browseV.SqlAddColSelect = string.Format(this.browseV.SqlAddColSelect, commande);
            this.browseV.SqlAddWhere = string.Format(this.browseV.SqlAddWhere, commande);

            this.bHeaderM3.ChampSQL = bHeaderM3ChampSQL;
            this.bHeaderM5.ChampSQL = bHeaderM5ChampSQL;
            this.bHeaderM8.ChampSQL = bHeaderM8ChampSQL;
            this.browseM.SqlAddColSelect = this.browseMSqlAddColSelect;
            this.browseM.SqlAddWhere = this.browseMSqlAddWhere;
            this.bHeaderM3.ChampSQL = string.Format(this.bHeaderM3.ChampSQL, commande);
            this.bHeaderM5.ChampSQL = string.Format(this.bHeaderM5.ChampSQL, commande);
            this.bHeaderM8.ChampSQL = string.Format(this.bHeaderM8.ChampSQL, commande);
            this.browseM.SqlAddColSelect = string.Format(this.browseM.SqlAddColSelect, commande);
            this.browseM.SqlAddWhere = string.Format(this.browseM.SqlAddWhere, commande);

            // Only the grid on the selected tab runs GeneListe. The other grids keep their
            // formatted SQL until a tab change asks for a new read.
            if (this.vTabControl1.SelectedTab == this.vSousfamille)
            {
                this.browseSF.GeneListe();
            }
            else if (this.vTabControl1.SelectedTab == this.vFamille)
            {
                this.browseF.GeneListe();
            }
            else if (this.vTabControl1.SelectedTab == this.vRayon)
            {
                this.browseR.GeneListe();
            }
            else if (this.vTabControl1.SelectedTab == this.vVendeur)
            {
                this.browseV.GeneListe();
            }
            else if (this.vTabControl1.SelectedTab == this.vMarque)
            {
                this.browseM.GeneListe();
            }
        }

        /// <summary>
        /// Gestion du changement d'onglet
        /// </summary>
        private void vTabControl1_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // Switching tabs asks the block to read again, because the previous _Lecture
            // regenerated only the grid that was visible then.
            this.blockDePassage1.Lecture();
        }

        /// <summary>
        /// Designer SQL templates saved by the constructor, one set per grid: columns 3, 5 and 8,
        /// plus the grid's extra select column and WHERE text. They are only written in the
        /// constructor and are what _Lecture formats from.
        /// </summary>
        private string bHeaderSF3ChampSQL = "";
        private string bHeaderSF5ChampSQL = "";
        private string bHeaderSF8ChampSQL = "";
        private string browseSFSqlAddColSelect = "";
        private string browseSFSqlAddWhere = "";

        private string bHeaderF3ChampSQL = "";
        private string bHeaderF5ChampSQL = "";
        private string bHeaderF8ChampSQL = "";
        private string browseFSqlAddColSelect = "";
        private string browseFSqlAddWhere = "";

        private string bHeaderR3ChampSQL = "";
        private string bHeaderR5ChampSQL = "";
        private string bHeaderR8ChampSQL = "";
        private string browseRSqlAddColSelect = "";
        private string browseRSqlAddWhere = "";

        private string bHeaderV3ChampSQL = "";
        private string bHeaderV5ChampSQL = "";
        private string bHeaderV8ChampSQL = "";
        private string browseVSqlAddColSelect = "";
        private string browseVSqlAddWhere = "";

        private string bHeaderM3ChampSQL = "";
        private string bHeaderM5ChampSQL = "";
        private string bHeaderM8ChampSQL = "";
        private string browseMSqlAddColSelect = "";
        private string browseMSqlAddWhere = "";

        /// <summary>
        /// Runs before the rayon grid is generated. It clears the total-row cells that the
        /// selection handler computes by hand, so a new list never shows ratios left over from the
        /// previous period. The null check covers the case where no total row exists yet.
        /// </summary>
        private void browseR_EventAvantGesliste(object sender, System.EventArgs e)
        {
            // on remet a zero le total de la zone des options de consolidation
            if (this.browseR.donneeTotal != null)
            {
                // Columns 6 and 10 hold {amount, second value} arrays, column 7 holds a count and
                // column 9 holds a decimal. Each reset keeps the shape that the selection handler
                // later casts to.
                this.browseR.donneeTotal.data[this.bHeaderR6.Index].donnee = new object[] { (decimal)0, "" };
                this.browseR.donneeTotal.data[this.bHeaderR7.Index].donnee = (object)0;
                this.browseR.donneeTotal.data[this.bHeaderR9.Index].donnee = (decimal)0;
                this.browseR.donneeTotal.data[this.bHeaderR10.Index].donnee = new object[] { (decimal)0, "" };
            }
        }

        /// <summary>
        /// Same total-row reset for the famille grid.
        /// </summary>
        private void browseF_EventAvantGesliste(object sender, System.EventArgs e)
        {
            // on remet a zero le total de la zone des options de consolidation
            if (this.browseF.donneeTotal != null)
            {
                this.browseF.donneeTotal.data[this.bHeaderF6.Index].donnee = new object[] { (decimal)0, "" };
                this.browseF.donneeTotal.data[this.bHeaderF7.Index].donnee = (object)0;
                this.browseF.donneeTotal.data[this.bHeaderF9.Index].donnee = (decimal)0;
                this.browseF.donneeTotal.data[this.bHeaderF10.Index].donnee = new object[] { (decimal)0, "" };
            }
        }

        /// <summary>
        /// Same total-row reset for the sous-famille grid.
        /// </summary>
        private void browseSF_EventAvantGesliste(object sender, System.EventArgs e)
        {
            // on remet a zero le total de la zone des options de consolidation
            if (this.browseSF.donneeTotal != null)
            {
                this.browseSF.donneeTotal.data[this.bHeaderSF6.Index].donnee = new object[] { (decimal)0, "" };
                this.browseSF.donneeTotal.data[this.bHeaderSF7.Index].donnee = (object)0;
                this.browseSF.donneeTotal.data[this.bHeaderSF9.Index].donnee = (decimal)0;
                this.browseSF.donneeTotal.data[this.bHeaderSF10.Index].donnee = new object[] { (decimal)0, "" };
            }
        }

        /// <summary>
        /// Same total-row reset for the vendeur grid.
        /// </summary>
        private void browseV_EventAvantGesliste(object sender, System.EventArgs e)
        {
            // on remet a zero le total de la zone des options de consolidation
            if (this.browseV.donneeTotal != null)
            {
                this.browseV.donneeTotal.data[this.bHeaderV6.Index].donnee = new object[] { (decimal)0, "" };
                this.browseV.donneeTotal.data[this.bHeaderV7.Index].donnee = (object)0;
                this.browseV.donneeTotal.data[this.bHeaderV9.Index].donnee = (decimal)0;
                this.browseV.donneeTotal.data[this.bHeaderV10.Index].donnee = new object[] { (decimal)0, "" };
            }
        }

        /// <summary>
        /// Same total-row reset for the marque grid.
        /// </summary>
        private void browseM_EventAvantGesliste(object sender, System.EventArgs e)
        {
            // on remet a zero le total de la zone des options de consolidation
            if (this.browseM.donneeTotal != null)
            {
                this.browseM.donneeTotal.data[this.bHeaderM6.Index].donnee = new object[] { (decimal)0, "" };
                this.browseM.donneeTotal.data[this.bHeaderM7.Index].donnee = (object)0;
                this.browseM.donneeTotal.data[this.bHeaderM9.Index].donnee = (decimal)0;
                this.browseM.donneeTotal.data[this.bHeaderM10.Index].donnee = new object[] { (decimal)0, "" };
            }
        }

        /// <summary>
        /// Recomputes the total row from summed revenue (column 2) and summed quantity (column 4).
        /// For example, revenue 1200, quantity 48 and 16 sale lines give 25 per unit in column 6, 3
        /// units per line in column 9 and 75 per line in column 10. Nothing happens on an empty
        /// grid, and any division by zero is replaced by 0.
        /// </summary>
        private void browseR_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (this.browseR.Items.Count > 0)
            {
                // New arrays for columns 6 and 10 copy the second element of the revenue total, so
                // the derived averages carry the same second value as the revenue they come from.
                this.browseR.donneeTotal.data[this.bHeaderR6.Index].donnee = new object[] { (decimal)0, ((object[])this.browseR.donneeTotal.data[this.bHeaderR2.Index].Donnees)[1] };
                this.browseR.donneeTotal.data[this.bHeaderR10.Index].donnee = new object[] { (decimal)0, ((object[])this.browseR.donneeTotal.data[this.bHeaderR2.Index].Donnees)[1] };

                // si quantite totale <> 0 on calcul le panier moyen
                if (this.browseR.donneeTotal.data[this.bHeaderR4.Index].Int64 != 0)
                {
                    ((object[])this.browseR.donneeTotal.data[this.bHeaderR6.Index].Donnees)[0] = System.Convert.ToDecimal(((object[])this.browseR.donneeTotal.data[this.bHeaderR2.Index].Donnees)[0]) / (decimal)this.browseR.donneeTotal.data[this.bHeaderR4.Index].Int64;
                }
                else
                {
                    ((object[])this.browseR.donneeTotal.data[this.bHeaderR6.Index].Donnees)[0] = (decimal)0;
                }

                // on update le nbr de ligne avec le nombre de client
                if (this.browseR.Items.Count > 0)
                {
                    // Column 7 has no AutoTotal, so its total is taken from row 0's custom data.
                    // Summing column 7 would count a sale line once for every group its details
                    // fall into.
                    this.browseR.donneeTotal.data[this.bHeaderR7.Index].donnee = this.browseR.GetCustomData(0, 0);
                }
                else
                {
                    this.browseR.donneeTotal.data[this.bHeaderR7.Index].donnee = (object)0;
                }

                // on calcul les indices
                if (this.browseR.donneeTotal.data[this.bHeaderR7.Index].Int64 != 0)
                {
                    // Both counts are read as Int64 and converted to decimal before dividing. For
                    // example, 50 units over 16 lines gives 3.125 rather than an integer quotient.
                    this.browseR.donneeTotal.data[this.bHeaderR9.Index].donnee = (decimal)this.browseR.donneeTotal.data[this.bHeaderR4.Index].Int64 / (decimal)this.browseR.donneeTotal.data[this.bHeaderR7.Index].Int64;
                }
                else
                {
                    this.browseR.donneeTotal.data[this.bHeaderR9.Index].donnee = (decimal)0;
                }

                // calcul du prix par debit
                if (this.browseR.donneeTotal.data[this.bHeaderR7.Index].Int64 != 0)
                {
                    ((object[])this.browseR.donneeTotal.data[this.bHeaderR10.Index].Donnees)[0] = System.Convert.ToDecimal(((object[])this.browseR.donneeTotal.data[this.bHeaderR2.Index].Donnees)[0]) / (decimal)this.browseR.donneeTotal.data[this.bHeaderR7.Index].Int64;
                }
                else
                {
                    ((object[])this.browseR.donneeTotal.data[this.bHeaderR10.Index].Donnees)[0] = (decimal)0;
                }

                // on demande le recalcul de la ligne
                this.browseR.Invalidate();
            }
        }

        /// <summary>
        /// Same total-row computation for the famille grid. Keep the formulas in step with
        /// browseR_SelectedIndexChanged.
        /// </summary>
        private void browseF_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (this.browseF.Items.Count > 0)
            {
                this.browseF.donneeTotal.data[this.bHeaderF6.Index].donnee = new object[] { (decimal)0, ((object[])this.browseF.donneeTotal.data[this.bHeaderF2.Index].Donnees)[1] };
                this.browseF.donneeTotal.data[this.bHeaderF10.Index].donnee = new object[] { (decimal)0, ((object[])this.browseF.donneeTotal.data[this.bHeaderF2.Index].Donnees)[1] };

                // si quantite totale <> 0 on calcul le panier moyen
                if (this.browseF.donneeTotal.data[this.bHeaderF4.Index].Int64 != 0)
                {
                    ((object[])this.browseF.donneeTotal.data[this.bHeaderF6.Index].Donnees)[0] = System.Convert.ToDecimal(((object[])this.browseF.donneeTotal.data[this.bHeaderF2.Index].Donnees)[0]) / (decimal)this.browseF.donneeTotal.data[this.bHeaderF4.Index].Int64;
                }
                else
                {
                    ((object[])this.browseF.donneeTotal.data[this.bHeaderF6.Index].Donnees)[0] = (decimal)0;
                }

                // on update le nbr de ligne avec le nombre de client
                if (this.browseF.Items.Count > 0)
                {
                    this.browseF.donneeTotal.data[this.bHeaderF7.Index].donnee = this.browseF.GetCustomData(0, 0);
                }
                else
                {
                    this.browseF.donneeTotal.data[this.bHeaderF7.Index].donnee = (object)0;
                }

                // on calcul les indices
                if (this.browseF.donneeTotal.data[this.bHeaderF7.Index].Int64 != 0)
                {
                    this.browseF.donneeTotal.data[this.bHeaderF9.Index].donnee = (decimal)this.browseF.donneeTotal.data[this.bHeaderF4.Index].Int64 / (decimal)this.browseF.donneeTotal.data[this.bHeaderF7.Index].Int64;
                }
                else
                {
                    this.browseF.donneeTotal.data[this.bHeaderF9.Index].donnee = (decimal)0;
                }

                // calcul du prix par debit
                if (this.browseF.donneeTotal.data[this.bHeaderF7.Index].Int64 != 0)
                {
                    ((object[])this.browseF.donneeTotal.data[this.bHeaderF10.Index].Donnees)[0] = System.Convert.ToDecimal(((object[])this.browseF.donneeTotal.data[this.bHeaderF2.Index].Donnees)[0]) / (decimal)this.browseF.donneeTotal.data[this.bHeaderF7.Index].Int64;
                }
                else
                {
                    ((object[])this.browseF.donneeTotal.data[this.bHeaderF10.Index].Donnees)[0] = (decimal)0;
                }

                // on demande le recalcul de la ligne
                this.browseF.Invalidate();
            }
        }

        /// <summary>
        /// Same total-row computation for the sous-famille grid.
        /// </summary>
        private void browseSF_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (this.browseSF.Items.Count > 0)
            {
                this.browseSF.donneeTotal.data[this.bHeaderSF6.Index].donnee = new object[] { (decimal)0, ((object[])this.browseSF.donneeTotal.data[this.bHeaderSF2.Index].Donnees)[1] };
                this.browseSF.donneeTotal.data[this.bHeaderSF10.Index].donnee = new object[] { (decimal)0, ((object[])this.browseSF.donneeTotal.data[this.bHeaderSF2.Index].Donnees)[1] };

                // si quantite totale <> 0 on calcul le panier moyen
                if (this.browseSF.donneeTotal.data[this.bHeaderSF4.Index].Int64 != 0)
                {
                    ((object[])this.browseSF.donneeTotal.data[this.bHeaderSF6.Index].Donnees)[0] = System.Convert.ToDecimal(((object[])this.browseSF.donneeTotal.data[this.bHeaderSF2.Index].Donnees)[0]) / (decimal)this.browseSF.donneeTotal.data[this.bHeaderSF4.Index].Int64;
                }
                else
                {
                    ((object[])this.browseSF.donneeTotal.data[this.bHeaderSF6.Index].Donnees)[0] = (decimal)0;
                }

                // on update le nbr de ligne avec le nombre de client
                if (this.browseSF.Items.Count > 0)
                {
                    this.browseSF.donneeTotal.data[this.bHeaderSF7.Index].donnee = this.browseSF.GetCustomData(0, 0);
                }
                else
                {
                    this.browseSF.donneeTotal.data[this.bHeaderSF7.Index].donnee = (object)0;
                }

                // on calcul les indices
                if (this.browseSF.donneeTotal.data[this.bHeaderSF7.Index].Int64 != 0)
                {
                    this.browseSF.donneeTotal.data[this.bHeaderSF9.Index].donnee = (decimal)this.browseSF.donneeTotal.data[this.bHeaderSF4.Index].Int64 / (decimal)this.browseSF.donneeTotal.data[this.bHeaderSF7.Index].Int64;
                }
                else
                {
                    this.browseSF.donneeTotal.data[this.bHeaderSF9.Index].donnee = 0;
                }

                // calcul du prix par debit
                if (this.browseSF.donneeTotal.data[this.bHeaderSF7.Index].Int64 != 0)
                {
                    ((object[])this.browseSF.donneeTotal.data[this.bHeaderSF10.Index].Donnees)[0] = System.Convert.ToDecimal(((object[])this.browseSF.donneeTotal.data[this.bHeaderSF2.Index].Donnees)[0]) / (decimal)this.browseSF.donneeTotal.data[this.bHeaderSF7.Index].Int64;
                }
                else
                {
                    ((object[])this.browseSF.donneeTotal.data[this.bHeaderSF10.Index].Donnees)[0] = (decimal)0;
                }

                // on demande le recalcul de la ligne
                this.browseSF.Invalidate();
            }
        }

        /// <summary>
        /// Same total-row computation for the vendeur grid.
        /// </summary>
        private void browseV_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (this.browseV.Items.Count > 0)
            {
                this.browseV.donneeTotal.data[this.bHeaderV6.Index].donnee = new object[] { (decimal)0, ((object[])this.browseV.donneeTotal.data[this.bHeaderV2.Index].Donnees)[1] };
                this.browseV.donneeTotal.data[this.bHeaderV10.Index].donnee = new object[] { (decimal)0, ((object[])this.browseV.donneeTotal.data[this.bHeaderV2.Index].Donnees)[1] };

                // si quantite totale <> 0 on calcul le panier moyen
                if (this.browseV.donneeTotal.data[this.bHeaderV4.Index].Int64 != 0)
                {
                    ((object[])this.browseV.donneeTotal.data[this.bHeaderV6.Index].Donnees)[0] = System.Convert.ToDecimal(((object[])this.browseV.donneeTotal.data[this.bHeaderV2.Index].Donnees)[0]) / (decimal)this.browseV.donneeTotal.data[this.bHeaderV4.Index].Int64;
                }
                else
                {
                    ((object[])this.browseV.donneeTotal.data[this.bHeaderV6.Index].Donnees)[0] = (decimal)0;
                }

                // on update le nbr de ligne avec le nombre de client
                if (this.browseV.Items.Count > 0)
                {
                    this.browseV.donneeTotal.data[this.bHeaderV7.Index].donnee = this.browseV.GetCustomData(0, 0);
                }
                else
                {
                    this.browseV.donneeTotal.data[this.bHeaderV7.Index].donnee = (object)0;
                }

                // on calcul les indices
                if (this.browseV.donneeTotal.data[this.bHeaderV7.Index].Int64 != 0)
                {
                    this.browseV.donneeTotal.data[this.bHeaderV9.Index].donnee = (decimal)this.browseV.donneeTotal.data[this.bHeaderV4.Index].Int64 / (decimal)this.browseV.donneeTotal.data[this.bHeaderV7.Index].Int64;
                }
                else
                {
                    this.browseV.donneeTotal.data[this.bHeaderV9.Index].donnee = (decimal)0;
                }

                // calcul du prix par debit
                if (this.browseV.donneeTotal.data[this.bHeaderV7.Index].Int64 != 0)
                {
                    ((object[])this.browseV.donneeTotal.data[this.bHeaderV10.Index].Donnees)[0] = System.Convert.ToDecimal(((object[])this.browseV.donneeTotal.data[this.bHeaderV2.Index].Donnees)[0]) / (decimal)this.browseV.donneeTotal.data[this.bHeaderV7.Index].Int64;
                }
                else
                {
                    ((object[])this.browseV.donneeTotal.data[this.bHeaderV10.Index].Donnees)[0] = (decimal)0;
                }

                // on demande le recalcul de la ligne
                this.browseV.Invalidate();
            }
        }

        /// <summary>
        /// Same total-row computation for the marque grid.
        /// </summary>
        private void browseM_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (this.browseM.Items.Count > 0)
            {
                this.browseM.donneeTotal.data[this.bHeaderM6.Index].donnee = new object[] { (decimal)0, ((object[])this.browseM.donneeTotal.data[this.bHeaderM2.Index].Donnees)[1] };
                this.browseM.donneeTotal.data[this.bHeaderM10.Index].donnee = new object[] { (decimal)0, ((object[])this.browseM.donneeTotal.data[this.bHeaderM2.Index].Donnees)[1] };

                // si quantite totale <> 0 on calcul le panier moyen
                if (this.browseM.donneeTotal.data[this.bHeaderM4.Index].Int64 != 0)
                {
                    ((object[])this.browseM.donneeTotal.data[this.bHeaderM6.Index].Donnees)[0] = System.Convert.ToDecimal(((object[])this.browseM.donneeTotal.data[this.bHeaderM2.Index].Donnees)[0]) / (decimal)this.browseM.donneeTotal.data[this.bHeaderM4.Index].Int64;
                }
                else
                {
                    ((object[])this.browseM.donneeTotal.data[this.bHeaderM6.Index].Donnees)[0] = (decimal)0;
                }

                // on update le nbr de ligne avec le nombre de client
                if (this.browseM.Items.Count > 0)
                {
                    this.browseM.donneeTotal.data[this.bHeaderM7.Index].donnee = this.browseM.GetCustomData(0, 0);
                }
                else
                {
                    this.browseM.donneeTotal.data[this.bHeaderM7.Index].donnee = (object)0;
                }

                // on calcul les indices
                if (this.browseM.donneeTotal.data[this.bHeaderM7.Index].Int64 != 0)
                {
                    this.browseM.donneeTotal.data[this.bHeaderM9.Index].donnee = (decimal)this.browseM.donneeTotal.data[this.bHeaderM4.Index].Int64 / (decimal)this.browseM.donneeTotal.data[this.bHeaderM7.Index].Int64;
                }
                else
                {
                    this.browseM.donneeTotal.data[this.bHeaderM9.Index].donnee = (decimal)0;
                }

                // calcul du prix par debit
                if (this.browseM.donneeTotal.data[this.bHeaderM7.Index].Int64 != 0)
                {
                    ((object[])this.browseM.donneeTotal.data[this.bHeaderM10.Index].Donnees)[0] = System.Convert.ToDecimal(((object[])this.browseM.donneeTotal.data[this.bHeaderM2.Index].Donnees)[0]) / (decimal)this.browseM.donneeTotal.data[this.bHeaderM7.Index].Int64;
                }
                else
                {
                    ((object[])this.browseM.donneeTotal.data[this.bHeaderM10.Index].Donnees)[0] = (decimal)0;
                }

                // on demande le recalcul de la ligne
                this.browseM.Invalidate();
            }
        }

        /// <summary>
        /// First read when the form opens, so the grid on the initially selected Rayons tab fills
        /// without any user action.
        /// </summary>
        private void AnalyseRFS_Load(object sender, System.EventArgs e)
        {
            this.blockDePassage1.Lecture();
        }

        #region Code généré par le Concepteur Windows Form
        /// <summary>
		/// Nettoyage des ressources utilisées.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Managed components are released only on explicit disposal.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			// The base disposal runs for both values of disposing.
			base.Dispose( disposing );
		}

		#region Code généré par le Concepteur Windows Form
		/// <summary>
		/// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
		/// le contenu de cette méthode avec l'éditeur de code.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AnalyseRFS));
            this.vTabControl1 = new VegaControl.VTabControl();
            this.vRayon = new VegaControl.VTabPage();
            this.browseR = new Browse.Browse();
            this.bHeaderR1 = new Browse.BrowseColumnHeader();
            this.bHeaderR2 = new Browse.BrowseColumnHeader();
            this.bHeaderR3 = new Browse.BrowseColumnHeader();
            this.bHeaderR4 = new Browse.BrowseColumnHeader();
            this.bHeaderR5 = new Browse.BrowseColumnHeader();
            this.bHeaderR9 = new Browse.BrowseColumnHeader();
            this.bHeaderR6 = new Browse.BrowseColumnHeader();
            this.bHeaderR7 = new Browse.BrowseColumnHeader();
            this.bHeaderR8 = new Browse.BrowseColumnHeader();
            this.bHeaderR10 = new Browse.BrowseColumnHeader();
            this.vFamille = new VegaControl.VTabPage();
            this.browseF = new Browse.Browse();
            this.bHeaderF1 = new Browse.BrowseColumnHeader();
            this.bHeaderF2 = new Browse.BrowseColumnHeader();
            this.bHeaderF3 = new Browse.BrowseColumnHeader();
            this.bHeaderF4 = new Browse.BrowseColumnHeader();
            this.bHeaderF5 = new Browse.BrowseColumnHeader();
            this.bHeaderF9 = new Browse.BrowseColumnHeader();
            this.bHeaderF6 = new Browse.BrowseColumnHeader();
            this.bHeaderF7 = new Browse.BrowseColumnHeader();
            this.bHeaderF8 = new Browse.BrowseColumnHeader();
            this.bHeaderF10 = new Browse.BrowseColumnHeader();
            this.vSousfamille = new VegaControl.VTabPage();
            this.browseSF = new Browse.Browse();
            this.bHeaderSF1 = new Browse.BrowseColumnHeader();
            this.bHeaderSF2 = new Browse.BrowseColumnHeader();
            this.bHeaderSF3 = new Browse.BrowseColumnHeader();
            this.bHeaderSF4 = new Browse.BrowseColumnHeader();
            this.bHeaderSF5 = new Browse.BrowseColumnHeader();
            this.bHeaderSF9 = new Browse.BrowseColumnHeader();
            this.bHeaderSF6 = new Browse.BrowseColumnHeader();
            this.bHeaderSF7 = new Browse.BrowseColumnHeader();
            this.bHeaderSF8 = new Browse.BrowseColumnHeader();
            this.bHeaderSF10 = new Browse.BrowseColumnHeader();
            this.vVendeur = new VegaControl.VTabPage();
            this.browseV = new Browse.Browse();
            this.bHeaderV1 = new Browse.BrowseColumnHeader();
            this.bHeaderV2 = new Browse.BrowseColumnHeader();
            this.bHeaderV3 = new Browse.BrowseColumnHeader();
            this.bHeaderV4 = new Browse.BrowseColumnHeader();
            this.bHeaderV5 = new Browse.BrowseColumnHeader();
            this.bHeaderV9 = new Browse.BrowseColumnHeader();
            this.bHeaderV6 = new Browse.BrowseColumnHeader();
            this.bHeaderV7 = new Browse.BrowseColumnHeader();
            this.bHeaderV8 = new Browse.BrowseColumnHeader();
            this.bHeaderV10 = new Browse.BrowseColumnHeader();
            this.vMarque = new VegaControl.VTabPage();
            this.browseM = new Browse.Browse();
            this.bHeaderM1 = new Browse.BrowseColumnHeader();
            this.bHeaderM2 = new Browse.BrowseColumnHeader();
            this.bHeaderM3 = new Browse.BrowseColumnHeader();
            this.bHeaderM4 = new Browse.BrowseColumnHeader();
            this.bHeaderM5 = new Browse.BrowseColumnHeader();
            this.bHeaderM9 = new Browse.BrowseColumnHeader();
            this.bHeaderM6 = new Browse.BrowseColumnHeader();
            this.bHeaderM7 = new Browse.BrowseColumnHeader();
            this.bHeaderM8 = new Browse.BrowseColumnHeader();
            this.bHeaderM10 = new Browse.BrowseColumnHeader();
            this.vFermer = new VegaControl.Templates.VButtonTemplate();
            this.blockDePassage1 = new BlockDePassage();
            this.vTabControl1.SuspendLayout();
            this.vRayon.SuspendLayout();
            this.vFamille.SuspendLayout();
            this.vSousfamille.SuspendLayout();
            this.vVendeur.SuspendLayout();
            this.vMarque.SuspendLayout();
            this.SuspendLayout();
            // 
            // vTabControl1
            // 
            this.vTabControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.vTabControl1.Controls.Add(this.vRayon);
            this.vTabControl1.Controls.Add(this.vFamille);
            this.vTabControl1.Controls.Add(this.vSousfamille);
            this.vTabControl1.Controls.Add(this.vVendeur);
            this.vTabControl1.Controls.Add(this.vMarque);
            this.vTabControl1.Location = new System.Drawing.Point(12, 45);
            this.vTabControl1.Name = "vTabControl1";
            this.vTabControl1.SelectedIndex = 0;
            this.vTabControl1.Size = new System.Drawing.Size(649, 356);
            this.vTabControl1.TabIndex = 0;
            this.vToolTip.SetToolTip(this.vTabControl1, "");
            this.vTabControl1.SelectedIndexChanged += new System.EventHandler(this.vTabControl1_SelectedIndexChanged);
            // 
            // vRayon
            // 
            this.vRayon.Controls.Add(this.browseR);
            this.vRayon.Location = new System.Drawing.Point(4, 22);
            this.vRayon.Name = "vRayon";
            this.vRayon.Size = new System.Drawing.Size(641, 330);
            this.vRayon.TabIndex = 0;
            this.vRayon.Text = "Rayons";
            this.vToolTip.SetToolTip(this.vRayon, "");
            // 
            // browseR
            // 
            this.browseR.ActiveGroupeBy = true;
            this.browseR.ActiveLecture = false;
            this.browseR.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
            this.browseR.BackColor_ligne2 = System.Drawing.SystemColors.Window;
            this.browseR.BClone = null;
            this.browseR.BCreer = null;
            this.browseR.BLien = null;
            this.browseR.BModifier = null;
            this.browseR.BSelect = null;
            this.browseR.BSupprimer = null;
            this.browseR.ColorDisable = System.Drawing.SystemColors.GrayText;
            this.browseR.ColorFondTotal = System.Drawing.SystemColors.Window;
            this.browseR.ColorGrille = System.Drawing.Color.LightGray;
            this.browseR.ColorPreSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(233)))), ((int)(((byte)(242)))), ((int)(((byte)(250)))));
            this.browseR.ColorSelectContour = System.Drawing.SystemColors.Highlight;
            this.browseR.ColorSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(189)))), ((int)(((byte)(219)))), ((int)(((byte)(248)))));
            this.browseR.ColorTotal = System.Drawing.SystemColors.WindowText;
            this.browseR.Columns.AddRange(new Browse.BrowseColumnHeader[] {
            this.bHeaderR1,
            this.bHeaderR2,
            this.bHeaderR3,
            this.bHeaderR4,
            this.bHeaderR5,
            this.bHeaderR9,
            this.bHeaderR6,
            this.bHeaderR7,
            this.bHeaderR8,
            this.bHeaderR10});
            this.browseR.Dock = System.Windows.Forms.DockStyle.Fill;
            this.browseR.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
            this.browseR.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
            this.browseR.Join_collapse_limit = 9;
            this.browseR.LigneTotal = true;
            this.browseR.LinkedTabForms = null;
            this.browseR.Location = new System.Drawing.Point(0, 0);
            this.browseR.Metro = false;
            this.browseR.Name = "browseR";
            this.browseR.SelectNiveauTree = 0;
            this.browseR.Size = new System.Drawing.Size(641, 330);
            this.browseR.SqlAddColSelect = "(SELECT COUNT(distinct d.no_ligvte) FROM ligvte AS l LEFT JOIN detvte as d USING(" +
    "no_ligvte) WHERE l.no_entvte IN({0}) and l.annulation = false and l.no_ligvteann" +
    " is null and l.flag & 3 = 0 and l.typevente & 1 <> 1)";
            this.browseR.SqlAddTable = ((string)(resources.GetObject("browseR.SqlAddTable")));
            this.browseR.SqlAddWhere = "l.no_entvte IN({0}) and l.annulation = false and l.no_ligvteann is null and l.flag" +
    " & 3 = 0 and l.typevente & 1 <> 1";
            this.browseR.SqlChampDeReference = "COALESCE(r.no_rayon,0)";
            this.browseR.GuidBrowse = "{B8F23D76-B827-412F-BCB8-538036D7C32A}";
            this.browseR.SQLLien = "";
            this.browseR.SupportLocalization = false;
            this.browseR.TabIndex = 1;
            this.browseR.TailleHeader = 20;
            this.browseR.Tailleligne = 18;
            this.browseR.TailleSupHeader = 20;
            this.browseR.Text = "C.A. Par Rayon";
            this.vToolTip.SetToolTip(this.browseR, "");
            this.browseR.TreeColumn = null;
            this.browseR.TypeFormSaisie = "";
            this.browseR.EventAvantGesliste += new System.EventHandler(this.browseR_EventAvantGesliste);
            this.browseR.SelectedIndexChanged += new Listes.BListView.PSelectedIndexChanged(this.browseR_SelectedIndexChanged);
            // 
            // bHeaderR1
            // 
            this.bHeaderR1.ChampSQL = "code_rfs";
            this.bHeaderR1.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR1.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderR1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR1.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderR1.IconPackImg = null;
            this.bHeaderR1.ImageIndex = 0;
            this.bHeaderR1.ListView = this.browseR;
            this.bHeaderR1.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderR1.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR1.Text = "Sous-Famille";
            this.bHeaderR1.Width = 100;
            // 
            // bHeaderR2
            // 
            this.bHeaderR2.AutoTotal = true;
            this.bHeaderR2.ChampSQL = "SUM(d.pvt-d.remise)";
            this.bHeaderR2.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderR2.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR2.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderR2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR2.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderR2.FormatChamp = RepCommon.ColumnCasing.Currency_WithDefaultCurrency;
            this.bHeaderR2.IconPackImg = null;
            this.bHeaderR2.ListView = this.browseR;
            this.bHeaderR2.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderR2.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR2.Text = "C.A.";
            this.bHeaderR2.Width = 60;
            // 
            // bHeaderR3
            // 
            this.bHeaderR3.ChampSQL = "SDIV(SUM(d.pvt-d.remise), (SELECT SUM(d.pvt-d.remise) FROM detvte AS d LEFT JOIN l" +
    "igvte AS l ON(l.no_ligvte = d.no_ligvte) WHERE l.no_entvte IN({0})  and l.annulat" +
    "ion = false and l.no_ligvteann is null and l.flag & 3 = 0 and l.typevente & 1 <>" +
    " 1))";
            this.bHeaderR3.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderR3.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR3.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderR3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR3.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderR3.FormatChamp = RepCommon.ColumnCasing.Percent;
            this.bHeaderR3.IconPackImg = null;
            this.bHeaderR3.ListView = this.browseR;
            this.bHeaderR3.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderR3.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR3.Text = "% C.A.";
            this.bHeaderR3.Width = 60;
            // 
            // bHeaderR4
            // 
            this.bHeaderR4.AutoTotal = true;
            this.bHeaderR4.ChampSQL = "SUM(d.qt_vte)";
            this.bHeaderR4.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderR4.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR4.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderR4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR4.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderR4.FormatChamp = RepCommon.ColumnCasing.Number;
            this.bHeaderR4.IconPackImg = null;
            this.bHeaderR4.ListView = this.browseR;
            this.bHeaderR4.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderR4.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR4.Text = "Quantité";
            this.bHeaderR4.Width = 60;
            // 
            // bHeaderR5
            // 
            this.bHeaderR5.ChampSQL = "SDIV(SUM(d.qt_vte), (SELECT SUM(d.qt_vte) FROM detvte AS d LEFT JOIN ligvte AS l O" +
    "N(l.no_ligvte = d.no_ligvte) WHERE l.no_entvte IN({0})  and l.annulation = false " +
    "and l.no_ligvteann is null and l.flag & 3 = 0 and l.typevente & 1 <> 1))";
            this.bHeaderR5.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderR5.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR5.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderR5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR5.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderR5.FormatChamp = RepCommon.ColumnCasing.Percent;
            this.bHeaderR5.IconPackImg = null;
            this.bHeaderR5.ListView = this.browseR;
            this.bHeaderR5.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderR5.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR5.Text = "% Quantité";
            this.bHeaderR5.Width = 60;
            // 
            // bHeaderR9
            // 
            this.bHeaderR9.ChampSQL = "SDIV(SUM(d.qt_vte), COUNT(distinct d.no_ligvte))";
            this.bHeaderR9.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR9.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderR9.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR9.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderR9.FormatChamp = RepCommon.ColumnCasing.Integer;
            this.bHeaderR9.IconPackImg = null;
            this.bHeaderR9.InfoToolTip = "Quantités/Clients";
            this.bHeaderR9.ListView = this.browseR;
            this.bHeaderR9.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderR9.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR9.Text = "Indices";
            this.bHeaderR9.Width = 60;
            // 
            // bHeaderR6
            // 
            this.bHeaderR6.ChampSQL = "SDIV(SUM(d.pvt-d.remise),SUM(d.qt_vte))";
            this.bHeaderR6.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderR6.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR6.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderR6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR6.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderR6.FormatChamp = RepCommon.ColumnCasing.Integer;
            this.bHeaderR6.IconPackImg = null;
            this.bHeaderR6.ListView = this.browseR;
            this.bHeaderR6.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderR6.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR6.Text = "Prix de vente moyen";
            this.bHeaderR6.Width = 100;
            // 
            // bHeaderR7
            // 
            this.bHeaderR7.ChampSQL = "COUNT(distinct d.no_ligvte)";
            this.bHeaderR7.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderR7.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR7.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderR7.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR7.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderR7.FormatChamp = RepCommon.ColumnCasing.Number;
            this.bHeaderR7.IconPackImg = null;
            this.bHeaderR7.ListView = this.browseR;
            this.bHeaderR7.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderR7.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR7.Text = "Clients";
            this.bHeaderR7.Width = 60;
            // 
            // bHeaderR8
            // 
            this.bHeaderR8.ChampSQL = "SDIV(COUNT(distinct d.no_ligvte), (SELECT COUNT(*) FROM ligvte AS l WHERE l.no_ent" +
    "vte IN({0})  and l.annulation = false and l.no_ligvteann is null and l.flag & 3 =" +
    " 0 and l.typevente & 1 <> 1))";
            this.bHeaderR8.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderR8.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR8.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderR8.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR8.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderR8.FormatChamp = RepCommon.ColumnCasing.Percent;
            this.bHeaderR8.IconPackImg = null;
            this.bHeaderR8.ListView = this.browseR;
            this.bHeaderR8.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderR8.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR8.Text = "% Client";
            this.bHeaderR8.Width = 60;
            // 
            // bHeaderR10
            // 
            this.bHeaderR10.ChampSQL = "SDIV(SUM(d.pvt-d.remise), COUNT(distinct d.no_ligvte))";
            this.bHeaderR10.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderR10.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR10.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderR10.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR10.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderR10.FormatChamp = RepCommon.ColumnCasing.Integer;
            this.bHeaderR10.IconPackImg = null;
            this.bHeaderR10.ListView = this.browseR;
            this.bHeaderR10.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderR10.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderR10.Text = "Prix moyen par débit";
            this.bHeaderR10.Width = 60;
            // 
            // vFamille
            // 
            this.vFamille.Controls.Add(this.browseF);
            this.vFamille.Location = new System.Drawing.Point(4, 22);
            this.vFamille.Name = "vFamille";
            this.vFamille.Size = new System.Drawing.Size(641, 330);
            this.vFamille.TabIndex = 1;
            this.vFamille.Text = "Familles";
            this.vToolTip.SetToolTip(this.vFamille, "");
            // 
            // browseF
            // 
            this.browseF.ActiveGroupeBy = true;
            this.browseF.ActiveLecture = false;
            this.browseF.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
            this.browseF.BackColor_ligne2 = System.Drawing.SystemColors.Window;
            this.browseF.BClone = null;
            this.browseF.BCreer = null;
            this.browseF.BLien = null;
            this.browseF.BModifier = null;
            this.browseF.BSelect = null;
            this.browseF.BSupprimer = null;
            this.browseF.ColorDisable = System.Drawing.SystemColors.GrayText;
            this.browseF.ColorFondTotal = System.Drawing.SystemColors.Window;
            this.browseF.ColorGrille = System.Drawing.Color.LightGray;
            this.browseF.ColorPreSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(233)))), ((int)(((byte)(242)))), ((int)(((byte)(250)))));
            this.browseF.ColorSelectContour = System.Drawing.SystemColors.Highlight;
            this.browseF.ColorSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(189)))), ((int)(((byte)(219)))), ((int)(((byte)(248)))));
            this.browseF.ColorTotal = System.Drawing.SystemColors.WindowText;
            this.browseF.Columns.AddRange(new Browse.BrowseColumnHeader[] {
            this.bHeaderF1,
            this.bHeaderF2,
            this.bHeaderF3,
            this.bHeaderF4,
            this.bHeaderF5,
            this.bHeaderF9,
            this.bHeaderF6,
            this.bHeaderF7,
            this.bHeaderF8,
            this.bHeaderF10});
            this.browseF.Dock = System.Windows.Forms.DockStyle.Fill;
            this.browseF.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
            this.browseF.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
            this.browseF.LigneTotal = true;
            this.browseF.LinkedTabForms = null;
            this.browseF.Location = new System.Drawing.Point(0, 0);
            this.browseF.Metro = false;
            this.browseF.Name = "browseF";
            this.browseF.SelectNiveauTree = 0;
            this.browseF.Size = new System.Drawing.Size(641, 330);
            this.browseF.SqlAddColSelect = "(SELECT COUNT(distinct d.no_ligvte) FROM ligvte AS l LEFT JOIN detvte as d USING(" +
    "no_ligvte) WHERE l.no_entvte IN({0})  and l.annulation = false and l.no_ligvteann" +
    " is null and l.flag & 3 = 0 and l.typevente & 1 <> 1)";
            this.browseF.SqlAddTable = ((string)(resources.GetObject("browseF.SqlAddTable")));
            this.browseF.SqlAddWhere = "l.no_entvte IN({0}) and l.annulation = false and l.no_ligvteann is null and l.flag" +
    " & 3 = 0 and l.typevente & 1 <> 1";
            this.browseF.SqlChampDeReference = "COALESCE(sf.no_famille,0)";
            this.browseF.GuidBrowse = "{785A4877-1866-4ADB-B822-459CF2270F8D}";
            this.browseF.SQLLien = "";
            this.browseF.SupportLocalization = false;
            this.browseF.TabIndex = 1;
            this.browseF.TailleHeader = 20;
            this.browseF.Tailleligne = 18;
            this.browseF.TailleSupHeader = 20;
            this.browseF.Text = "C.A. par famille";
            this.vToolTip.SetToolTip(this.browseF, "");
            this.browseF.TreeColumn = null;
            this.browseF.TypeFormSaisie = "";
            this.browseF.EventAvantGesliste += new System.EventHandler(this.browseF_EventAvantGesliste);
            this.browseF.SelectedIndexChanged += new Listes.BListView.PSelectedIndexChanged(this.browseF_SelectedIndexChanged);
            // 
            // bHeaderF1
            // 
            this.bHeaderF1.ChampSQL = "code_rfs";
            this.bHeaderF1.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF1.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderF1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF1.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderF1.IconPackImg = null;
            this.bHeaderF1.ImageIndex = 0;
            this.bHeaderF1.ListView = this.browseF;
            this.bHeaderF1.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderF1.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF1.Text = "Sous-Famille";
            this.bHeaderF1.Width = 100;
            // 
            // bHeaderF2
            // 
            this.bHeaderF2.AutoTotal = true;
            this.bHeaderF2.ChampSQL = "SUM(d.pvt-d.remise)";
            this.bHeaderF2.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderF2.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF2.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderF2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF2.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderF2.FormatChamp = RepCommon.ColumnCasing.Integer;
            this.bHeaderF2.IconPackImg = null;
            this.bHeaderF2.ListView = this.browseF;
            this.bHeaderF2.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderF2.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF2.Text = "C.A.";
            this.bHeaderF2.Width = 60;
            // 
            // bHeaderF3
            // 
            this.bHeaderF3.ChampSQL = "SDIV(SUM(d.pvt-d.remise), (SELECT SUM(d.pvt-d.remise) FROM detvte AS d LEFT JOIN l" +
    "igvte AS l ON(l.no_ligvte = d.no_ligvte) WHERE l.no_entvte IN({0})  and l.annulat" +
    "ion = false and l.no_ligvteann is null and l.flag & 3 = 0 and l.typevente & 1 <>" +
    " 1))";
            this.bHeaderF3.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderF3.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF3.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderF3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF3.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderF3.FormatChamp = RepCommon.ColumnCasing.Percent;
            this.bHeaderF3.IconPackImg = null;
            this.bHeaderF3.ListView = this.browseF;
            this.bHeaderF3.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderF3.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF3.Text = "% C.A.";
            this.bHeaderF3.Width = 60;
            // 
            // bHeaderF4
            // 
            this.bHeaderF4.AutoTotal = true;
            this.bHeaderF4.ChampSQL = "SUM(d.qt_vte)";
            this.bHeaderF4.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderF4.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF4.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderF4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF4.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderF4.FormatChamp = RepCommon.ColumnCasing.Number;
            this.bHeaderF4.IconPackImg = null;
            this.bHeaderF4.ListView = this.browseF;
            this.bHeaderF4.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderF4.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF4.Text = "Quantité";
            this.bHeaderF4.Width = 60;
            // 
            // bHeaderF5
            // 
            this.bHeaderF5.ChampSQL = "SDIV(SUM(d.qt_vte), (SELECT SUM(d.qt_vte) FROM detvte AS d LEFT JOIN ligvte AS l O" +
    "N(l.no_ligvte = d.no_ligvte) WHERE l.no_entvte IN({0})  and l.annulation = false " +
    "and l.no_ligvteann is null and l.flag & 3 = 0 and l.typevente & 1 <> 1))";
            this.bHeaderF5.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderF5.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF5.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderF5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF5.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderF5.FormatChamp = RepCommon.ColumnCasing.Percent;
            this.bHeaderF5.IconPackImg = null;
            this.bHeaderF5.ListView = this.browseF;
            this.bHeaderF5.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderF5.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF5.Text = "% Quantité";
            this.bHeaderF5.Width = 60;
            // 
            // bHeaderF9
            // 
            this.bHeaderF9.ChampSQL = "SDIV(SUM(d.qt_vte), COUNT(distinct d.no_ligvte))";
            this.bHeaderF9.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF9.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderF9.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF9.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderF9.FormatChamp = RepCommon.ColumnCasing.Integer;
            this.bHeaderF9.IconPackImg = null;
            this.bHeaderF9.InfoToolTip = "Quantités/Clients";
            this.bHeaderF9.ListView = this.browseF;
            this.bHeaderF9.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderF9.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF9.Text = "Indices";
            this.bHeaderF9.Width = 60;
            // 
            // bHeaderF6
            // 
            this.bHeaderF6.ChampSQL = "SDIV(SUM(d.pvt-d.remise),SUM(d.qt_vte))";
            this.bHeaderF6.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderF6.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF6.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderF6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF6.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderF6.FormatChamp = RepCommon.ColumnCasing.Integer;
            this.bHeaderF6.IconPackImg = null;
            this.bHeaderF6.ListView = this.browseF;
            this.bHeaderF6.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderF6.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF6.Text = "Prix de vente moyen";
            this.bHeaderF6.Width = 100;
            // 
            // bHeaderF7
            // 
            this.bHeaderF7.ChampSQL = "COUNT(distinct d.no_ligvte)";
            this.bHeaderF7.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderF7.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF7.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderF7.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF7.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderF7.FormatChamp = RepCommon.ColumnCasing.Number;
            this.bHeaderF7.IconPackImg = null;
            this.bHeaderF7.ListView = this.browseF;
            this.bHeaderF7.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderF7.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF7.Text = "Clients";
            this.bHeaderF7.Width = 60;
            // 
            // bHeaderF8
            // 
            this.bHeaderF8.ChampSQL = "SDIV(COUNT(distinct d.no_ligvte), (SELECT COUNT(*) FROM ligvte AS l WHERE l.no_ent" +
    "vte IN({0})  and l.annulation = false and l.no_ligvteann is null and l.flag & 3 =" +
    " 0 and l.typevente & 1 <> 1))";
            this.bHeaderF8.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderF8.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF8.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderF8.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF8.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderF8.FormatChamp = RepCommon.ColumnCasing.Percent;
            this.bHeaderF8.IconPackImg = null;
            this.bHeaderF8.ListView = this.browseF;
            this.bHeaderF8.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderF8.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF8.Text = "% Client";
            this.bHeaderF8.Width = 60;
            // 
            // bHeaderF10
            // 
            this.bHeaderF10.ChampSQL = "SDIV(SUM(d.pvt-d.remise), COUNT(distinct d.no_ligvte))";
            this.bHeaderF10.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderF10.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF10.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderF10.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF10.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderF10.FormatChamp = RepCommon.ColumnCasing.Integer;
            this.bHeaderF10.IconPackImg = null;
            this.bHeaderF10.ListView = this.browseF;
            this.bHeaderF10.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderF10.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderF10.Text = "Prix moyen par débit";
            this.bHeaderF10.Width = 60;
            // 
            // vSousfamille
            // 
            this.vSousfamille.Controls.Add(this.browseSF);
            this.vSousfamille.Location = new System.Drawing.Point(4, 22);
            this.vSousfamille.Name = "vSousfamille";
            this.vSousfamille.Size = new System.Drawing.Size(641, 330);
            this.vSousfamille.TabIndex = 2;
            this.vSousfamille.Text = "Sous-Familles";
            this.vToolTip.SetToolTip(this.vSousfamille, "");
            // 
            // browseSF
            // 
            this.browseSF.ActiveGroupeBy = true;
            this.browseSF.ActiveLecture = false;
            this.browseSF.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
            this.browseSF.BackColor_ligne2 = System.Drawing.SystemColors.Window;
            this.browseSF.BClone = null;
            this.browseSF.BCreer = null;
            this.browseSF.BLien = null;
            this.browseSF.BModifier = null;
            this.browseSF.BSelect = null;
            this.browseSF.BSupprimer = null;
            this.browseSF.ColorDisable = System.Drawing.SystemColors.GrayText;
            this.browseSF.ColorFondTotal = System.Drawing.SystemColors.Window;
            this.browseSF.ColorGrille = System.Drawing.Color.LightGray;
            this.browseSF.ColorPreSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(233)))), ((int)(((byte)(242)))), ((int)(((byte)(250)))));
            this.browseSF.ColorSelectContour = System.Drawing.SystemColors.Highlight;
            this.browseSF.ColorSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(189)))), ((int)(((byte)(219)))), ((int)(((byte)(248)))));
            this.browseSF.ColorTotal = System.Drawing.SystemColors.WindowText;
            this.browseSF.Columns.AddRange(new Browse.BrowseColumnHeader[] {
            this.bHeaderSF1,
            this.bHeaderSF2,
            this.bHeaderSF3,
            this.bHeaderSF4,
            this.bHeaderSF5,
            this.bHeaderSF9,
            this.bHeaderSF6,
            this.bHeaderSF7,
            this.bHeaderSF8,
            this.bHeaderSF10});
            this.browseSF.Dock = System.Windows.Forms.DockStyle.Fill;
            this.browseSF.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
            this.browseSF.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
            this.browseSF.LigneTotal = true;
            this.browseSF.LinkedTabForms = null;
            this.browseSF.Location = new System.Drawing.Point(0, 0);
            this.browseSF.Metro = false;
            this.browseSF.Name = "browseSF";
            this.browseSF.SelectNiveauTree = 0;
            this.browseSF.Size = new System.Drawing.Size(641, 330);
            this.browseSF.SqlAddColSelect = "(SELECT COUNT(distinct d.no_ligvte) FROM ligvte AS l LEFT JOIN detvte as d USING(" +
    "no_ligvte) WHERE l.no_entvte IN({0})  and l.annulation = false and l.no_ligvteann" +
    " is null and l.flag & 3 = 0 and l.typevente & 1 <> 1)";
            this.browseSF.SqlAddTable = ((string)(resources.GetObject("browseSF.SqlAddTable")));
            this.browseSF.SqlAddWhere = "l.no_entvte IN({0}) and l.annulation = false and l.no_ligvteann is null and l.flag" +
    " & 3 = 0 and l.typevente & 1 <> 1";
            this.browseSF.SqlChampDeReference = "COALESCE(sf.no_sous_famille,0)";
            this.browseSF.GuidBrowse = "{55A26183-125E-4C51-8F49-CCF7899B71F0}";
            this.browseSF.SQLLien = "";
            this.browseSF.SupportLocalization = false;
            this.browseSF.TabIndex = 1;
            this.browseSF.TailleHeader = 20;
            this.browseSF.Tailleligne = 18;
            this.browseSF.TailleSupHeader = 20;
            this.browseSF.Text = "C.A. par sous-famille";
            this.vToolTip.SetToolTip(this.browseSF, "");
            this.browseSF.TreeColumn = null;
            this.browseSF.TypeFormSaisie = "";
            this.browseSF.EventAvantGesliste += new System.EventHandler(this.browseSF_EventAvantGesliste);
            this.browseSF.SelectedIndexChanged += new Listes.BListView.PSelectedIndexChanged(this.browseSF_SelectedIndexChanged);
            // 
            // bHeaderSF1
            // 
            this.bHeaderSF1.ChampSQL = "code_rfs";
            this.bHeaderSF1.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF1.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderSF1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF1.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderSF1.IconPackImg = null;
            this.bHeaderSF1.ImageIndex = 0;
            this.bHeaderSF1.ListView = this.browseSF;
            this.bHeaderSF1.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderSF1.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF1.Text = "Sous-Famille";
            this.bHeaderSF1.Width = 100;
            // 
            // bHeaderSF2
            // 
            this.bHeaderSF2.AutoTotal = true;
            this.bHeaderSF2.ChampSQL = "SUM(d.pvt-d.remise)";
            this.bHeaderSF2.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderSF2.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF2.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderSF2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF2.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderSF2.FormatChamp = RepCommon.ColumnCasing.Integer;
            this.bHeaderSF2.IconPackImg = null;
            this.bHeaderSF2.ListView = this.browseSF;
            this.bHeaderSF2.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderSF2.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF2.Text = "C.A.";
            this.bHeaderSF2.Width = 60;
            // 
            // bHeaderSF3
            // 
            this.bHeaderSF3.ChampSQL = "SDIV(SUM(d.pvt-d.remise), (SELECT SUM(d.pvt-d.remise) FROM detvte AS d LEFT JOIN l" +
    "igvte AS l ON(l.no_ligvte = d.no_ligvte) WHERE l.no_entvte IN({0})  and l.annulat" +
    "ion = false and l.no_ligvteann is null and l.flag & 3 = 0 and l.typevente & 1 <>" +
    " 1))";
            this.bHeaderSF3.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderSF3.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF3.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderSF3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF3.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderSF3.FormatChamp = RepCommon.ColumnCasing.Percent;
            this.bHeaderSF3.IconPackImg = null;
            this.bHeaderSF3.ListView = this.browseSF;
            this.bHeaderSF3.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderSF3.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF3.Text = "% C.A.";
            this.bHeaderSF3.Width = 60;
            // 
            // bHeaderSF4
            // 
            this.bHeaderSF4.AutoTotal = true;
            this.bHeaderSF4.ChampSQL = "SUM(d.qt_vte)";
            this.bHeaderSF4.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderSF4.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF4.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderSF4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF4.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderSF4.FormatChamp = RepCommon.ColumnCasing.Number;
            this.bHeaderSF4.IconPackImg = null;
            this.bHeaderSF4.ListView = this.browseSF;
            this.bHeaderSF4.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderSF4.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF4.Text = "Quantité";
            this.bHeaderSF4.Width = 60;
            // 
            // bHeaderSF5
            // 
            this.bHeaderSF5.ChampSQL = "SDIV(SUM(d.qt_vte), (SELECT SUM(d.qt_vte) FROM detvte AS d LEFT JOIN ligvte AS l O" +
    "N(l.no_ligvte = d.no_ligvte) WHERE l.no_entvte IN({0})  and l.annulation = false " +
    "and l.no_ligvteann is null and l.flag & 3 = 0 and l.typevente & 1 <> 1))";
            this.bHeaderSF5.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderSF5.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF5.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderSF5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF5.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderSF5.FormatChamp = RepCommon.ColumnCasing.Percent;
            this.bHeaderSF5.IconPackImg = null;
            this.bHeaderSF5.ListView = this.browseSF;
            this.bHeaderSF5.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderSF5.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF5.Text = "% Quantité";
            this.bHeaderSF5.Width = 60;
            // 
            // bHeaderSF9
            // 
            this.bHeaderSF9.ChampSQL = "SDIV(SUM(d.qt_vte), COUNT(distinct d.no_ligvte))";
            this.bHeaderSF9.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF9.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderSF9.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF9.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderSF9.FormatChamp = RepCommon.ColumnCasing.Integer;
            this.bHeaderSF9.IconPackImg = null;
            this.bHeaderSF9.InfoToolTip = "Quantités/Clients";
            this.bHeaderSF9.ListView = this.browseSF;
            this.bHeaderSF9.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderSF9.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF9.Text = "Indices";
            this.bHeaderSF9.Width = 60;
            // 
            // bHeaderSF6
            // 
            this.bHeaderSF6.ChampSQL = "SDIV(SUM(d.pvt-d.remise),SUM(d.qt_vte))";
            this.bHeaderSF6.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderSF6.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF6.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderSF6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF6.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderSF6.FormatChamp = RepCommon.ColumnCasing.Integer;
            this.bHeaderSF6.IconPackImg = null;
            this.bHeaderSF6.ListView = this.browseSF;
            this.bHeaderSF6.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderSF6.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF6.Text = "Prix de vente moyen";
            this.bHeaderSF6.Width = 100;
            // 
            // bHeaderSF7
            // 
            this.bHeaderSF7.ChampSQL = "COUNT(distinct d.no_ligvte)";
            this.bHeaderSF7.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderSF7.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF7.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderSF7.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF7.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderSF7.FormatChamp = RepCommon.ColumnCasing.Number;
            this.bHeaderSF7.IconPackImg = null;
            this.bHeaderSF7.ListView = this.browseSF;
            this.bHeaderSF7.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderSF7.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF7.Text = "Clients";
            this.bHeaderSF7.Width = 60;
            // 
            // bHeaderSF8
            // 
            this.bHeaderSF8.ChampSQL = "SDIV(COUNT(distinct d.no_ligvte), (SELECT COUNT(*) FROM ligvte AS l WHERE l.no_ent" +
    "vte IN({0})  and l.annulation = false and l.no_ligvteann is null and l.flag & 3 =" +
    " 0 and l.typevente & 1 <> 1))";
            this.bHeaderSF8.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderSF8.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF8.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderSF8.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF8.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderSF8.FormatChamp = RepCommon.ColumnCasing.Percent;
            this.bHeaderSF8.IconPackImg = null;
            this.bHeaderSF8.ListView = this.browseSF;
            this.bHeaderSF8.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderSF8.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF8.Text = "% Client";
            this.bHeaderSF8.Width = 60;
            // 
            // bHeaderSF10
            // 
            this.bHeaderSF10.ChampSQL = "SDIV(SUM(d.pvt-d.remise), COUNT(distinct d.no_ligvte))";
            this.bHeaderSF10.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderSF10.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF10.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderSF10.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF10.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderSF10.FormatChamp = RepCommon.ColumnCasing.Integer;
            this.bHeaderSF10.IconPackImg = null;
            this.bHeaderSF10.ListView = this.browseSF;
            this.bHeaderSF10.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderSF10.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderSF10.Text = "Prix moyen par débit";
            this.bHeaderSF10.Width = 60;
            // 
            // vVendeur
            // 
            this.vVendeur.Controls.Add(this.browseV);
            this.vVendeur.Location = new System.Drawing.Point(4, 22);
            this.vVendeur.Name = "vVendeur";
            this.vVendeur.Size = new System.Drawing.Size(641, 330);
            this.vVendeur.TabIndex = 3;
            this.vVendeur.Text = "Vendeurs";
            this.vToolTip.SetToolTip(this.vVendeur, "");
            // 
            // browseV
            // 
            this.browseV.ActiveGroupeBy = true;
            this.browseV.ActiveLecture = false;
            this.browseV.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
            this.browseV.BackColor_ligne2 = System.Drawing.SystemColors.Window;
            this.browseV.BClone = null;
            this.browseV.BCreer = null;
            this.browseV.BLien = null;
            this.browseV.BModifier = null;
            this.browseV.BSelect = null;
            this.browseV.BSupprimer = null;
            this.browseV.ColorDisable = System.Drawing.SystemColors.GrayText;
            this.browseV.ColorFondTotal = System.Drawing.SystemColors.Window;
            this.browseV.ColorGrille = System.Drawing.Color.LightGray;
            this.browseV.ColorPreSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(233)))), ((int)(((byte)(242)))), ((int)(((byte)(250)))));
            this.browseV.ColorSelectContour = System.Drawing.SystemColors.Highlight;
            this.browseV.ColorSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(189)))), ((int)(((byte)(219)))), ((int)(((byte)(248)))));
            this.browseV.ColorTotal = System.Drawing.SystemColors.WindowText;
            this.browseV.Columns.AddRange(new Browse.BrowseColumnHeader[] {
            this.bHeaderV1,
            this.bHeaderV2,
            this.bHeaderV3,
            this.bHeaderV4,
            this.bHeaderV5,
            this.bHeaderV9,
            this.bHeaderV6,
            this.bHeaderV7,
            this.bHeaderV8,
            this.bHeaderV10});
            this.browseV.Dock = System.Windows.Forms.DockStyle.Fill;
            this.browseV.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
            this.browseV.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
            this.browseV.LigneTotal = true;
            this.browseV.LinkedTabForms = null;
            this.browseV.Location = new System.Drawing.Point(0, 0);
            this.browseV.Metro = false;
            this.browseV.Name = "browseV";
            this.browseV.SelectNiveauTree = 0;
            this.browseV.Size = new System.Drawing.Size(641, 330);
            this.browseV.SqlAddColSelect = "(SELECT COUNT(distinct d.no_ligvte) FROM ligvte AS l LEFT JOIN detvte as d USING(" +
    "no_ligvte) WHERE l.no_entvte IN({0})  and l.annulation = false and l.no_ligvteann" +
    " is null and l.flag & 3 = 0 and l.typevente & 1 <> 1)";
            this.browseV.SqlAddTable = ((string)(resources.GetObject("browseV.SqlAddTable")));
            this.browseV.SqlAddWhere = "l.no_entvte IN({0}) and l.annulation = false and l.no_ligvteann is null and l.flag" +
    " & 3 = 0 and l.typevente & 1 <> 1";
            this.browseV.SqlChampDeReference = "COALESCE(v.no_vendeur,0)";
            this.browseV.GuidBrowse = "{8B00FBF1-27E2-4989-A4E8-A4DE9A792DB6}";
            this.browseV.SQLLien = "";
            this.browseV.SupportLocalization = false;
            this.browseV.TabIndex = 1;
            this.browseV.TailleHeader = 20;
            this.browseV.Tailleligne = 18;
            this.browseV.TailleSupHeader = 20;
            this.browseV.Text = "C.A. par vendeur";
            this.vToolTip.SetToolTip(this.browseV, "");
            this.browseV.TreeColumn = null;
            this.browseV.TypeFormSaisie = "";
            this.browseV.EventAvantGesliste += new System.EventHandler(this.browseV_EventAvantGesliste);
            this.browseV.SelectedIndexChanged += new Listes.BListView.PSelectedIndexChanged(this.browseV_SelectedIndexChanged);
            // 
            // bHeaderV1
            // 
            this.bHeaderV1.ChampSQL = "code_rfs";
            this.bHeaderV1.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV1.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderV1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV1.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderV1.IconPackImg = null;
            this.bHeaderV1.ImageIndex = 0;
            this.bHeaderV1.ListView = this.browseV;
            this.bHeaderV1.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderV1.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV1.Text = "Sous-Famille";
            this.bHeaderV1.Width = 100;
            // 
            // bHeaderV2
            // 
            this.bHeaderV2.AutoTotal = true;
            this.bHeaderV2.ChampSQL = "SUM(d.pvt-d.remise)";
            this.bHeaderV2.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderV2.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV2.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderV2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV2.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderV2.FormatChamp = RepCommon.ColumnCasing.Integer;
            this.bHeaderV2.IconPackImg = null;
            this.bHeaderV2.ListView = this.browseV;
            this.bHeaderV2.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderV2.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV2.Text = "C.A.";
            this.bHeaderV2.Width = 60;
            // 
            // bHeaderV3
            // 
            this.bHeaderV3.ChampSQL = "SDIV(SUM(d.pvt-d.remise), (SELECT SUM(d.pvt-d.remise) FROM detvte AS d LEFT JOIN l" +
    "igvte AS l ON(l.no_ligvte = d.no_ligvte) WHERE l.no_entvte IN({0})  and l.annulat" +
    "ion = false and l.no_ligvteann is null and l.flag & 3 = 0 and l.typevente & 1 <>" +
    " 1))";
            this.bHeaderV3.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderV3.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV3.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderV3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV3.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderV3.FormatChamp = RepCommon.ColumnCasing.Percent;
            this.bHeaderV3.IconPackImg = null;
            this.bHeaderV3.ListView = this.browseV;
            this.bHeaderV3.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderV3.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV3.Text = "% C.A.";
            this.bHeaderV3.Width = 60;
            // 
            // bHeaderV4
            // 
            this.bHeaderV4.AutoTotal = true;
            this.bHeaderV4.ChampSQL = "SUM(d.qt_vte)";
            this.bHeaderV4.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderV4.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV4.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderV4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV4.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderV4.FormatChamp = RepCommon.ColumnCasing.Number;
            this.bHeaderV4.IconPackImg = null;
            this.bHeaderV4.ListView = this.browseV;
            this.bHeaderV4.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderV4.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV4.Text = "Quantité";
            this.bHeaderV4.Width = 60;
            // 
            // bHeaderV5
            // 
            this.bHeaderV5.ChampSQL = "SDIV(SUM(d.qt_vte), (SELECT SUM(d.qt_vte) FROM detvte AS d LEFT JOIN ligvte AS l O" +
    "N(l.no_ligvte = d.no_ligvte) WHERE l.no_entvte IN({0})  and l.annulation = false " +
    "and l.no_ligvteann is null and l.flag & 3 = 0 and l.typevente & 1 <> 1))";
            this.bHeaderV5.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderV5.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV5.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderV5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV5.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderV5.FormatChamp = RepCommon.ColumnCasing.Percent;
            this.bHeaderV5.IconPackImg = null;
            this.bHeaderV5.ListView = this.browseV;
            this.bHeaderV5.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderV5.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV5.Text = "% Quantité";
            this.bHeaderV5.Width = 60;
            // 
            // bHeaderV9
            // 
            this.bHeaderV9.ChampSQL = "SDIV(SUM(d.qt_vte), COUNT(distinct d.no_ligvte))";
            this.bHeaderV9.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV9.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderV9.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV9.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderV9.FormatChamp = RepCommon.ColumnCasing.Integer;
            this.bHeaderV9.IconPackImg = null;
            this.bHeaderV9.InfoToolTip = "Quantités/Clients";
            this.bHeaderV9.ListView = this.browseV;
            this.bHeaderV9.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderV9.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV9.Text = "Indices";
            this.bHeaderV9.Width = 60;
            // 
            // bHeaderV6
            // 
            this.bHeaderV6.ChampSQL = "SDIV(SUM(d.pvt-d.remise),SUM(d.qt_vte))";
            this.bHeaderV6.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderV6.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV6.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderV6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV6.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderV6.FormatChamp = RepCommon.ColumnCasing.Integer;
            this.bHeaderV6.IconPackImg = null;
            this.bHeaderV6.ListView = this.browseV;
            this.bHeaderV6.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderV6.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV6.Text = "Prix de vente moyen";
            this.bHeaderV6.Width = 100;
            // 
            // bHeaderV7
            // 
            this.bHeaderV7.ChampSQL = "COUNT(distinct d.no_ligvte)";
            this.bHeaderV7.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderV7.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV7.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderV7.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV7.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderV7.FormatChamp = RepCommon.ColumnCasing.Number;
            this.bHeaderV7.IconPackImg = null;
            this.bHeaderV7.ListView = this.browseV;
            this.bHeaderV7.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderV7.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV7.Text = "Clients";
            this.bHeaderV7.Width = 60;
            // 
            // bHeaderV8
            // 
            this.bHeaderV8.ChampSQL = "SDIV(COUNT(distinct d.no_ligvte), (SELECT COUNT(*) FROM ligvte AS l WHERE l.no_ent" +
    "vte IN({0})  and l.annulation = false and l.no_ligvteann is null and l.flag & 3 =" +
    " 0 and l.typevente & 1 <> 1))";
            this.bHeaderV8.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderV8.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV8.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderV8.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV8.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderV8.FormatChamp = RepCommon.ColumnCasing.Percent;
            this.bHeaderV8.IconPackImg = null;
            this.bHeaderV8.ListView = this.browseV;
            this.bHeaderV8.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderV8.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV8.Text = "% Client";
            this.bHeaderV8.Width = 60;
            // 
            // bHeaderV10
            // 
            this.bHeaderV10.ChampSQL = "SDIV(SUM(d.pvt-d.remise), COUNT(distinct d.no_ligvte))";
            this.bHeaderV10.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderV10.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV10.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderV10.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV10.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderV10.FormatChamp = RepCommon.ColumnCasing.Integer;
            this.bHeaderV10.IconPackImg = null;
            this.bHeaderV10.ListView = this.browseV;
            this.bHeaderV10.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderV10.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderV10.Text = "Prix moyen par débit";
            this.bHeaderV10.Width = 60;
            // 
            // vMarque
            // 
            this.vMarque.Controls.Add(this.browseM);
            this.vMarque.Location = new System.Drawing.Point(4, 22);
            this.vMarque.Name = "vMarque";
            this.vMarque.Size = new System.Drawing.Size(641, 330);
            this.vMarque.TabIndex = 4;
            this.vMarque.Text = "Marques";
            this.vToolTip.SetToolTip(this.vMarque, "");
            // 
            // browseM
            // 
            this.browseM.ActiveGroupeBy = true;
            this.browseM.ActiveLecture = false;
            this.browseM.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
            this.browseM.BackColor_ligne2 = System.Drawing.SystemColors.Window;
            this.browseM.BClone = null;
            this.browseM.BCreer = null;
            this.browseM.BLien = null;
            this.browseM.BModifier = null;
            this.browseM.BSelect = null;
            this.browseM.BSupprimer = null;
            this.browseM.ColorDisable = System.Drawing.SystemColors.GrayText;
            this.browseM.ColorFondTotal = System.Drawing.SystemColors.Window;
            this.browseM.ColorGrille = System.Drawing.Color.LightGray;
            this.browseM.ColorPreSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(233)))), ((int)(((byte)(242)))), ((int)(((byte)(250)))));
            this.browseM.ColorSelectContour = System.Drawing.SystemColors.Highlight;
            this.browseM.ColorSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(189)))), ((int)(((byte)(219)))), ((int)(((byte)(248)))));
            this.browseM.ColorTotal = System.Drawing.SystemColors.WindowText;
            this.browseM.Columns.AddRange(new Browse.BrowseColumnHeader[] {
            this.bHeaderM1,
            this.bHeaderM2,
            this.bHeaderM3,
            this.bHeaderM4,
            this.bHeaderM5,
            this.bHeaderM9,
            this.bHeaderM6,
            this.bHeaderM7,
            this.bHeaderM8,
            this.bHeaderM10});
            this.browseM.Dock = System.Windows.Forms.DockStyle.Fill;
            this.browseM.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
            this.browseM.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
            this.browseM.LigneTotal = true;
            this.browseM.LinkedTabForms = null;
            this.browseM.Location = new System.Drawing.Point(0, 0);
            this.browseM.Metro = false;
            this.browseM.Name = "browseM";
            this.browseM.SelectNiveauTree = 0;
            this.browseM.Size = new System.Drawing.Size(641, 330);
            this.browseM.SqlAddColSelect = "(SELECT COUNT(distinct d.no_ligvte) FROM ligvte AS l LEFT JOIN detvte as d USING(" +
    "no_ligvte) WHERE l.no_entvte IN({0}) and l.annulation = false and l.no_ligvteann" +
    " is null and l.flag & 3 = 0 and l.typevente & 1 <> 1)";
            this.browseM.SqlAddTable = ((string)(resources.GetObject("browseM.SqlAddTable")));
            this.browseM.SqlAddWhere = "l.no_entvte IN({0}) and l.annulation = false and l.no_ligvteann is null and l.flag" +
    " & 3 = 0 and l.typevente & 1 <> 1";
            this.browseM.SqlChampDeReference = "COALESCE(m.no_marque,0)";
            this.browseM.GuidBrowse = "{0FA3DB4B-2241-4334-ABAC-AE48590340D8}";
            this.browseM.SQLLien = "";
            this.browseM.SupportLocalization = false;
            this.browseM.TabIndex = 1;
            this.browseM.TailleHeader = 20;
            this.browseM.Tailleligne = 18;
            this.browseM.TailleSupHeader = 20;
            this.browseM.Text = "C.A. par marque";
            this.vToolTip.SetToolTip(this.browseM, "");
            this.browseM.TreeColumn = null;
            this.browseM.TypeFormSaisie = "";
            this.browseM.EventAvantGesliste += new System.EventHandler(this.browseM_EventAvantGesliste);
            this.browseM.SelectedIndexChanged += new Listes.BListView.PSelectedIndexChanged(this.browseM_SelectedIndexChanged);
            // 
            // bHeaderM1
            // 
            this.bHeaderM1.ChampSQL = "m.nom";
            this.bHeaderM1.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM1.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderM1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM1.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderM1.IconPackImg = null;
            this.bHeaderM1.ImageIndex = 0;
            this.bHeaderM1.ListView = this.browseM;
            this.bHeaderM1.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderM1.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM1.Text = "Marque";
            this.bHeaderM1.Width = 100;
            // 
            // bHeaderM2
            // 
            this.bHeaderM2.AutoTotal = true;
            this.bHeaderM2.ChampSQL = "SUM(d.pvt-d.remise)";
            this.bHeaderM2.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderM2.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM2.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderM2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM2.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderM2.FormatChamp = RepCommon.ColumnCasing.Integer;
            this.bHeaderM2.IconPackImg = null;
            this.bHeaderM2.ListView = this.browseM;
            this.bHeaderM2.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderM2.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM2.Text = "C.A.";
            this.bHeaderM2.Width = 60;
            // 
            // bHeaderM3
            // 
            this.bHeaderM3.ChampSQL = "SDIV(SUM(d.pvt-d.remise), (SELECT SUM(d.pvt-d.remise) FROM detvte AS d LEFT JOIN l" +
    "igvte AS l ON(l.no_ligvte = d.no_ligvte) WHERE l.no_entvte IN({0})  and l.annulat" +
    "ion = false and l.no_ligvteann is null and l.flag & 3 = 0 and l.typevente & 1 <>" +
    " 1))";
            this.bHeaderM3.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderM3.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM3.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderM3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM3.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderM3.FormatChamp = RepCommon.ColumnCasing.Percent;
            this.bHeaderM3.IconPackImg = null;
            this.bHeaderM3.ListView = this.browseM;
            this.bHeaderM3.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderM3.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM3.Text = "% C.A.";
            this.bHeaderM3.Width = 60;
            // 
            // bHeaderM4
            // 
            this.bHeaderM4.AutoTotal = true;
            this.bHeaderM4.ChampSQL = "SUM(d.qt_vte)";
            this.bHeaderM4.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderM4.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM4.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderM4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM4.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderM4.FormatChamp = RepCommon.ColumnCasing.Number;
            this.bHeaderM4.IconPackImg = null;
            this.bHeaderM4.ListView = this.browseM;
            this.bHeaderM4.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderM4.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM4.Text = "Quantité";
            this.bHeaderM4.Width = 60;
            // 
            // bHeaderM5
            // 
            this.bHeaderM5.ChampSQL = "SDIV(SUM(d.qt_vte), (SELECT SUM(d.qt_vte) FROM detvte AS d LEFT JOIN ligvte AS l O" +
    "N(l.no_ligvte = d.no_ligvte) WHERE l.no_entvte IN({0})  and l.annulation = false " +
    "and l.no_ligvteann is null and l.flag & 3 = 0 and l.typevente & 1 <> 1))";
            this.bHeaderM5.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderM5.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM5.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderM5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM5.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderM5.FormatChamp = RepCommon.ColumnCasing.Percent;
            this.bHeaderM5.IconPackImg = null;
            this.bHeaderM5.ListView = this.browseM;
            this.bHeaderM5.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderM5.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM5.Text = "% Quantité";
            this.bHeaderM5.Width = 60;
            // 
            // bHeaderM9
            // 
            this.bHeaderM9.ChampSQL = "SDIV(SUM(d.qt_vte), COUNT(distinct d.no_ligvte))";
            this.bHeaderM9.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM9.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderM9.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM9.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderM9.FormatChamp = RepCommon.ColumnCasing.Integer;
            this.bHeaderM9.IconPackImg = null;
            this.bHeaderM9.InfoToolTip = "Quantités/Clients";
            this.bHeaderM9.ListView = this.browseM;
            this.bHeaderM9.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderM9.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM9.Text = "Indices";
            this.bHeaderM9.Width = 60;
            // 
            // bHeaderM6
            // 
            this.bHeaderM6.ChampSQL = "SDIV(SUM(d.pvt-d.remise),SUM(d.qt_vte))";
            this.bHeaderM6.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderM6.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM6.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderM6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM6.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderM6.FormatChamp = RepCommon.ColumnCasing.Integer;
            this.bHeaderM6.IconPackImg = null;
            this.bHeaderM6.ListView = this.browseM;
            this.bHeaderM6.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderM6.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM6.Text = "Prix de vente moyen";
            this.bHeaderM6.Width = 100;
            // 
            // bHeaderM7
            // 
            this.bHeaderM7.ChampSQL = "COUNT(distinct d.no_ligvte)";
            this.bHeaderM7.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderM7.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM7.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderM7.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM7.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderM7.FormatChamp = RepCommon.ColumnCasing.Number;
            this.bHeaderM7.IconPackImg = null;
            this.bHeaderM7.ListView = this.browseM;
            this.bHeaderM7.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderM7.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM7.Text = "Clients";
            this.bHeaderM7.Width = 60;
            // 
            // bHeaderM8
            // 
            this.bHeaderM8.ChampSQL = "SDIV(COUNT(distinct d.no_ligvte), (SELECT COUNT(*) FROM ligvte AS l WHERE l.no_ent" +
    "vte IN({0})  and l.annulation = false and l.no_ligvteann is null and l.flag & 3 =" +
    " 0 and l.typevente & 1 <> 1))";
            this.bHeaderM8.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderM8.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM8.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderM8.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM8.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderM8.FormatChamp = RepCommon.ColumnCasing.Percent;
            this.bHeaderM8.IconPackImg = null;
            this.bHeaderM8.ListView = this.browseM;
            this.bHeaderM8.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderM8.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM8.Text = "% Client";
            this.bHeaderM8.Width = 60;
            // 
            // bHeaderM10
            // 
            this.bHeaderM10.ChampSQL = "SDIV(SUM(d.pvt-d.remise), COUNT(distinct d.no_ligvte))";
            this.bHeaderM10.ColAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.bHeaderM10.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM10.ColForeColor = System.Drawing.Color.Black;
            this.bHeaderM10.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM10.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bHeaderM10.FormatChamp = RepCommon.ColumnCasing.Integer;
            this.bHeaderM10.IconPackImg = null;
            this.bHeaderM10.ListView = this.browseM;
            this.bHeaderM10.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bHeaderM10.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bHeaderM10.Text = "Prix moyen par débit";
            this.bHeaderM10.Width = 60;
            // 
            // vFermer
            // 
            this.vFermer.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.vFermer.ButtonTemplate = VegaControl.Templates.VButtonTemplateType.btCancel;
            this.vFermer.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.vFermer.IconSize = 32;
            this.vFermer.Image = null;
            this.vFermer.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.vFermer.ImageFromIconPack = "Fermer";
            this.vFermer.Location = new System.Drawing.Point(586, 407);
            this.vFermer.MultiLineLabel = true;
            this.vFermer.Name = "vFermer";
            this.vFermer.Size = new System.Drawing.Size(75, 23);
            this.vFermer.TabIndex = 1;
            this.vFermer.Text = "&Fermer";
            this.vToolTip.SetToolTip(this.vFermer, "Ferme la fenêtre");
            this.vFermer.UseVisualStyleBackColor = true;
            this.vFermer.Click += new System.EventHandler(this.vFermer_Click);
            // 
            // blockDePassage1
            // 
            this.blockDePassage1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.blockDePassage1.BackColor = System.Drawing.SystemColors.Control;
            this.blockDePassage1.Location = new System.Drawing.Point(12, 12);
            this.blockDePassage1.ModeSemaine = false;
            this.blockDePassage1.Name = "blockDePassage1";
            this.blockDePassage1.ParameCaisse = null;
            this.blockDePassage1.Size = new System.Drawing.Size(649, 24);
            this.blockDePassage1.TabIndex = 2;
            this.vToolTip.SetToolTip(this.blockDePassage1, "");
            this.blockDePassage1.EvActionCommande += new System.EventHandler<CommandeEventArgs>(this.blockDePassage1_EvActionCommande);
            // 
            // AnalyseRFS
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.vFermer;
            this.ClientSize = new System.Drawing.Size(673, 442);
            this.Controls.Add(this.blockDePassage1);
            this.Controls.Add(this.vFermer);
            this.Controls.Add(this.vTabControl1);
            this.Name = "AnalyseRFS";
            this.Text = "C.A. Par Rayon/Famille/Sous-Famille/Vendeur/Marque";
            this.vToolTip.SetToolTip(this, "");
            this.Load += new System.EventHandler(this.AnalyseRFS_Load);
            this.vTabControl1.ResumeLayout(false);
            this.vRayon.ResumeLayout(false);
            this.vFamille.ResumeLayout(false);
            this.vSousfamille.ResumeLayout(false);
            this.vVendeur.ResumeLayout(false);
            this.vMarque.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion
        #endregion


    }
}
