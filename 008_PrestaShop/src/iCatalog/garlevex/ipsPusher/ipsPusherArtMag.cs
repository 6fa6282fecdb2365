/*
 * Defines the per-store article push. Each article row is joined to the site's criteria
 * publication, the criteria and the model. Only published, non-quarantined items held in the
 * configured stores are kept, and article columns are mapped to pushed field names.
 */
using System.Text;
using System.IO;
using RepCommon;
using LoadResources;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherArtMag : ipsPusher
    {
        protected override void ComputeAdditionalGetDataQueryJoins(StringBuilder StringToComplete, ipsSite Config)
        {
            // The base joins are written first, and the extra joins all hang off alias t.
            base.ComputeAdditionalGetDataQueryJoins(StringToComplete, Config);
            StringToComplete.Append(" LEFT JOIN si_critmod AS sic ON (sic.no_critmod = t.no_critmod) ");
            StringToComplete.Append(" LEFT JOIN critmod AS c ON (c.no_critmod = t.no_critmod) ");
            StringToComplete.Append(" LEFT JOIN modele AS m ON (m.no_modele = c.no_modele) ");
        }

        protected override bool ComputeAdditionalGetDataWhere(StringBuilder StringToComplete, ipsSite Config)
        {
            // A true result from the base means it already wrote a condition, so the AND keeps the
            // clause valid. Returning true reports that this method added one too.
            if (base.ComputeAdditionalGetDataWhere(StringToComplete, Config))
                StringToComplete.Append(" AND ");
            // NoMagasins goes unquoted into IN, so it must already be a comma-separated list of
            // store numbers.
            StringToComplete.AppendFormat("sic.no_si_site = '{0}' AND sic.published > 0 AND c.quarantaine = 0 AND m.quarantaine = 0 AND t.no_magasin IN ({1})", Config.NoSiSite, Config.NoMagasins);
            return true;
        }

        protected override void OnBeforeDataQuery()
        {
            base.OnBeforeDataQuery();
        }

        public ipsPusherArtMag() : base("artmag", "article", "t", 500, "Articles par magasin".PseudoTranslate())
        {
            _Dependencies = new Dependency[]
                {
                    new Dependency("sic", "si_critmod"),
                };

            PerformKeepOnly = false;
            // Stock is pushed as stock minus qrev: for example, stock 10 and qrev 3 push 7. The
            // article number is sent as no_artmag and pva as pvttc.
            _Maps = new ipsPusherMap[]
                {
                    ipsPusherMap.Create("no_artmag", "t.no_article"),
                    ipsPusherMap.Create("t.no_critmod"),
                    ipsPusherMap.Create("t.no_libtaille"),
                    ipsPusherMap.Create("t.no_magasin"),
                    ipsPusherMap.Create("stock", "t.stock - t.qrev"),
                    ipsPusherMap.Create("pvttc","t.pva")
                };
        }
    }
}
