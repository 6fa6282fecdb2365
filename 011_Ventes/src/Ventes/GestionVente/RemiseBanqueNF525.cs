/*
 * Bank deposit screen for one day of sales, built on RecordMetier. The remise object comes from
 * the journée through CreateMetierRBAvengle, and its lines fill an in-memory editable list whose
 * Remis column writes back into each line. DataLoaded proposes the expected amount where none is
 * entered, and CheckData validates through the remise. After the base write, the remise log is
 * printed on the band.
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

namespace Ventes.GestionVente
{
    /// <summary>
    /// La remise en banque (non aveugle) d'une journée de ventes : pour chaque mode de règlement encaissé, le montant attendu (les
    /// règlements des tickets validés) et le montant remis, proposé égal à l'attendu et modifiable ; l'enregistrement garde les montants
    /// remis (MetierRBAvengle) et imprime le journal de la remise sur la bande.
    /// </summary>
    public class RemiseBanqueNF525 : RecordMetier
    {
        private readonly MetierJourneeVente _Journee;
        /// <summary>
        /// Set only in DataLoaded; while it is null, CheckData refuses the save.
        /// </summary>
        private MetierRBAvengle _Remise;
        private readonly BrowseMem<MetierRBAvengle.RemiseAvengle> vListe;
        private readonly BColumnHeader _Reglement, _Attendu, _Montant;

        public RemiseBanqueNF525(MetierJourneeVente Journee)
        {
            _Journee = Journee;
            Size = new Size(420, 240);
            vListe = new BrowseMem<MetierRBAvengle.RemiseAvengle> { Dock = DockStyle.Fill, SaisieBox = true, FenetrePop = false };
            _Reglement = new BColumnHeader { Text = LoadPack.Translate("Règlements"), Width = 180, FormatChamp = ColumnCasing.RIEN, ListView = vListe };
            _Attendu = new BColumnHeader { Text = LoadPack.Translate("Attendu"), Width = 90, ListView = vListe, ColAlign = ContentAlignment.MiddleRight };
            _Montant = new BColumnHeader { Text = LoadPack.Translate("Remis"), Width = 90, ListView = vListe, ColonneEdit = true, TypeSaisie = ListeTypeSaisie.Monetaire, ColAlign = ContentAlignment.MiddleRight };
            vListe.Columns.AddRange(new BColumnHeader[] { _Reglement, _Attendu, _Montant });
            AutoFormat.ForceFormat(_Attendu, FormatHeaderType.CURRENCYDANSCELL, "mon");
            AutoFormat.ForceFormat(_Montant, FormatHeaderType.CURRENCYDANSCELL, "mon");
            AvTextBox.AvRControlMonetaire saisie = new AvTextBox.AvRControlMonetaire();
            // Minimum lowered to decimal.MinValue, so negative deposited amounts can be typed.
            saisie.AvNumerique.Minimum = decimal.MinValue;
            vListe.ControlSaisies.Add(saisie);
            vListe.AppelLigneParLigne += (Liste, r, Ligne) =>
            {
                // Libelle is a format string whose {0} receives the journée's currency name. Both
                // amounts travel with the currency symbols as two-element arrays.
                Ligne.data[_Reglement.Index].donnee = string.Format(r.Libelle, _Journee.GetNomMonnaire());
                Ligne.data[_Attendu.Index].donnee = new object[] { r.Attendu, r.SymboleMonnaies };
                Ligne.data[_Montant.Index].donnee = new object[] { r.Montant, r.SymboleMonnaies };
            };
            vListe.ValideChampSaisie += (s, e) =>
            {
                // The row's RemiseAvengle sits in the extra cell just past the last column (index
                // Columns.Count). Editing sets its Montant directly, so the remise holds the typed
                // value without any copy step.
                var r = (MetierRBAvengle.RemiseAvengle)vListe.Items[e.Ligne].data[vListe.Columns.Count].donnee;
                r.Montant = Convert.ToDecimal(((object[])e.ControlSaisie.Donnee)[0], CultureInfo.CurrentCulture);
            };
            Controls.Add(vListe);
        }

        protected override string GetSQLTableName() { return "remisaveugle"; }

        protected override string GetTitleOnCreate() { return GetTitleOnUpdate(); }

        protected override string GetTitleOnUpdate()
        {
            // With magasin 3 and caisse 2, the title reads "Remise en banque : <short date>
            // magasin 3 caisse 2", formatted with the current culture.
            return LoadPack.Translate("Remise en banque") + string.Format(CultureInfo.CurrentCulture, " : {0:d} magasin {1} caisse {2}",
                _Journee.GetEntVteDateVte(), _Journee.GetCodeMagasin(), _Journee.GetEntVteCaisse());
        }

        protected override CMetier ModificationMetier(SQLDirectReader LoadingTraitment)
        {
            // For an existing record, the remise is built from the journée within the loading
            // context.
            return _Journee.CreateMetierRBAvengle(new ContexteFrontEnd(LoadingTraitment));
        }

        protected override CMetier CreationMetier()
        {
            MetierRBAvengle remise = null;
            // On creation, the remise is built through SGBDM.Action and reaches DataLoaded from
            // the callback, while the method itself returns null.
            SGBDM.Action(FindForm(), c => remise = _Journee.CreateMetierRBAvengle(c), t => DataLoaded(remise));
            return null;
        }

        protected override void DataLoaded(object LoadedData)
        {
            base.DataLoaded(LoadedData);
            _Remise = LoadedData as MetierRBAvengle;
            if (_Remise == null) return;
            // Non aveugle : le montant remis est proposé égal à l'attendu tant qu'il n'a pas été saisi.
            foreach (var r in _Remise.GetRemiseAvengles())
                if (r.Montant == 0m) r.Montant = r.Attendu;
            vListe.Liste = _Remise.GetRemiseAvengles();
            vListe.GeneListeNonThread();
        }

        protected override bool CheckData()
        {
            if (_Remise == null) return false;
            return _Remise.CheckData(new ContexteFrontEnd(new TemplateObjet.ProgressTraitment()), (sender, e) =>
            {
                // Error 1 from the remise's check marks the list with the value from
                // GetValeurCptReste.
                if (e.Erreur == 1)
                    new VCtrlHotSpot(vListe, new logger.UEG_Error(150994967, new object[] { _Remise.GetValeurCptReste() }));
            });
        }

        protected override void WritingData(Traitment WritingTraitment, object Data)
        {
            base.WritingData(WritingTraitment, Data);
            // Printing comes after base.WritingData and uses the remise's LogImpression.
            ImpressionDirect.ParamIDirect.OptionIDirect.PortBand.PrintLogBand(new ContexteFrontEnd(WritingTraitment), _Remise.LogImpression);
        }
    }
}
