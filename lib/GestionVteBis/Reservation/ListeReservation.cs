/*
 * Lists open reservations for one store as a FenetreListe. The constructor declares the columns
 * and the query pieces, and Condition adds the search filter. Retenir reads the hidden extra
 * columns and the barcode column of the chosen row, stores the barcode in Ret and raises OnSelect.
 * Store and member ids are parsed as longs and become 0 when they are not numeric. A member of 0
 * drops the ordering that puts that member's reservations first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using LoadResources;
using RepCommon;

namespace GestionVteBis.Reservation
{
    /// <summary>
    /// Les réservations en cours du magasin (F5 de la vente), celles du client de la vente d'abord : les commandes clients de type
    /// réservation (si_entcdecli.typecommande = 1, non livrées, non annulées, non échues) et leurs articles restant à livrer. La ligne
    /// choisie est annoncée (OnSelect, ses ConteneurReservation) et son code barres rendu dans Ret, que la vente met dans sa saisie.
    /// Les tables si_* sont celles des commandes du site marchand (partie 008).
    /// </summary>
    public class ListeReservation : FenetreListe
    {
        /// <summary>Une ligne de réservation choisie.</summary>
        public class ConteneurReservation
        {
            /// <summary>
            /// The e.no_si_entcdecli value of the row, or 0 when it is null.
            /// </summary>
            public long No_Reservation;
            public string CodeBarre = "";
            /// <summary>
            /// Null when the row's article id is null.
            /// </summary>
            public long? No_Article;
            /// <summary>
            /// Quantity still to deliver, computed as ordered minus shipped minus cancelled.
            /// </summary>
            public int Qte;
        }

        /// <summary>Les lignes choisies.</summary>
        public class SelectionEventArgs : EventArgs
        {
            /// <summary>
            /// Retenir puts exactly one ConteneurReservation here.
            /// </summary>
            public readonly object[] Rows;

            public SelectionEventArgs(object[] Rows)
            {
                this.Rows = Rows;
            }
        }

        /// <summary>Le code barres de la ligne choisie.</summary>
        public string Ret = "";

        /// <summary>Une ligne a été choisie.</summary>
        public event EventHandler<SelectionEventArgs> OnSelect;

        public ListeReservation(string No_Magasin, string No_Membre, DateTime DateVente)
        {
            Text = LoadPack.Translate("Réservations");
            long magasin, membre;
            // An empty or non-numeric store gives 0, so the query then matches only rows with
            // no_magasin = 0.
            if (!long.TryParse(No_Magasin, NumberStyles.Integer, CultureInfo.InvariantCulture, out magasin)) magasin = 0;
            if (!long.TryParse(No_Membre, NumberStyles.Integer, CultureInfo.InvariantCulture, out membre)) membre = 0;
            Colonne("Réservation", "e.code_ent", 80, ColumnCasing.RIEN);
            Colonne("Date", "e.date_cde", 80, ColumnCasing.Standard);
            Colonne("Client", "COALESCE(me.nom || ' ' || me.prenom, '')", 150, ColumnCasing.MAJUSCULES);
            // Smallest trimmed code among the non-quarantined codes of the article's criteria and
            // size, or NULL when there is none. As the fourth column it is index 3, which Retenir
            // reads directly.
            Colonne("Code barres", "(SELECT MIN(TRIM(co.code)) FROM critcode AS cc JOIN code AS co ON (co.no_code = cc.no_code) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille AND co.quarantaine = 0)", 110, ColumnCasing.RIEN);
            Colonne("Article", "m.libelle", 160, ColumnCasing.MAJUSCULES_et_minuscules);
            // Example: 5 ordered, 2 shipped, 1 cancelled gives 2.
            Colonne("Reste", "d.qte_cde - d.qte_exp - d.qte_annul", 50, ColumnCasing.Integer, ContentAlignment.MiddleRight);
            Colonne("Échéance", "e.date_annulation", 80, ColumnCasing.Standard);
            // LEFT JOIN keeps reservations with no member. The Client column then falls back to an
            // empty string.
            vListe.SqlAddTable = "si_detcdecli AS d JOIN si_ligcdecli AS l ON (l.no_si_ligcdecli = d.no_si_ligcdecli) JOIN si_entcdecli AS e ON (e.no_si_entcdecli = l.no_si_entcdecli) " +
                "JOIN article AS a ON (a.no_article = d.no_article) JOIN critmod AS c ON (c.no_critmod = a.no_critmod) JOIN modele AS m ON (m.no_modele = c.no_modele) " +
                "LEFT JOIN membre AS me ON (me.no_membre = e.no_membre)";
            vListe.SqlChampDeReference = "d.no_si_detcdecli";
            // Retenir reads these through GetCustomData indexes 0, 1 and 2 in this order, so
            // reordering them breaks it.
            vListe.SqlAddColSelect = "e.no_si_entcdecli, d.no_article, d.qte_cde - d.qte_exp - d.qte_annul";
            // Keeps type-1 orders with state below 40 that are not quarantined, belong to this
            // store, and have no due date or a due date not before the sale date, with something
            // left to deliver.
            vListe.SQLLien = string.Format(CultureInfo.InvariantCulture,
                "e.typecommande = 1 AND e.etat < 40 AND e.quarantaine = 0 AND e.no_magasin = {0} AND (e.date_annulation IS NULL OR e.date_annulation >= '{1}') " +
                "AND d.qte_cde - d.qte_exp - d.qte_annul > 0", magasin, StringSQL.FormatSQLDate(DateVente));
            // The boolean sorts true before false in DESC order. With member 42, that member's
            // reservations come first, then the others by date and code.
            vListe.SqlAddOrder = membre == 0 ? "e.date_cde, e.code_ent" : string.Format(CultureInfo.InvariantCulture, "e.no_membre = {0} DESC, e.date_cde, e.code_ent", membre);
        }

        protected override string Condition(string Recherche)
        {
            // An empty search adds no condition, so the full list is shown.
            if (Recherche.Length == 0) return "";
            // Name and first name match as case-insensitive prefixes, the label matches anywhere,
            // and the reservation code must match exactly. Example: "dur" matches the name Durand.
            return string.Format("(me.nom ILIKE '{0}%' OR me.prenom ILIKE '{0}%' OR m.libelle ILIKE '%{0}%' OR CAST(e.code_ent AS TEXT) = '{0}')", Recherche);
        }

        protected override bool Retenir()
        {
            var ligne = new ConteneurReservation();
            object no = vListe.GetCustomData(0), article = vListe.GetCustomData(1), reste = vListe.GetCustomData(2);
            // A null or DBNull value gives 0 here, null for the article and 0 for the quantity.
            ligne.No_Reservation = no == null || no is DBNull ? 0 : Convert.ToInt64(no, CultureInfo.InvariantCulture);
            ligne.No_Article = article == null || article is DBNull ? (long?)null : Convert.ToInt64(article, CultureInfo.InvariantCulture);
            ligne.Qte = reste == null || reste is DBNull ? 0 : Convert.ToInt32(reste, CultureInfo.InvariantCulture);
            object code = vListe.SelectedItem.data[3].donnee;
            ligne.CodeBarre = code == null || code is DBNull ? "" : Convert.ToString(code, CultureInfo.InvariantCulture).Trim();
            // A row without a barcode is refused, and Ret keeps its previous value.
            if (ligne.CodeBarre == "") return false;
            Ret = ligne.CodeBarre;
            // Subscribers are notified before Choisir closes the form with OK.
            OnSelect?.Invoke(this, new SelectionEventArgs(new object[] { ligne }));
            return true;
        }
    }
}
