/*
 * A record form that edits the amounts of a list of RemiseAvengle items, shown in a two-column
 * editable grid. The sales-day object (_MetierJourneeVente) comes from the constructor or from
 * SetBrowseContext, and it builds the MetierRBAvengle that the form edits. DataLoaded then binds
 * that object's list to the grid, and each validated cell edit writes its amount straight back
 * into the bound item. Saving first runs CheckData on both objects, then WritingData prints the
 * log band. On load, the form may also open the cash drawer.
 */
using System;
using System.Collections.Generic;
#region using métier

#endregion

namespace Ventes.GestionVente
{
    /// <summary>
    /// Grid over RemiseAvengle items with a read-only label column and an editable monetary column.
    /// </summary>
    class BRb : Listes.BrowseMem<ralrifen_Ventes.MetierRBAvengle.RemiseAvengle>
    {
        /// <summary>
        /// Internal so that RBAvengleNF525 can attach its own styling delegate to this column.
        /// </summary>
        internal Listes.BColumnHeader bReglement;
        private Listes.BColumnHeader bMontant;

        public  BRb()
        {
            bReglement = new Listes.BColumnHeader();
            bMontant = new Listes.BColumnHeader();
            // The order of AddRange sets the column Index values that the row callback and the
            // edit handler rely on.
            base.Columns.AddRange(new Listes.BColumnHeader[] { this.bReglement, this.bMontant});
            this.bReglement.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bReglement.ColForeColor = System.Drawing.Color.Black;
            this.bReglement.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bReglement.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bReglement.FormatChamp = RepCommon.ColumnCasing.FIRST_LOWERCASE;
            this.bReglement.IconPackImg = null;
            this.bReglement.ListView = this;
            this.bReglement.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bReglement.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bReglement.Text = "Règlements";
            this.bReglement.Width = 150;
            this.bMontant.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bMontant.ColForeColor = System.Drawing.Color.Black;
            this.bMontant.ColonneEdit = true;
            this.bMontant.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bMontant.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bMontant.FormatChamp = RepCommon.ColumnCasing.UPPER;
            this.bMontant.IconPackImg = null;
            this.bMontant.ListView = this;
            this.bMontant.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bMontant.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bMontant.Text = "Montants";
            this.bMontant.TypeSaisie = Listes.ListeTypeSaisie.Monetaire;
            this.bMontant.Width = 60;
            // Forces the currency-in-cell format, which renders the amount-and-symbol pair that
            // the row callback puts in this cell.
            Browse.AutoFormat.ForceFormat(bMontant, Browse.FormatHeaderType.CURRENCYDANSCELL, new string[] { "mon" });
            AvTextBox.AvRControlMonetaire saisieMonetaire = new AvTextBox.AvRControlMonetaire();
            // The minimum is lowered to decimal.MinValue, so negative amounts can be typed.
            saisieMonetaire.AvNumerique.Minimum = decimal.MinValue;
            this.ControlSaisies.Add(saisieMonetaire);
            // Fills each grid row from its item: the label, and an object array of the amount
            // followed by the currency symbol.
            this.AppelLigneParLigne += (Liste, DonneeDansListe, Ligne) => { 
                Ligne.data[bReglement.Index].donnee = DonneeDansListe.Libelle;
                Ligne.data[bMontant.Index].donnee = new object []{DonneeDansListe.Montant, DonneeDansListe.SymboleMonnaies}; };
            // The bound item is read from data[Columns.Count], one slot past the visible columns.
            // The first element of the edited pair is converted to decimal and stored in the
            // item's Montant.
            this.ValideChampSaisie += (sender, e) => { ((ralrifen_Ventes.MetierRBAvengle.RemiseAvengle)this.Items[e.Ligne].data[Columns.Count].donnee).Montant = Convert.ToDecimal(((object[])e.ControlSaisie.Donnee)[0]); };
        }
    }

    public class RBAvengleNF525 : TemplateRecord.RecordMetier
    {
        /// <summary>
        /// Set by the constructor or by SetBrowseContext. It is dereferenced in ModificationMetier,
        /// CreationMetier, CheckData, _Transforme and the Load handler.
        /// </summary>
        ralrifen_Ventes.MetierJourneeVente _MetierJourneeVente;
        /// <summary>
        /// Assigned by ModificationMetier or by the completion callback of CreationMetier.
        /// DataLoaded, CheckData and WritingData read it.
        /// </summary>
        ralrifen_Ventes.MetierRBAvengle _MetierRBAvengle;
        private System.ComponentModel.IContainer components;
        private BRb browse1;

