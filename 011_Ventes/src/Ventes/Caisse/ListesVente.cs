/*
 * Defines the two in-memory lists of the sale window: the item lines of the debit and its
 * payments. Each constructor creates its column headers, adds them to Columns, gives the editable
 * ones an editor index in TypeSaisie, and subscribes a per-row callback to AppelLigneParLigne that
 * copies values from the business object into each cell's donnee. Some cells hold an object array
 * instead of a single value, and that column's procStyle turns the array into display text. The
 * array shape written by the fill callback and the shape read by procStyle must stay in step.
 */
using System;
using System.Drawing;
using System.Globalization;
using Browse;
using Listes;
using LoadResources;
using RepCommon;
using ralrifen_Ventes;
using TemplateObjet;

namespace Ventes
{
    /// <summary>
    /// Le détail du débit dans la fenêtre de vente : une ligne par article vendu (MetierDebit.DetVte). Les colonnes modifiables
    /// ont leur éditeur à l'index TypeSaisie de ControlSaisies, dans l'ordre où OVentesNF525._Run les ajoute : 0 quantité
    /// (EditBoxQte), 1 pourcentage (EditBoxP100), 2 montant (EditBoxReg), 3 vendeur (EditBoxVendeur), 4 statut, 5 défectueux.
    /// </summary>
    public class BDetailVente : BrowseMem<MetierDebit.DetVte>
    {
        /// <summary>
        /// Unit price and total both use SaisieMontant, so they share one editor. Read-only columns
        /// pass -1, which Colonne stores as 0.
        /// </summary>
        public const int SaisieQte = 0, SaisieP100 = 1, SaisieMontant = 2, SaisieVendeur = 3, SaisieStatut = 4, SaisieDefectueux = 5;

        /// <summary>
        /// Remplir addresses each cell through the header's Index. Every header created here must
        /// also be in the Columns.AddRange array.
        /// </summary>
        public readonly BColumnHeader Code;
        public readonly BColumnHeader Libelle;
        public readonly BColumnHeader Qte;
        public readonly BColumnHeader PVU;
        public readonly BColumnHeader RemSolde;
        public readonly BColumnHeader PVT;
        public readonly BColumnHeader PVTHS;
        public readonly BColumnHeader PVTT;
        public readonly BColumnHeader PVTSM;
        public readonly BColumnHeader Vendeur;
        public readonly BColumnHeader Statut;
        public readonly BColumnHeader Defectueux;

