/*
 * Pushes product models from the modele table with the site row, a tax rate and the model's tag
 * list. Besides the si_modele join from ipsPusherSiTable, it joins the tax of the model's tax
 * group for the site's country and the rate valid today. tva_taux1 is therefore that rate, or 0
 * when none matches.
 */
using System.Linq;
using System.Text;
using RepGestionSQL;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherModele : ipsPusherSiTable 
    {
        public ipsPusherModele() : base("modele", "modele", "t", 100, LoadResources.LoadPack.PseudoTranslate("Modèles"))
        {
            // tags is the array of theme numbers linked to the model in thememodele, cast to text.
            _Maps = new[] {
                ipsPusherMap.Create("t.no_modele"),
                ipsPusherMap.Create("t.no_sous_famille"),
                ipsPusherMap.Create("t.no_marque"),
                ipsPusherMap.Create("t.no_categorie1"),
                ipsPusherMap.Create("t.no_categorie2"),
                ipsPusherMap.Create("t.no_categorie3"),
                ipsPusherMap.Create("t.no_categorie4"),
                ipsPusherMap.Create("t.encombrement"),
                ipsPusherMap.Create("si.summary"),
                ipsPusherMap.Create("t.code_modele"),
                ipsPusherMap.Create("libelle", "si.libelle", "t.libelle", "t.code_modele"),
                ipsPusherMap.Create("si.description"),
                ipsPusherMap.Create("si.home_rating"),
                ipsPusherMap.Create("tva_taux1", "COALESCE(tt.taux, 0)"),
                ipsPusherMap.Create("tags", "(SELECT ARRAY_ACCUM(tm.no_theme) :: text FROM thememodele AS tm WHERE tm.no_modele = t.no_modele)"),
                ipsPusherMap.Create("t.ecotaxeht"),
            };
        }
        protected override void ComputeAdditionalGetDataQueryJoins(StringBuilder StringToComplete, ipsSite Config)
        {
            base.ComputeAdditionalGetDataQueryJoins(StringToComplete, Config);
            // Only a non-quarantined tax for Config.NoPays matches; without one, tax and tt stay
            // null.
            StringToComplete.AppendFormat(" LEFT JOIN taxe AS tax ON (tax.no_groupe_taxe = t.no_groupe_taxe AND tax.quarantaine = 0 AND tax.no_pays = {0})", Config.NoPays);
            // Picks non-quarantined rates whose date_debut to date_fin span contains today; each
            // matching rate joins as its own row.
            StringToComplete.Append(" LEFT JOIN tauxtaxe AS tt ON (tt.no_taxe = tax.no_taxe AND CURRENT_DATE BETWEEN date_debut AND date_fin AND tt.quarantaine = 0)");
        }
    }
}
