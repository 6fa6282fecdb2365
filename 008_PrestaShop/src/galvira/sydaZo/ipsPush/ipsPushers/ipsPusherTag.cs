/*
 * Pushes keywords from the theme table as tags, renaming no_theme and no_groupetheme to no_tag and
 * no_groupetag, with site text from si_theme.
 */
using RepGestionSQL;

namespace sydaZo.GARLEVEX.ipsPushers
{ 
    class ipsPusherTag : ipsPusherSiTable 
    {
        public ipsPusherTag() : base ("tag", "theme", "t", 500, LoadResources.LoadPack.PseudoTranslate("Mots clés"))
        {
            // smart_url falls back to 'tag' plus the theme number when the site value is null or
            // empty, e.g. theme 42 gives tag42.
            _Maps = new[] {
                ipsPusherMap.Create("no_tag", "t.no_theme"),
                ipsPusherMap.Create("no_groupetag", "t.no_groupetheme"),
                ipsPusherMap.Create("libelle", "si.libelle", "t.libelle"),
                ipsPusherMap.Create("smart_url", "CASE WHEN COALESCE(si.smart_url, '') = '' THEN CONCAT('tag', t.no_theme::VARCHAR) ELSE si.smart_url END"),
                ipsPusherMap.Create("si.summary"),
                ipsPusherMap.Create("si.description"),
                ipsPusherMap.Create("si.no_sequencephoto"),
            };
        }

        protected override void OnBeforeDataQuery()
        {
            base.OnBeforeDataQuery();
        }
    }
}