        /// <summary>
        /// Builds the twelve columns, hides two of them, sets the array-to-text formatters and
        /// hooks Remplir as the per-row fill.
        /// </summary>
        public BDetailVente()
        {
            Code = Colonne("Code", 110, ColumnCasing.MAJUSCULES, false, -1);
            Libelle = Colonne("Article", 200, ColumnCasing.MAJUSCULES_et_minuscules, false, -1);
            Qte = Colonne("Qté", 50, ColumnCasing.RIEN, true, SaisieQte, ContentAlignment.MiddleRight);
            PVU = Colonne("P.U.", 70, ColumnCasing.Currency_WithDefaultCurrency, true, SaisieMontant, ContentAlignment.MiddleRight);
            // The discount is shown as a percent and edited with the percentage editor
            // (SaisieP100).
            RemSolde = Colonne("Remise", 60, ColumnCasing.Percent, true, SaisieP100, ContentAlignment.MiddleRight);
            PVT = Colonne("Total", 80, ColumnCasing.Currency_WithDefaultCurrency, true, SaisieMontant, ContentAlignment.MiddleRight);
            // PVTHS and PVTT are read-only and hidden below, but Remplir still fills them.
            PVTHS = Colonne("Total avant remise", 80, ColumnCasing.Currency_WithDefaultCurrency, false, -1, ContentAlignment.MiddleRight);
            PVTT = Colonne("Total net", 80, ColumnCasing.Currency_WithDefaultCurrency, false, -1, ContentAlignment.MiddleRight);
            PVTSM = Colonne("Économie", 70, ColumnCasing.Currency_WithDefaultCurrency, false, -1, ContentAlignment.MiddleRight);
            Vendeur = Colonne("Vendeur", 110, ColumnCasing.MAJUSCULES_et_minuscules, true, SaisieVendeur);
            Statut = Colonne("Statut", 80, ColumnCasing.RIEN, true, SaisieStatut);
            Defectueux = Colonne("Défectueux", 70, ColumnCasing.RIEN, true, SaisieDefectueux);
            // The order of this array is the order in which the columns are displayed.
            Columns.AddRange(new BColumnHeader[] { Code, Libelle, Qte, PVU, RemSolde, PVT, PVTHS, PVTT, PVTSM, Vendeur, Statut, Defectueux });
            PVTHS.Cacher();
            PVTT.Cacher();
            // The cell holds {code, last name, first name, number}. Only the first three items
            // reach PVendeur, and an array shorter than three shows as empty text.
            Vendeur.procStyle = (p, t, r) => r == null || r.Length < 3 ? "" : ProcedureFormatage.PVendeur(p, t, r[0], r[1], r[2]);
            // The cell holds {numeric quantity, quantity text}, and r[1] is what gets shown. For
            // example, QT_Vte 2 is stored as {2, "2"} and displays "2".
            Qte.procStyle = (p, t, r) => r == null || r.Length < 2 ? "" : Convert.ToString(r[1], CultureInfo.CurrentCulture);
            // The cell is a one-item array. If that item is not an enum value, the cell shows
            // empty text; otherwise it shows the enum's description.
            Statut.procStyle = (p, t, r) => r == null || r.Length == 0 || !(r[0] is Enum) ? "" : EnumDescription.ReturnDescription((Enum)r[0]);
            Defectueux.procStyle = (p, t, r) => r == null || r.Length == 0 || !(r[0] is Enum) ? "" : EnumDescription.ReturnDescription((Enum)r[0]);
            // A total line is enabled, but no column of this list sets AutoTotal, unlike Montant
            // in BReglementVente.
            LigneTotal = true;
            SaisieBox = true;
            // Remplir runs for each DetVte of the list to fill its row.
            AppelLigneParLigne += Remplir;
        }

        /// <summary>
        /// Shared header factory: it translates the title, stores width, format, alignment (left
        /// unless given) and the edit flag, and ties the header to this list.
        /// </summary>
        private BColumnHeader Colonne(string Texte, int Largeur, ColumnCasing Format, bool Modifiable, int Saisie, ContentAlignment Alignement = ContentAlignment.MiddleLeft)
        {
            BColumnHeader c = new BColumnHeader();
            c.Text = LoadPack.Translate(Texte);
            c.Width = Largeur;
            c.FormatChamp = Format;
            c.ColAlign = Alignement;
            c.ColonneEdit = Modifiable;
            // A negative index becomes 0. This matters only for display, since those columns have
            // ColonneEdit false.
            c.TypeSaisie = Saisie < 0 ? 0 : Saisie;
            c.ListView = this;
            return c;
        }

