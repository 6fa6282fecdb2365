using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using AvForm;
using Listes;
using LoadResources;
using Parametre;
using RepCommon;
using VegaControl;
using VegaControl.Templates;

namespace Ventes
{
    public partial class OVentesNF525
    {
        /// <summary>Les modes de règlement que la vente ajoute d'elle-même, par leur code (reglement.type_reg).</summary>
        public enum _PayementTypes
        {
            /// <summary>Prépaiement des commandes clients reprises (leurs règlements pas encore pris en compte dans une vente).</summary>
            Pta,
        }
    }

    /// <summary>
    /// Les commandes clients ouvertes (si_entcdecli : commandes et groupes de commandes prises en magasin, ni annulées ni livrées, du
    /// magasin de l'utilisateur) qui ont encore des articles à livrer : code, date, client, articles restants, réglé, prépayé (règlements
    /// pas encore pris en compte dans une vente). ShowList les montre dans une fenêtre ; en recherche, plusieurs se choisissent (double-clic
    /// ou Espace les cochent ; sans coche, la ligne sélectionnée) : LastBrowseClickEvent.ChampsDeSelection rend leurs numéros.
    /// </summary>
    public class BrowseRefCdeClient : Browse.Browse
    {
        private readonly HashSet<string> _Cochees = new HashSet<string>();

        /// <summary>Vrai : liste de choix (recherche par code ou nom, bouton Prendre) ; faux : consultation.</summary>
        public bool ModeRecherche { get; set; }

        /// <summary>Vrai : après sa lecture, la liste prend le clavier sur la ligne sélectionnée (celle de SelectReference).</summary>
        public bool FocusRowIfReferenceSet { get; set; }

        public BrowseRefCdeClient()
        {
            ActiveLecture = false;
            BrowseColumnHeaderFor("", "e.no_si_entcdecli", 24).procStyle = (p, t, r) =>
                r != null && r.Length > 0 && _Cochees.Contains(Convert.ToString(r[0], CultureInfo.InvariantCulture)) ? "✓" : "";
            BrowseColumnHeaderFor("Commande", CodeSQL, 110);
            BrowseColumnHeaderFor("Date", "e.date_cde", 80).procStyle = (p, t, r) => BListView.ReturnDate(r[0]);
            BrowseColumnHeaderFor("Client", "COALESCE(m.nom || ' ' || m.prenom, '')", 170, ColumnCasing.MAJUSCULES);
            BrowseColumnHeaderFor("Articles restants", "(SELECT COALESCE(SUM(d.qte_cde - d.qte_annul - d.qte_exp), 0) FROM si_ligcdecli AS l " +
                "JOIN si_detcdecli AS d ON (d.no_si_ligcdecli = l.no_si_ligcdecli AND d.quarantaine = 0) WHERE l.no_si_entcdecli = e.no_si_entcdecli AND l.quarantaine = 0)",
                80, ColumnCasing.Number, ContentAlignment.MiddleRight);
            BrowseColumnHeaderFor("Total", "e.totalttc", 80, ColumnCasing.Currency_WithDefaultCurrency, ContentAlignment.MiddleRight);
            BrowseColumnHeaderFor("Prépayé", "(SELECT COALESCE(SUM(r.rg), 0) FROM si_modreg AS r WHERE r.no_si_entcdecli = e.no_si_entcdecli " +
                "AND r.prisencompte = 0 AND r.quarantaine = 0)", 80, ColumnCasing.Currency_WithDefaultCurrency, ContentAlignment.MiddleRight);
            SqlAddTable = "si_entcdecli AS e LEFT JOIN membre AS m ON (m.no_membre = e.no_membre)";
            SqlChampDeReference = "e.no_si_entcdecli";
            SQLLien = "e.quarantaine = 0 AND e.typecommande IN (2, 4) AND e.etat < 40 AND EXISTS (SELECT 1 FROM si_ligcdecli AS l " +
                "JOIN si_detcdecli AS d ON (d.no_si_ligcdecli = l.no_si_ligcdecli AND d.quarantaine = 0) WHERE l.no_si_entcdecli = e.no_si_entcdecli " +
                "AND l.quarantaine = 0 AND d.qte_cde - d.qte_annul - d.qte_exp > 0)";
            string magasin = CurrentUser.Params == null ? null : CurrentUser.Params.No_Magasin;
            long no;
            if (long.TryParse(magasin, NumberStyles.Integer, CultureInfo.InvariantCulture, out no))
                SQLLien += string.Format(CultureInfo.InvariantCulture, " AND e.no_magasin = {0}", no);
            SqlAddOrder = "e.date_cde DESC";
        }

        /// <summary>Le code imprimable de la commande (CommandeClient.FormatNoCde).</summary>
        const string CodeSQL = "CASE WHEN COALESCE(e.no_external, 0) <> 0 THEN e.no_external::text " +
            "WHEN COALESCE(e.code_ent, 0) = 0 THEN (e.no_si_entcdecli & 16383)::text || '-' || lpad((e.no_si_entcdecli >> 14)::text, 6, '0') " +
            "ELSE e.typecommande::text || to_char(e.date_cde, 'YY') || lpad((e.code_ent & 16383)::text, 4, '0') || lpad((e.code_ent >> 14)::text, 6, '0') END";

        Browse.BrowseColumnHeader BrowseColumnHeaderFor(string Texte, string ChampSQL, int Largeur, ColumnCasing Format = ColumnCasing.Standard,
            ContentAlignment Alignement = ContentAlignment.MiddleLeft)
        {
            Browse.BrowseColumnHeader c = new Browse.BrowseColumnHeader();
            c.Text = LoadPack.Translate(Texte);
            c.ChampSQL = ChampSQL;
            c.Width = Largeur;
            c.FormatChamp = Format;
            c.ColAlign = Alignement;
            c.ListView = this;
            return c;
        }

