/*
 * Builds an article search window (table article joined to critmod, modele and libtaille) for one
 * shop. The constructor chooses the columns from its flags and sets the fixed filter on the shop
 * and quarantine. Condition adds a filter from the typed text, and Retenir returns the barcode of
 * the chosen row in Ret.
 */
using System;
using System.Drawing;
using System.Globalization;
using LoadResources;
using RepCommon;

namespace GestionVteBis
{
    /// <summary>
    /// Aide aux articles (F7 de la vente) : les tailles des modèles cherchés par code, libellé ou code barres, avec leur code barres,
    /// leur prix et leur stock dans le magasin de la vente ; avec ListeDesMagasin, le stock des autres magasins ; avec LigneCommande,
    /// ce qui est commandé aux fournisseurs (et la date de la première livraison attendue avec LigneDateCommande) ; avec LigneVente, les
    /// quantités vendues. Ret rend le code barres choisi, que la vente ajoute à sa saisie.
    /// </summary>
    public class AideArticle : FenetreListe
    {
        /// <summary>Le code barres choisi.</summary>
        public string Ret = "";

        /// <summary>
        /// The shop number, kept for Condition, which builds its own subquery on article.
        /// </summary>
        private long _magasin;

        public AideArticle(bool ListeDesMagasin, bool LigneCommande, bool LigneDateCommande, bool LigneVente, DateTime DateVente, string No_Monnaies, string No_Magasin)
        {
            Text = LoadPack.Translate("Recherche d'un article");
            long magasin;
            // A number that doesn't parse becomes 0, so the list filters on a.no_magasin = 0.
            if (!long.TryParse(No_Magasin, NumberStyles.Integer, CultureInfo.InvariantCulture, out magasin)) magasin = 0;
            _magasin = magasin;
            // Shows the smallest trimmed barcode of the variant and size that isn't in quarantine.
            // The same expression is the reference field, so the shown code is the one Retenir
            // returns.
            Colonne("Code barres", "(SELECT MIN(TRIM(co.code)) FROM critcode AS cc JOIN code AS co ON (co.no_code = cc.no_code) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille AND co.quarantaine = 0)", 110, ColumnCasing.RIEN);
            Colonne("Modèle", "m.code_modele", 80, ColumnCasing.MAJUSCULES);
            Colonne("Libellé", "m.libelle", 180, ColumnCasing.MAJUSCULES_et_minuscules);
            Colonne("Déclinaison", "c.libelle", 100, ColumnCasing.MAJUSCULES_et_minuscules);
            Colonne("Taille", "t.libelle", 50, ColumnCasing.MAJUSCULES);
            Colonne("Prix", "a.pva", 60, ColumnCasing.Number, ContentAlignment.MiddleRight);
            Colonne("Stock", "a.stock", 50, ColumnCasing.Integer, ContentAlignment.MiddleRight);
            // Adds up the stock of the same variant and size in every other shop. COALESCE gives 0
            // when no other shop has the article.
            if (ListeDesMagasin)
                Colonne("Autres magasins", "(SELECT COALESCE(SUM(ao.stock), 0) FROM article AS ao WHERE ao.no_critmod = a.no_critmod AND ao.no_libtaille = a.no_libtaille AND ao.no_magasin <> a.no_magasin AND ao.quarantaine = 0)", 90, ColumnCasing.Integer, ContentAlignment.MiddleRight);
            if (LigneCommande)
                Colonne("Commandé", "a.cde", 70, ColumnCasing.Integer, ContentAlignment.MiddleRight);
            // The earliest date of an order header with maj = 2, on or after the sale date, that
            // still has units to come. With qt_cde 10, qt_liv 6 and qt_ann 4, the remainder is 0,
            // so that order is left out.
            if (LigneDateCommande)
                Colonne("Livraison", string.Format(CultureInfo.InvariantCulture, "(SELECT MIN(e.date_ent) FROM detcde AS d JOIN ligcde AS l ON (l.no_ligcde = d.no_ligcde) JOIN entcde AS e ON (e.no_entcde = l.no_entcde) " +
                    "WHERE d.no_article = a.no_article AND d.quarantaine = 0 AND e.quarantaine = 0 AND e.maj = 2 AND d.qt_cde - d.qt_liv - d.qt_ann > 0 AND e.date_ent >= '{0}')",
                    StringSQL.FormatSQLDate(DateVente)), 80, ColumnCasing.Standard);
            if (LigneVente)
                Colonne("Vendu", "a.qvt", 50, ColumnCasing.Integer, ContentAlignment.MiddleRight);
            // The LEFT JOIN keeps articles that have no size, with the size shown blank.
            vListe.SqlAddTable = "article AS a JOIN critmod AS c ON (c.no_critmod = a.no_critmod) JOIN modele AS m ON (m.no_modele = c.no_modele) " +
                "LEFT JOIN libtaille AS t ON (t.no_libtaille = a.no_libtaille)";
            vListe.SqlChampDeReference = "(SELECT MIN(TRIM(co.code)) FROM critcode AS cc JOIN code AS co ON (co.no_code = cc.no_code) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille AND co.quarantaine = 0)";
            vListe.SQLLien = string.Format(CultureInfo.InvariantCulture, "a.no_magasin = {0} AND a.quarantaine = 0 AND m.quarantaine = 0 AND c.quarantaine = 0", magasin);
            vListe.SqlAddOrder = "m.code_modele, c.libelle, t.ordre";
        }

        protected override string Condition(string Recherche)
        {
            // With no text, the list holds at most 200 articles of the shop that are in stock. The
            // most recently sold come first, and never-sold ones (NULL date) come last.
            if (Recherche.Length == 0) return string.Format(CultureInfo.InvariantCulture, "a.no_article IN (SELECT no_article FROM article WHERE stock > 0 AND no_magasin = {0} ORDER BY derniere_date_vte DESC NULLS LAST LIMIT 200)", _magasin);
            // Matches when the model code starts with the text, when the model or variant label
            // contains it (ILIKE ignores case), or when a barcode equals it exactly. Single quotes
            // are doubled so the text stays inside the SQL string.
            return string.Format("(m.code_modele ILIKE '{0}%' OR m.libelle ILIKE '%{0}%' OR c.libelle ILIKE '%{0}%' OR EXISTS (SELECT 1 FROM critcode AS cc JOIN code AS co ON (co.no_code = cc.no_code) " +
                "WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille AND co.code = '{0}'))", Recherche.Replace("'", "''"));
        }

        protected override bool Retenir()
        {
            // A row with no barcode outside quarantine gives an empty Ret, and then Retenir
            // returns false.
            Ret = Convert.ToString(vListe.ChampDeReference, CultureInfo.InvariantCulture) ?? "";
            return Ret != "";
        }
    }
}