        /// <summary>Les cases d'une ligne du détail.</summary>
        private void Remplir(System.Collections.Generic.List<MetierDebit.DetVte> Liste, MetierDebit.DetVte d, BListViewItem Ligne)
        {
            // Each value goes into the cell of the matching header, using the array shapes that
            // the procStyle formatters expect.
            Ligne.data[Code.Index].donnee = d.Code;
            Ligne.data[Libelle.Index].donnee = d.Libelle;
            // Stores both the numeric quantity and its current-culture text. The Qte formatter
            // displays the second item.
            Ligne.data[Qte.Index].donnee = new object[] { d.QT_Vte, d.QT_Vte.ToString(CultureInfo.CurrentCulture) };
            Ligne.data[PVU.Index].donnee = d.PV;
            Ligne.data[RemSolde.Index].donnee = d.P100Solde;
            Ligne.data[PVT.Index].donnee = d.PVT;
            Ligne.data[PVTHS.Index].donnee = d.PVHS;
            // The hidden net-total column receives PVTTTC_Reel.
            Ligne.data[PVTT.Index].donnee = d.PVTTTC_Reel;
            Ligne.data[PVTSM.Index].donnee = d.PVSD;
            MetierDebit.Vendeur v = d.GetVendeur();
            // Without a vendor, a four-item placeholder is stored. The formatter still receives
            // three items and calls PVendeur with empty names instead of falling back to "".
            Ligne.data[Vendeur.Index].donnee = v == null ? new object[] { "", "", "", 0L } : new object[] { v.Code_Vendeur, v.Nom, v.Prenom, v.No_Vendeur };
            Ligne.data[Statut.Index].donnee = new object[] { d.Statut };
            // The bool is turned into CarteDefaut.Oui or Non so the Défectueux formatter can show
            // an enum description.
            Ligne.data[Defectueux.Index].donnee = new object[] { d.Defectueux ? CarteDefaut.Oui : CarteDefaut.Non };
            // L'icône de la ligne : mise à jour du stock faite (vente validée) ou non.
            Ligne.data[Code.Index].Apparence = (int)d.Maj == 2 ? 1 : ((int)d.Maj < 0 ? 0 : -1);
        }
    }

    /// <summary>
    /// Les règlements du débit dans la fenêtre de vente (MetierDebit.ModReg) : le mode, le montant (éditeur 0 : EditBoxReg) et la
    /// donnée du règlement (éditeur 1 : EditBoxDonneeReg : date de remise, montant en devise, pourcentage, motif, code de carte…).
    /// </summary>
    public class BReglementVente : BrowseMem<MetierDebit.ModReg>
    {
        /// <summary>
        /// Editor indexes for the payment list: 0 for the amount, 1 for the payment data.
        /// </summary>
        public const int SaisieMontant = 0, SaisieDonnee = 1;

        public readonly BColumnHeader Reglement;
        public readonly BColumnHeader Montant;
        public readonly BColumnHeader DonneeReg;

        /// <summary>
        /// Only Montant and DonneeReg can be edited; the payment label is read-only.
        /// </summary>
        public BReglementVente()
        {
            Reglement = new BColumnHeader();
            Reglement.Text = LoadPack.Translate("Règlement");
            Reglement.Width = 160;
            Reglement.FormatChamp = ColumnCasing.MAJUSCULES_et_minuscules;
            Reglement.ListView = this;
            Montant = new BColumnHeader();
            Montant.Text = LoadPack.Translate("Montant");
            Montant.Width = 90;
            Montant.ColAlign = ContentAlignment.MiddleRight;
            Montant.FormatChamp = ColumnCasing.Currency_WithDefaultCurrency;
            Montant.ColonneEdit = true;
            Montant.TypeSaisie = SaisieMontant;
            Montant.ListView = this;
            DonneeReg = new BColumnHeader();
            DonneeReg.Text = LoadPack.Translate("Donnée");
            DonneeReg.Width = 140;
            DonneeReg.ColonneEdit = true;
            DonneeReg.TypeSaisie = SaisieDonnee;
            DonneeReg.ListView = this;
            // The cell value is DataReg. Any array of at least two items is passed whole to
            // EditBoxDonneeReg.PTDonneeReg, and anything shorter shows empty text.
            DonneeReg.procStyle = (p, t, r) => r == null || r.Length < 2 ? "" : EditBoxDonneeReg.PTDonneeReg(p, t, r);
            Columns.AddRange(new BColumnHeader[] { Reglement, Montant, DonneeReg });
            LigneTotal = true;
            // The total line sums the Montant column.
            Montant.AutoTotal = true;
            SaisieBox = true;
            // Per-row fill: label, amount Rg and payment data DataReg.
            AppelLigneParLigne += (Liste, m, Ligne) =>
            {
                Ligne.data[Reglement.Index].donnee = m.Libelle;
                Ligne.data[Montant.Index].donnee = m.Rg;
                Ligne.data[DonneeReg.Index].donnee = m.DataReg;
            };
        }
    }
}