        /// <summary>Coche ou décoche la commande de la ligne sélectionnée.</summary>
        void Basculer()
        {
            if (!ModeRecherche || !SelectValide()) return;
            string no = Convert.ToString(ChampDeReference, CultureInfo.InvariantCulture);
            if (!_Cochees.Remove(no)) _Cochees.Add(no);
            Invalidate();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            Basculer();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space)
            {
                Basculer();
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Montre la liste dans une fenêtre au-dessus de la fenêtre active. Appelants : les types qui la montrent (la fenêtre garde sa
        /// place pour eux). OK quand des commandes sont prises (LastBrowseClickEvent), Cancel sinon.
        /// </summary>
        public DialogResult ShowList(Type[] Appelants)
        {
            using (FenetreListe f = new FenetreListe(this, Appelants))
            {
                Form proprietaire = Form.ActiveForm;
                return proprietaire != null && proprietaire != f ? f.ShowDialog(proprietaire) : f.ShowDialog();
            }
        }

        /// <summary>Les commandes cochées (sans coche : celle de la ligne sélectionnée) deviennent le choix ; faux s'il n'y en a aucune.</summary>
        bool Prendre()
        {
            object[] choix = _Cochees.Count > 0 ? _Cochees.Cast<object>().ToArray()
                : SelectValide() ? new object[] { Convert.ToString(ChampDeReference, CultureInfo.InvariantCulture) } : new object[0];
            if (choix.Length == 0) return false;
            LastBrowseClickEvent = new BrowseEventDataArgs(choix, null);
            return true;
        }

        /// <summary>La fenêtre de la liste : recherche (code, nom du client), la liste, Prendre et Annuler (ou Fermer en consultation).</summary>
        sealed class FenetreListe : VForm
        {
            readonly BrowseRefCdeClient _Liste;
            readonly string _Nom;
            readonly VTextBox _Recherche = new VTextBox();
            readonly Timer _Filtre = new Timer { Interval = 400 };

            public FenetreListe(BrowseRefCdeClient Liste, Type[] Appelants)
            {
                _Liste = Liste;
                _Nom = typeof(BrowseRefCdeClient).FullName + string.Concat((Appelants ?? new Type[0]).Where(t => t != null).Select(t => "-" + t.Name));
                VButtonTemplate prendre = new VButtonTemplate(), annuler = new VButtonTemplate();
                VLabel etiquette = new VLabel();
                SuspendLayout();
                Text = LoadPack.Translate("Commandes clients");
                ClientSize = new Size(720, 400);
                etiquette.Location = new Point(12, 15);
                etiquette.Size = new Size(90, 16);
                etiquette.Text = LoadPack.Translate("Rechercher");
                _Recherche.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                _Recherche.Location = new Point(104, 12);
                _Recherche.Size = new Size(604, 20);
                _Recherche.TextChanged += (s, e) => { _Filtre.Stop(); _Filtre.Start(); };
                _Recherche.KeyDown += (s, e) => { if (e.KeyCode == Keys.Down) { _Liste.Focus(); e.Handled = true; } };
                _Filtre.Tick += (s, e) => { _Filtre.Stop(); Lire(); };
                etiquette.Visible = _Recherche.Visible = Liste.ModeRecherche;
                Liste.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                Liste.Location = new Point(12, 40);
                Liste.Size = new Size(696, 310);
                prendre.Anchor = annuler.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                prendre.ButtonTemplate = VButtonTemplateType.OK;
                prendre.Location = new Point(520, 358);
                prendre.Size = new Size(92, 32);
                prendre.Text = LoadPack.Translate("&Prendre");
                prendre.Visible = Liste.ModeRecherche;
                prendre.Click += (s, e) =>
                {
                    if (!_Liste.Prendre()) return;
                    DialogResult = DialogResult.OK;
                    Close();
                };
                annuler.ButtonTemplate = VButtonTemplateType.Annuler;
                annuler.Location = new Point(616, 358);
                annuler.Size = new Size(92, 32);
                annuler.Text = Liste.ModeRecherche ? LoadPack.Translate("&Annuler") : LoadPack.Translate("&Fermer");
                annuler.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
                Controls.Add(etiquette);
                Controls.Add(_Recherche);
                Controls.Add(Liste);
                Controls.Add(prendre);
                Controls.Add(annuler);
                CancelButton = annuler;
                StartPosition = FormStartPosition.CenterParent;
                ResumeLayout(false);
                PerformLayout();
            }

            protected override string NomPosition { get { return _Nom; } }

            void Lire()
            {
                string t = _Recherche.Text.Trim().Replace("'", "''");
                _Liste.SqlAddWhere = t.Length == 0 ? "" : string.Format("(m.nom ILIKE '{0}%' OR m.prenom ILIKE '{0}%' OR ({1}) LIKE '{0}%')", t, CodeSQL);
                _Liste.ActiveFocus = _Liste.FocusRowIfReferenceSet && t.Length == 0;
                _Liste.GeneListe();
            }

            protected override void OnShown(EventArgs e)
            {
                base.OnShown(e);
                Lire();
                if (!_Liste.FocusRowIfReferenceSet) _Recherche.Focus();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    _Filtre.Dispose();
                    Controls.Remove(_Liste);
                }
                base.Dispose(disposing);
            }
        }
    }
}