        #region Record
        public RBAvengleNF525()
        {
            this.InitializeComponent();
            
            // Each label cell is passed through _Transforme before it is shown.
            this.browse1.bReglement.procStyle = _Transforme;
        }

        /// <summary>
        /// Treats the raw label in Reader[0] as a format string and fills its {0} with the styled
        /// currency name. For example, "Total {0}" with the name "Euro" becomes "Total Euro", which
        /// is then styled again.
        /// </summary>
        private string _Transforme(TemplateObjet.ParamsControl.IParamsValues UserParams, RepCommon.IDonneeTransform IDonneeTransform, object[] Reader)
        {
            return TemplateObjet.API.FormatString.Style(String.Format((string)Reader[0], TemplateObjet.API.FormatString.Style(_MetierJourneeVente.GetNomMonnaire())));
        }

        /// <summary>
        /// Chains to the parameterless constructor so the grid exists before the day object is
        /// stored.
        /// </summary>
        public RBAvengleNF525(ralrifen_Ventes.MetierJourneeVente MetierJourneeVente)
            : this()
        {
            this._MetierJourneeVente = MetierJourneeVente;
        }

        protected override string GetSQLTableName()
        {
            return "remisaveugle";
        }

        protected override string GetTitleOnCreate()
        {
            // {0:d} prints the sale date in short date form, followed by the store code and the
            // register number.
            if (_MetierJourneeVente != null)
                return LoadResources.LoadPack.Translate("Remise en banque") + string.Format(" : {0:d} magasin {1} caisse {2}", this._MetierJourneeVente.GetEntVteDateVte(), this._MetierJourneeVente.GetCodeMagasin(), this._MetierJourneeVente.GetEntVteCaisse());
            else
                return LoadResources.LoadPack.Translate("Remise en banque");
        }

        protected override string GetTitleOnUpdate()
        {
            if (_MetierJourneeVente != null)
                return LoadResources.LoadPack.Translate("Remise en banque") + string.Format(" : {0:d} magasin {1} caisse {2}", this._MetierJourneeVente.GetEntVteDateVte(), this._MetierJourneeVente.GetCodeMagasin(), this._MetierJourneeVente.GetEntVteCaisse());
            else
                return LoadResources.LoadPack.Translate("Remise en banque");
        }

        protected override RepMetier.CMetier ModificationMetier(RepGestionSQL.SQLDirectReader LoadingTraitment)        
        {
            // Modification builds the object synchronously, using a context that wraps the loading
            // treatment passed in.
            this._MetierRBAvengle = _MetierJourneeVente.CreateMetierRBAvengle(new LienSGBDM.ContexteFrontEnd(LoadingTraitment));

            return _MetierRBAvengle;
        }

        protected override RepMetier.CMetier CreationMetier()
        {
            ralrifen_Ventes.MetierRBAvengle MetierRBAvengle = null;

            // The first callback builds the object with the supplied context. The second callback
            // stores it and calls DataLoaded itself. The method returns whatever _MetierRBAvengle
            // holds once Action returns.
            LienSGBDM.SGBDM.Action(this.FindForm(), c =>
                {
                    MetierRBAvengle = _MetierJourneeVente.CreateMetierRBAvengle(c);
                },
                p =>
                {
                    this._MetierRBAvengle = MetierRBAvengle;
                    DataLoaded(_MetierRBAvengle);
                }
                );

            return _MetierRBAvengle;
        }

        protected override void DataLoaded(object LoadedData)
        {
            base.DataLoaded(LoadedData);
            // Replaces the grid list with the business object's items and regenerates the rows on
            // the current thread.
            this.browse1.Liste = _MetierRBAvengle.GetRemiseAvengles();
            this.browse1.GeneListeNonThread();
        }
        
        protected override bool CheckData()
        {
            // The &= operator lets both checks run even after the first one fails, so every error
            // is highlighted.
            bool bRetour = true;
            bRetour &=  _MetierJourneeVente.CheckData(new LienSGBDM.ContexteFrontEnd(new TemplateObjet.ProgressTraitment()),
              (sender, e) =>
                {
                   switch (e.Erreur)
                   {
                       // Error 6 from the day check points at the grid with message 150995082.
                       case 6:
                           new AvForm.VCtrlHotSpot(this.browse1, 150995082); break;
                   }
                });

            bRetour &= _MetierRBAvengle.CheckData(new LienSGBDM.ContexteFrontEnd(new TemplateObjet.ProgressTraitment()),
                (object sender, RepMetier.CMetier.CheckDataEventArgs e) =>
                {
                    switch (e.Erreur)
                    {
                        case 1:
                            // Error 1 shows message 150994967 on the grid, with the remaining
                            // amount from GetValeurCptReste as its argument.
                            new AvForm.VCtrlHotSpot(this.browse1, new logger.UEG_Error(150994967, new object[] { _MetierRBAvengle.GetValeurCptReste() }));
                            break;
                    }
                });
            return bRetour;
        }


