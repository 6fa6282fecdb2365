/*
 * Dialogs that let the till pick one row from a database list. FenetreChoix builds the search box,
 * the list and the buttons, then drives them: each pause in typing rebuilds the list with the
 * WHERE fragment returned by the overridable Condition, and Enter, a list selection or
 * Sélectionner all go through Choisir, which asks the overridable Retenir to keep the choice
 * before closing with OK. The subclasses only set table, columns, reference field, base filter and
 * order in their constructors, then override Condition and Retenir. ListeDebitAttenteNF525 may
 * refuse in Retenir and close later itself, once a waiting debit has been loaded.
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
using RepGestionBase;
using ralrifen_Ventes;
using VegaControl;
using VegaControl.Templates;

namespace Ventes.GestionVente
{
    /// <summary>
    /// Une fenêtre de choix dans une liste lue dans la base (Browse) : une zone de recherche qui filtre la liste, Sélectionner
    /// (ou double-clic, Entrée) choisit la ligne, Annuler ferme sans choix. Les fenêtres d'aide de la caisse en dérivent.
    /// </summary>
    public class FenetreChoix : VForm
    {
        /// <summary>
        /// Its SqlAddWhere is replaced on every search, and its reference field
        /// (SqlChampDeReference) is what the subclasses read in Retenir.
        /// </summary>
        protected Browse.Browse vListe;
        protected VTextBox vTextFiltre;
        protected VLabel vLabelFiltre;
        protected VButtonTemplate vSelect;
        protected VButtonTemplate vAnnuler;
        /// <summary>
        /// Debounce timer for the search box: it is restarted on every keystroke, so the list is
        /// queried only once typing pauses.
        /// </summary>
        private Timer _Filtre;

        public FenetreChoix()
        {
            vListe = new Browse.Browse();
            vTextFiltre = new VTextBox();
            vLabelFiltre = new VLabel();
            vSelect = new VButtonTemplate();
            vAnnuler = new VButtonTemplate();
            _Filtre = new Timer();
            SuspendLayout();
            vLabelFiltre.Location = new Point(12, 15);
            vLabelFiltre.Size = new Size(90, 16);
            vLabelFiltre.Text = LoadPack.Translate("Rechercher");
            vTextFiltre.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            vTextFiltre.Location = new Point(104, 12);
            vTextFiltre.Size = new Size(484, 20);
            vTextFiltre.TabIndex = 0;
            // Stop then Start restarts the 400 ms delay. Typing "dup" quickly triggers a single
            // query for "dup" instead of three.
            vTextFiltre.TextChanged += (s, e) => { _Filtre.Stop(); _Filtre.Start(); };
            vTextFiltre.KeyDown += (s, e) =>
            {
                // Down arrow moves the focus from the search box into the list, so a row can be
                // picked without the mouse.
                if (e.KeyCode == Keys.Down) { vListe.Focus(); e.Handled = true; }
            };
            _Filtre.Interval = 400;
            _Filtre.Tick += (s, e) =>
            {
                // Stopping first makes the timer fire once per pause rather than every 400 ms.
                _Filtre.Stop();
                // Surrounding spaces are trimmed and single quotes doubled before the text reaches
                // Condition, so O'Neil arrives as O''Neil inside the quoted SQL literals the
                // subclasses build.
                vListe.SqlAddWhere = Condition(vTextFiltre.Text.Trim().Replace("'", "''"));
                vListe.GeneListe();
            };
            vListe.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            vListe.Location = new Point(12, 40);
            vListe.Size = new Size(576, 300);
            vListe.TabIndex = 1;
            vListe.ActiveLecture = false;
            vListe.BSelect = vSelect;
            // A selection raised by the list takes the same path as Enter, through Choisir.
            vListe.EventSelection += (s, e) => Choisir();
            vSelect.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            vSelect.ButtonTemplate = VButtonTemplateType.OK;
            // With DialogResult None, neither button closes the form by itself. Closing happens
            // only in Choisir, after Retenir has agreed, or in the Annuler handler.
            vSelect.DialogResult = DialogResult.None;
            vSelect.Location = new Point(400, 348);
            vSelect.Size = new Size(92, 32);
            vSelect.TabIndex = 2;
            vSelect.Text = LoadPack.Translate("&Sélectionner");
            vAnnuler.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            vAnnuler.ButtonTemplate = VButtonTemplateType.Annuler;
            vAnnuler.DialogResult = DialogResult.None;
            vAnnuler.Location = new Point(496, 348);
            vAnnuler.Size = new Size(92, 32);
            vAnnuler.TabIndex = 3;
            vAnnuler.Text = LoadPack.Translate("&Annuler");
            vAnnuler.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            ClientSize = new Size(600, 390);
            Controls.Add(vLabelFiltre);
            Controls.Add(vTextFiltre);
            Controls.Add(vListe);
            Controls.Add(vSelect);
            Controls.Add(vAnnuler);
            // Escape clicks Annuler, which closes with Cancel.
            CancelButton = vAnnuler;
            StartPosition = FormStartPosition.CenterParent;
            ResumeLayout(false);
            PerformLayout();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The first load already goes through Condition with an empty search, so a subclass
            // can impose a default filter. AideClientNF525 uses this to limit the list to recent
            // members.
            vListe.SqlAddWhere = Condition("");
            vListe.GeneListe();
            vTextFiltre.Focus();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Enter chooses only when the list holds a valid selection. Otherwise the key goes on
            // to the base handling.
            if (keyData == Keys.Enter && vListe.SelectValide())
            {
                Choisir();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>La condition des lignes pour le texte cherché (déjà échappé pour le SQL).</summary>
        protected virtual string Condition(string Recherche)
        {
            // The base adds no search condition of its own; subclasses override it.
            return "";
        }

        /// <summary>La ligne choisie : la fenêtre retient son choix puis se ferme en OK.</summary>
        protected virtual bool Retenir()
        {
            // The default rule accepts any valid selection. Subclasses replace it to copy the
            // reference value into their own result fields, and may refuse by returning false.
            return vListe.SelectValide();
        }

        private void Choisir()
        {
            // Both checks must pass before closing; a false from Retenir leaves the dialog open.
            // SelectValide is tested first, so overrides can read ChampDeReference without testing
            // it again.
            if (!vListe.SelectValide() || !Retenir()) return;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>Une colonne de la liste.</summary>
        protected BrowseColumnHeader Colonne(string Texte, string ChampSQL, int Largeur, ColumnCasing Format = ColumnCasing.Standard, ContentAlignment Alignement = ContentAlignment.MiddleLeft)
        {
            // Texte is translated, and ChampSQL may be any SQL expression, even a subquery as in
            // AideClientNF525. The header is returned so callers can attach a procStyle formatter.
            BrowseColumnHeader c = new BrowseColumnHeader();
            c.Text = LoadPack.Translate(Texte);
            c.ChampSQL = ChampSQL;
            c.Width = Largeur;
            c.FormatChamp = Format;
            c.ColAlign = Alignement;
            c.ListView = vListe; // la colonne s'ajoute à la liste
            return c;
        }
    }

    /// <summary>
    /// Aide aux règlements (F2) : les modes de règlement actifs ; le code choisi (type_reg) est rendu dans Ret, que la caisse
    /// met dans sa zone de saisie.
    /// </summary>
    public class AideReglement : FenetreChoix
    {
        /// <summary>Le code du règlement choisi.</summary>
        public string Ret = "";

        public AideReglement()
        {
            Text = LoadPack.Translate("Modes de règlement");
            Colonne("Code", "r.type_reg", 70, ColumnCasing.UPPER);
            Colonne("Règlement", "r.libelle", 260, ColumnCasing.MAJUSCULES_et_minuscules);
            var type = Colonne("Genre", "r.typereglement", 150, ColumnCasing.RIEN);
            // The Genre cell shows r[0] taken as a TypeReglement number, displayed through the
            // enum's description. A null, empty or DBNull row gives an empty cell.
            type.procStyle = (p, t, r) => r == null || r.Length == 0 || r[0] is DBNull ? ""
                : TemplateObjet.EnumDescription.ReturnDescription((TypeReglement)Convert.ToInt32(r[0], CultureInfo.InvariantCulture));
            vListe.SqlAddTable = "reglement AS r";
            // Only reglement rows with quarantaine = 0 are listed, ordered by ordre then code, and
            // type_reg is the value read back in Retenir.
            vListe.SqlChampDeReference = "r.type_reg";
            vListe.SQLLien = "r.quarantaine = 0";
            vListe.SqlAddOrder = "r.ordre, r.type_reg";
        }

        protected override string Condition(string Recherche)
        {
            // The code is matched as a prefix and the label anywhere: "CB" gives (r.type_reg ILIKE
            // 'CB%' OR r.libelle ILIKE '%CB%'). An empty search adds nothing.
            return Recherche.Length == 0 ? "" : string.Format("(r.type_reg ILIKE '{0}%' OR r.libelle ILIKE '%{0}%')", Recherche);
        }

        protected override bool Retenir()
        {
            // A null or DBNull reference converts to "", and the choice is then refused.
            Ret = Convert.ToString(vListe.ChampDeReference, CultureInfo.InvariantCulture) ?? "";
            return Ret != "";
        }
    }

    /// <summary>
    /// Aide aux clients (F6) : les membres (clients) actifs, cherchés par nom, prénom, identifiant, téléphone ou code de carte ;
    /// Ret rend le numéro du membre choisi.
    /// </summary>
    public class AideClientNF525 : FenetreChoix
    {
        /// <summary>
        /// Used only in the constructor, to preselect the member of the current client card; it may
        /// be null.
        /// </summary>
        private readonly MetierDebit _MetierDebit;
        /// <summary>
        /// Only PhaseDeVente.Vente lets a choice be kept; any other phase makes the dialog
        /// consult-only.
        /// </summary>
        private readonly PhaseDeVente _Phase;

        /// <summary>Le numéro du membre choisi ("" : aucun).</summary>
        public string Ret = "";

        public AideClientNF525(MetierDebit MetierDebit, PhaseDeVente Phase)
        {
            _MetierDebit = MetierDebit;
            _Phase = Phase;
            Text = LoadPack.Translate("Recherche d'un client");
            Colonne("Nom", "me.nom", 150, ColumnCasing.MAJUSCULES);
            Colonne("Prénom", "me.prenom", 120, ColumnCasing.MAJUSCULES_et_minuscules);
            Colonne("Identifiant", "me.ident", 90, ColumnCasing.MAJUSCULES);
            Colonne("Ville", "ad.ville", 120, ColumnCasing.MAJUSCULES);
            // Shows the smallest code among the member's active cards, through a correlated
            // subquery.
            Colonne("Carte", "(SELECT MIN(c.code) FROM carte AS c WHERE c.no_membre = me.no_membre AND c.quarantaine = 0)", 100, ColumnCasing.MAJUSCULES);
            // Both joins are LEFT, so a member without family or address is still listed, with an
            // empty Ville.
            vListe.SqlAddTable = "membre AS me LEFT JOIN familleclient AS fc ON (fc.no_familleclient = me.no_familleclient) " +
                "LEFT JOIN adresses AS ad ON (ad.no_adresses = fc.no_adresses)";
            vListe.SqlChampDeReference = "me.no_membre";
            vListe.SQLLien = "me.quarantaine = 0";
            vListe.SqlAddOrder = "me.nom, me.prenom";
            // Le client déjà choisi est montré en premier.
            if (_MetierDebit != null && _MetierDebit.MetierCarteClient != null && _MetierDebit.MetierCarteClient.GetCarteClientNoMembre() != null)
                vListe.SelectReference = _MetierDebit.MetierCarteClient.GetCarteClientNoMembre().Value.ToString(CultureInfo.InvariantCulture);
            // Hors vente, l'aide consulte seulement.
            vSelect.Enabled = _Phase == PhaseDeVente.Vente;
        }

        protected override string Condition(string Recherche)
        {
            // Sans recherche, les 200 derniers clients créés suffisent à la caisse.
            if (Recherche.Length == 0) return "me.no_membre IN (SELECT no_membre FROM membre WHERE quarantaine = 0 ORDER BY no_membre DESC LIMIT 200)";
            // Name, first name and identifier match as a prefix, the phone anywhere, and a card
            // only by its exact code. "DUP" finds DUPONT by name, while a card coded DUP12 needs
            // the full "DUP12".
            return string.Format("(me.nom ILIKE '{0}%' OR me.prenom ILIKE '{0}%' OR me.ident ILIKE '{0}%' OR me.tel ILIKE '%{0}%' " +
                "OR me.no_membre IN (SELECT c.no_membre FROM carte AS c WHERE c.code = '{0}'))", Recherche);
        }

        protected override bool Retenir()
        {
            // Enter and a list selection still reach Choisir while Sélectionner is disabled. This
            // refusal is what keeps the dialog open outside a sale.
            if (_Phase != PhaseDeVente.Vente) return false;
            Ret = Convert.ToString(vListe.ChampDeReference, CultureInfo.InvariantCulture) ?? "";
            return Ret != "";
        }
    }

    /// <summary>
    /// Les débits de la journée de la caisse. EnAttente vrai (F3 de la vente) : les débits en attente d'abord, puis les tickets ; un
    /// débit en attente choisi est chargé (MetierDebit, à reprendre), un ticket choisi donne No_LigVte (à montrer). EnAttente faux
    /// (utilitaire de caisse) : les tickets validés ; le choix donne No_LigVte.
    /// </summary>
    public class ListeDebitAttenteNF525 : FenetreChoix
    {
        /// <summary>
        /// Supplies the journée's no_entvte for the base filter, and loads a waiting debit when one
        /// is chosen.
        /// </summary>
        private readonly MetierJourneeVente _MetierJourneeVente;
        /// <summary>
        /// When true, waiting debits are listed and reopened. When false, only lines whose flag has
        /// its lowest bit at 0 are listed.
        /// </summary>
        private readonly bool _EnAttente;

        /// <summary>Le ticket choisi (à charger), null sinon.</summary>
        public long? No_LigVte;
        /// <summary>Le débit en attente choisi, chargé (à reprendre), null sinon.</summary>
        public MetierDebit MetierDebit;

        public ListeDebitAttenteNF525(MetierJourneeVente MetierJourneeVente, bool EnAttente)
        {
            _MetierJourneeVente = MetierJourneeVente;
            _EnAttente = EnAttente;
            Text = EnAttente ? LoadPack.Translate("Débits en attente et tickets de la journée") : LoadPack.Translate("Tickets de la journée");
            // Lowest bit of l.flag set shows "En attente": flag 3 shows it, flag 2 shows nothing.
            // The width is then raised from 24 to 80.
            var etat = Colonne("", "l.flag", 24, ColumnCasing.RIEN);
            etat.procStyle = (p, t, r) => r != null && r.Length > 0 && !(r[0] is DBNull) && (Convert.ToInt64(r[0], CultureInfo.InvariantCulture) & 1) == 1
                ? LoadPack.Translate("En attente") : "";
            etat.Width = 80;
            var code = Colonne("Débit", "l.n_debit", 90, ColumnCasing.RIEN);
            code.procStyle = (p, t, r) => ProcedureFormatage.PCode(p, t, r);
            var ticket = Colonne("N° ticket", "l.no_ligvte", 100, ColumnCasing.MAJUSCULES);
            // The ticket number is no_ligvte passed through the NF525 ticket format; a missing or
            // DBNull value gives an empty cell.
            ticket.procStyle = (p, t, r) => r == null || r.Length == 0 || r[0] is DBNull ? "" : Signature.FormatNF525DocumentTicket(Convert.ToInt64(r[0], CultureInfo.InvariantCulture));
            Colonne("Heure", "to_char(l.heure, 'HH24:MI')", 50, ColumnCasing.RIEN);
            Colonne("Vendeur", "l.nom_vendeur", 110, ColumnCasing.MAJUSCULES);
            Colonne("Client", "COALESCE(me.nom || ' ' || me.prenom, '')", 130, ColumnCasing.MAJUSCULES);
            // Sums pvt over the ticket's active detvte rows, and gives 0 when there are none.
            Colonne("Total", "(SELECT COALESCE(SUM(d.pvt), 0) FROM detvte AS d WHERE d.no_ligvte = l.no_ligvte AND d.quarantaine = 0)", 80,
                ColumnCasing.Currency_WithDefaultCurrency, ContentAlignment.MiddleRight);
            // The client comes from the line's own no_membre, else from the member of its card.
            // Lines without a client stay listed, and COALESCE turns their Client into ''.
            vListe.SqlAddTable = "ligvte AS l LEFT JOIN carte AS ca ON (ca.no_carte = l.no_carte) LEFT JOIN membre AS me ON (me.no_membre = COALESCE(l.no_membre, ca.no_membre))";
            vListe.SqlChampDeReference = "l.no_ligvte";
            // l.flag is also selected as extra data, read back by GetCustomData(0) in Retenir to
            // tell whether the chosen row is waiting.
            vListe.SqlAddColSelect = "l.flag";
            // Only this journée's active lines are kept, excluding cancelled lines and lines with
            // no_ligvteann set. With no_entvte 42 and EnAttente false, the filter ends
            // "l.no_entvte = 42 … AND l.no_ligvteann IS NULL AND l.flag & 1 = 0".
            vListe.SQLLien = string.Format(CultureInfo.InvariantCulture, "l.no_entvte = {0} AND l.quarantaine = 0 AND l.annulation = false AND l.no_ligvteann IS NULL{1}",
                _MetierJourneeVente.GetEntVteNoEntVte(), EnAttente ? "" : " AND l.flag & 1 = 0");
            // Waiting lines (flag & 1 = 1) sort first, then the highest n_debit first within each
            // group.
            vListe.SqlAddOrder = "l.flag & 1 DESC, l.n_debit DESC";
        }

        protected override string Condition(string Recherche)
        {
            if (Recherche.Length == 0) return "";
            // Besides vendor, client and label matches, the text is compared exactly with
            // to_char(n_debit >> 14, 'FM999999'), that is the digits of n_debit shifted right by
            // 14 bits, without padding.
            return string.Format("(l.nom_vendeur ILIKE '{0}%' OR l.prenom_vendeur ILIKE '{0}%' OR me.nom ILIKE '{0}%' OR l.libelle ILIKE '%{0}%' " +
                "OR to_char(l.n_debit >> 14, 'FM999999') = '{0}')", Recherche);
        }

        protected override bool Retenir()
        {
            long no = Convert.ToInt64(vListe.ChampDeReference, CultureInfo.InvariantCulture);
            // A DBNull flag counts as 0, meaning not waiting, and only the lowest bit is tested.
            bool attente = (Convert.ToInt64(vListe.GetCustomData(0) is DBNull ? 0 : vListe.GetCustomData(0), CultureInfo.InvariantCulture) & 1) == 1;
            if (_EnAttente && attente)
            {
                MetierDebit debit = null;
                // The debit is loaded through SGBDM.Action. MetierDebit is set and No_LigVte
                // cleared in the second callback, before closing with OK, so the caller finds
                // exactly one result.
                SGBDM.Action(this, c => debit = _MetierJourneeVente.LoadDebit(c, no), t =>
                {
                    MetierDebit = debit;
                    No_LigVte = null;
                    DialogResult = DialogResult.OK;
                    Close();
                });
                // Returning false stops Choisir from closing before the debit is loaded.
                return false;
            }
            // For a ticket, or for any row when EnAttente is false, the result is its no_ligvte
            // with MetierDebit cleared, and Choisir closes with OK.
            No_LigVte = no;
            MetierDebit = null;
            return true;
        }
    }
}
