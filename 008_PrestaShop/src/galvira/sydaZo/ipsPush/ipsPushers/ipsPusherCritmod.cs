/*
 * Pushes product variants from the critmod table, joined with the per-site si_critmod row, the
 * four niveau label tables and the modele row. A row counts as active only while neither the model
 * nor the variant is quarantined and its site row is published. The pushed flags merge the site
 * flags with one bit derived from the model's flag.
 */
using System.Linq;
using System.Text;
using RepGestionSQL;
using System.Web;
using TemplateObjet;
using sydaZo.Parametrage.PaymentsConfig;
using TemplateObjet.ParamsControl;
using NetworkLayer;
using System.Windows.Forms;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherCritmod : ipsPusherSiTable 
    {
        public ipsPusherCritmod() : base("critmod", "critmod", "t", 100, LoadResources.LoadPack.PseudoTranslate("Déclinaisons des produits"))
        {
            // libelle lists several source expressions, the last one built from the four niveau
            // labels with ADDSTR. The flags field ORs 1 into si.flags when m.flag & 15 equals 2,
            // e.g. m.flag 18 gives 18 & 15 = 2, so the bit is added.
            _Maps = new[] {
                ipsPusherMap.Create("t.no_critmod"),
                ipsPusherMap.Create("t.no_modele"),
                ipsPusherMap.Create("t.no_collection"),
                ipsPusherMap.Create("t.no_sequencephoto"),
                ipsPusherMap.Create("t.no_niveau1"),
                ipsPusherMap.Create("t.no_niveau2"),
                ipsPusherMap.Create("t.no_niveau3"),
                ipsPusherMap.Create("t.no_niveau4"),
                ipsPusherMap.Create("si.summary"),
                ipsPusherMap.Create("libelle", "si.libelle", "t.libelle", "ADDSTR(niveau1.libelle, ' ', ADDSTR(niveau2.libelle, ' ', ADDSTR(niveau3.libelle, ' ', niveau4.libelle)))"),
                ipsPusherMap.Create("si.description"),
                ipsPusherMap.Create("si.date_first_publish"),
                ipsPusherMap.Create("si.new_until"),
                ipsPusherMap.Create("flags", string.Format("si.flags | CASE WHEN (m.flag & {0} = {1}) THEN 1 ELSE 0 END", 15, 2))
            };
        }

        protected override void DeleteDetector(StringBuilder StringToComplete, ipsSite Config)
        {
            // Uses aliases m and si, which the joins below provide; both quarantaine columns must
            // be 0 and si.published above 0.
            StringToComplete.Append("(m.quarantaine = 0 AND t.quarantaine = 0 AND si.published > 0)");
        }

        protected override void ComputeAdditionalGetDataQueryJoins(StringBuilder StringToComplete, ipsSite Config)
        {
            // The base join to si_critmod comes first; the niveau joins and the modele join under
            // alias m follow it, and DeleteDetector and the flags map rely on m.
            base.ComputeAdditionalGetDataQueryJoins(StringToComplete, Config);
            StringToComplete.Append(" LEFT JOIN niveau1 USING (no_niveau1)" + 
                                    " LEFT JOIN niveau2 USING (no_niveau2)" + 
                                    " LEFT JOIN niveau3 USING (no_niveau3)" + 
                                    " LEFT JOIN niveau4 USING (no_niveau4)" + 
                                    " LEFT JOIN modele m USING (no_modele)");
        }

        protected override void OnBeforeDataQuery()
        {
            base.OnBeforeDataQuery();
        }
    }
}