        public override void SetBrowseContext(object Data)
        {
            // Data must be an object array whose first element is the sales-day object. The title
            // is refreshed only while the control sits in a form.
            this._MetierJourneeVente = (ralrifen_Ventes.MetierJourneeVente)((object[])Data)[0];
            if (this.FindForm() != null) 
                this.FindForm().Text = GetTitleOnUpdate();
        }

        protected override void WritingData(DesignProgress.Traitment WritingTraitment, object Data)
        {
            // The base write runs first, then the business object's print log is sent to the band
            // printer.
            base.WritingData(WritingTraitment, Data);

            ImpressionDirect.ParamIDirect.OptionIDirect.PortBand.PrintLogBand(new LienSGBDM.ContexteFrontEnd((TemplateObjet.ProgressTraitment)WritingTraitment), _MetierRBAvengle.LogImpression);
        }
        #endregion

        private void RBAvengleNF525_Load(object sender, EventArgs e)
        {
            // The drawer opens only when all four hold: the day is not being created, its register
            // matches this station, the OpenTiroirFC option is on, and its store matches.
            if (!_MetierJourneeVente.IsCreation())
            {
                // For example, a day register of 203 gives 203 % 100 = 3, which matches a token
                // CodeCaisse of 3.
                if (LienSGBDM.SGBDM.Replicateur.CurrentToken.CodeCaisse == (_MetierJourneeVente.GetEntVteCaisse()) % 100    //modulo 100 car code caisse peut être codé sur 2 chiffre avec le code de caisse
                    && Parametre.CurrentUser.Params.LocalComportement.OptionVente.OpenTiroirFC)
                {
                    // The store number is compared as text, so the day's number is converted with
                    // ToString.
                    if (LienSGBDM.SGBDM.Replicateur.CurrentToken.NoMagasin == _MetierJourneeVente.GetEntVteNoMagasin().ToString())
                    {
                        LienSGBDM.SGBDM.Action(this.FindForm(), c =>
                        {
                            ImpressionDirect.ParamIDirect.OptionIDirect.PortTiroir.OpenTiroir(c);
                        });
                    }
                }
            }

        }

        /// <summary>
        /// Releases the designer container when it exists, then the base resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the grid layout and wires the Load handler that opens the drawer.
        /// </summary>
        private void InitializeComponent()
        {
            this.browse1 = new BRb();
            this.SuspendLayout();
            this.browse1.ActiveLecture = false;
            this.browse1.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
            this.browse1.BackColor_ligne2 = System.Drawing.SystemColors.Window;
            this.browse1.BClone = null;
            this.browse1.BCreer = null;
            this.browse1.BModifier = null;
            this.browse1.BSelect = null;
            this.browse1.BSupprimer = null;
            this.browse1.ColorDisable = System.Drawing.SystemColors.GrayText;
            this.browse1.ColorFondTotal = System.Drawing.SystemColors.Window;
            this.browse1.ColorGrille = System.Drawing.Color.LightGray;
            this.browse1.ColorPreSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(233)))), ((int)(((byte)(242)))), ((int)(((byte)(250)))));
            this.browse1.ColorSelectContour = System.Drawing.SystemColors.Highlight;
            this.browse1.ColorSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(189)))), ((int)(((byte)(219)))), ((int)(((byte)(248)))));
            this.browse1.ColorTotal = System.Drawing.SystemColors.WindowText;
            this.browse1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.browse1.FenetrePop = false;
            this.browse1.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
            this.browse1.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
            this.browse1.Location = new System.Drawing.Point(0, 0);
            this.browse1.Metro = false;
            this.browse1.Name = "browse1";
            this.browse1.SaisieBox = true;
            this.browse1.SelectNiveauTree = 0;
            this.browse1.Size = new System.Drawing.Size(251, 191);
            this.browse1.TabIndex = 0;
            this.browse1.TailleHeader = 20;
            this.browse1.Tailleligne = 18;
            this.browse1.TailleSupHeader = 20;
            this.browse1.Text = "browse1";
            this.browse1.TreeColumn = null;
            this.browse1.TypeFormSaisie = "";
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.browse1);
            this.Name = "RBAvengleNF525";
            this.Size = new System.Drawing.Size(251, 191);
            this.Load += new System.EventHandler(this.RBAvengleNF525_Load);
            this.ResumeLayout(false);
        }

    }
}
