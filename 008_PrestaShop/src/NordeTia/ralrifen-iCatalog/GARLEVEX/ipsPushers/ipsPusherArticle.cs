/*
 * Pushes article rows, one per article number, with stock, price, reservation and barcode figures
 * computed in one grouped query that replaces the base query. The SELECT starts with the revision
 * columns and a constant true presence flag. It then has eight columns whose order must match
 * _Maps, because CompletePushMessage reads them by position and uses the maps only for element
 * names. The revision time is the latest change among the article and its si_critmod, critmod and
 * modele rows, so a change to any of these re-sends the article.
 */
using System;
using System.Linq;
using System.Text;
using RepCommon;
using RepGestionSQL;
using TemplateObjet;

namespace sydaZo.GARLEVEX.ipsPushers {
    internal class ipsPusherArticle : ipsPusher {
        /// <summary>
        /// Grouping by artc.no_article collapses the art self-join, which yields one row per store.
        /// The revision columns are therefore wrapped in MAX, and the presence flag is a literal
        /// true.
        /// </summary>
        public override string ComputeGetDataQuery(ipsSite Config, IPSIOQueryType TypeQuery) {
            var SB = new StringBuilder();
            SB.Append("SELECT ");
            SB.Append(this.GetRevField("artc", "no_article", "MAX"));
            SB.Append("true");
            SB.Append(", artc.no_critmod, artc.no_libtaille, ");
            // stock_imm and stock_diff sum art.stock over the stores listed in the two Config
            // store lists. The lists are inserted as raw SQL text.
            SB.Append("SUM(CASE WHEN art.no_magasin IN (");
            SB.Append(Config.NoMagasinsStockImm);
            SB.Append(") THEN art.stock ELSE 0 END) AS stock_imm, ");
            SB.Append("SUM(CASE WHEN art.no_magasin IN (");
            SB.Append(Config.NoMagasinsStockDiff);
            SB.Append(") THEN art.stock ELSE 0 END) AS stock_diff, ");
            // pvuttc takes the price from the Config.NoMagasin store's own row. When that is NULL,
            // it uses the lowest price among the NoMagasinsPV stores.
            SB.Append("COALESCE(");
                SB.AppendFormat("(SELECT prix1.pva FROM article AS prix1 WHERE prix1.no_magasin = '{0}' AND prix1.no_critmod = artc.no_critmod AND prix1.no_libtaille = artc.no_libtaille)", Config.NoMagasin);
                SB.Append(", ");
                SB.AppendFormat("(SELECT MIN(prix2.pva) FROM article AS prix2 WHERE prix2.no_magasin IN ({0}) AND prix2.no_critmod = artc.no_critmod AND prix2.no_libtaille = artc.no_libtaille)", Config.NoMagasinsPV);
            SB.Append(") AS pvuttc, ");
            // stock_resa sums the open quantities (ordered minus shipped minus cancelled) from the
            // resa subquery, and is 0 when there are none.
            SB.Append("COALESCE(SUM(resa.qte), 0) AS stock_resa,");
            // ean13 and ean_polaris take the smallest trimmed code of type 1 and of type 0
            // respectively.
            SB.Append("(SELECT MIN(TRIM(_ean.code))::varchar FROM critcode AS _cc LEFT JOIN code AS _ean ON (_ean.no_code = _cc.no_code) WHERE _ean.type = 1 AND _cc.no_critmod = artc.no_critmod AND _cc.no_libtaille = artc.no_libtaille) AS ean13,");
            SB.Append("(SELECT MIN(TRIM(_ean.code))::varchar FROM critcode AS _cc LEFT JOIN code AS _ean ON (_ean.no_code = _cc.no_code) WHERE _ean.type = 0 AND _cc.no_critmod = artc.no_critmod AND _cc.no_libtaille = artc.no_libtaille) AS ean_polaris");
            SB.Append(" FROM article AS artc ");
            SB.Append(" LEFT JOIN article AS art ON (art.no_critmod = artc.no_critmod AND art.no_libtaille = artc.no_libtaille)");
            SB.Append(" LEFT JOIN si_critmod AS sic ON (sic.no_critmod = artc.no_critmod AND sic.no_si_site = " + Config.NoSiSite + ")");
            SB.Append(" LEFT JOIN critmod AS c ON (c.no_critmod = artc.no_critmod)");
            SB.Append(" LEFT JOIN modele AS m ON (m.no_modele = c.no_modele)");
            SB.Append(" LEFT JOIN ");
            // Reservations count order lines in either stock store list with typecommande 1 or 2,
            // or typecommande 0 from another site. The order's etat must not be 40, and it must
            // have no cancellation date on or before today.
            SB.Append("(SELECT no_article, SUM(qte_cde - qte_exp - qte_annul) AS qte FROM si_detcdecli LEFT JOIN si_ligcdecli USING (no_si_ligcdecli) LEFT JOIN si_entcdecli AS le USING (no_si_entcdecli) ");
            SB.Append("WHERE (le.no_magasin IN (");
                SB.Append(Config.NoMagasinsStockImm);
                SB.Append(") OR le.no_magasin IN (");
                SB.Append(Config.NoMagasinsStockDiff);
                SB.Append(")) AND (le.typecommande IN (1, 2) OR (le.typecommande = 0 AND le.no_si_site <> " + Config.NoSiSite + ")) AND le.etat <> 40 AND (le.date_annulation IS NULL OR le.date_annulation > CURRENT_DATE) GROUP BY no_article) ");
                SB.Append("AS resa ON (resa.no_article = art.no_article) ");
            // Eligibility requires that none of art, artc, modele or critmod is in quarantine,
            // that the article is published on this site, and that the same price COALESCE is
            // above zero. Articles filtered out here are reported as missing by
            // CompletePushMessageWithIds.
            SB.Append("WHERE ");
                SB.Append("art.quarantaine = 0 AND ");
                SB.Append("artc.quarantaine = 0 AND ");
                SB.Append("m.quarantaine = 0 AND ");
                SB.Append("c.quarantaine = 0 AND ");
                SB.Append("sic.published > 0 ");
                SB.AppendFormat("AND COALESCE((SELECT prix1.pva FROM article AS prix1 WHERE prix1.no_magasin = '{0}' AND prix1.no_critmod = artc.no_critmod AND prix1.no_libtaille = artc.no_libtaille), (SELECT MIN(prix2.pva) FROM article AS prix2 WHERE prix2.no_magasin IN ({1}) AND prix2.no_critmod = art.no_critmod AND prix2.no_libtaille = art.no_libtaille)) > 0", Config.NoMagasin, Config.NoMagasinsPV);
            // The REV filter is applied per joined row before grouping, so it carries no
            // aggregate. The ORDER BY wraps both terms in MAX, as the GROUP BY requires.
            switch (TypeQuery) {
                case IPSIOQueryType.ID:
                    SB.Append(" AND artc.no_article IN ");
                    SB.Append("({0}) ");
                    SB.Append("GROUP BY artc.no_article, artc.no_critmod, artc.no_libtaille ");
                    break;
                case IPSIOQueryType.REV:
                    SB.Append(" AND ");
                    SB.Append(this.GetTLastModif("artc", "no_article"));
                    SB.Append(" ");
                    SB.Append("GROUP BY artc.no_article, artc.no_critmod, artc.no_libtaille ");
                    SB.Append(this.GetOrderBy("artc", "no_article", "MAX"));
                    SB.Append(" LIMIT ");
                    SB.Append(this.LimitTip);
                    break;
                default:
                    throw new ArgumentException();
            }
            return SB.ToString();
        }

        /// <summary>
        /// A trashed article would keep its no_critmod and no_libtaille elements. Because the
        /// presence flag is always true here, no row is trashed.
        /// </summary>
        protected override int GetPKNb() {
            return 2;
        }

        protected override void OnBeforeDataQuery() {
            base.OnBeforeDataQuery();
        }

        /// <summary>
        /// Batches hold up to 500 rows. The dependency aliases must match the sic, c and m join
        /// aliases, because the revision expressions reference alias.t_lastmodif. The "art." prefix
        /// is stripped from element names, and the pv_normal element carries the pvuttc column.
        /// </summary>
        public ipsPusherArticle() : base("article", "article", "art", 500, LoadResources.LoadPack.PseudoTranslate("Articles")) {
            this._Dependencies = new Dependency[] {
                new Dependency("sic", "no_critmod"),
                new Dependency("c", "no_critmod"),
                new Dependency("m", "no_modele")
            };
            this.PerformKeepOnly = false;
            this._Maps = new ipsPusherMap[] {
                ipsPusherMap.Create("art.no_critmod"),
                ipsPusherMap.Create("art.no_libtaille"),
                ipsPusherMap.Create("stock_imm"),
                ipsPusherMap.Create("stock_diff"),
                ipsPusherMap.Create("pv_normal", "pvuttc"),
                ipsPusherMap.Create("stock_resa"),
                ipsPusherMap.Create("ean13"),
                ipsPusherMap.Create("ean_polaris"),
            };
        }
    }
}
