/*
 * Defines four category pushers that differ only in table number. Each sends id, label, photo
 * sequence, description, smart URL and summary elements, built from the table aliased t and from
 * columns under alias si, in batches of up to 50.
 */
using RepCommon;
using RepGestionSQL;
using TemplateObjet;

namespace sydaZo.GARLEVEX.ipsPushers {
    internal class ipsPusherCategorie1 : ipsPusherSiTable {
        public ipsPusherCategorie1() : base("categorie1", "categorie1", "t", 50, LoadResources.LoadPack.PseudoTranslate("Catégories n°1")) {
            // The first map, t.no_categorie1, is the merge key and the id reported back. libelle
            // prefers si.libelle and falls back to t.libelle when that is NULL or empty. The
            // COALESCE on smart_url turns a missing value into an empty element instead of
            // "(DBNULL)".
            this._Maps = new ipsPusherMap[] {
                ipsPusherMap.Create("t.no_categorie1"),
                ipsPusherMap.Create("libelle", "si.libelle", "t.libelle"),
                ipsPusherMap.Create("si.no_sequencephoto"),
                ipsPusherMap.Create("si.description"),
                ipsPusherMap.Create("smart_url", "COALESCE(si.smart_url, '')"),
                ipsPusherMap.Create("si.summary"),
            };
        }
    }
    /// <summary>
    /// Same layout as ipsPusherCategorie1, applied to categorie2; categorie3 and categorie4 below
    /// follow the same pattern.
    /// </summary>
    internal class ipsPusherCategorie2 : ipsPusherSiTable {
        public ipsPusherCategorie2() : base("categorie2", "categorie2", "t", 50, LoadResources.LoadPack.PseudoTranslate("Catégories n°2")) {
            this._Maps = new ipsPusherMap[] {
                ipsPusherMap.Create("t.no_categorie2"),
                ipsPusherMap.Create("libelle", "si.libelle", "t.libelle"),
                ipsPusherMap.Create("si.no_sequencephoto"),
                ipsPusherMap.Create("si.description"),
                ipsPusherMap.Create("smart_url", "COALESCE(si.smart_url, '')"),
                ipsPusherMap.Create("si.summary"),
            };
        }
    }
    internal class ipsPusherCategorie3 : ipsPusherSiTable {
        public ipsPusherCategorie3() : base("categorie3", "categorie3", "t", 50, LoadResources.LoadPack.PseudoTranslate("Catégories n°3")) {
            this._Maps = new ipsPusherMap[] {
                ipsPusherMap.Create("t.no_categorie3"),
                ipsPusherMap.Create("libelle", "si.libelle", "t.libelle"),
                ipsPusherMap.Create("si.no_sequencephoto"),
                ipsPusherMap.Create("si.description"),
                ipsPusherMap.Create("smart_url", "COALESCE(si.smart_url, '')"),
                ipsPusherMap.Create("si.summary"),
            };
        }
    }
    internal class ipsPusherCategorie4 : ipsPusherSiTable {
        public ipsPusherCategorie4() : base("categorie4", "categorie4", "t", 50, LoadResources.LoadPack.PseudoTranslate("Catégories n°4")) {
            this._Maps = new ipsPusherMap[] {
                ipsPusherMap.Create("t.no_categorie4"),
                ipsPusherMap.Create("libelle", "si.libelle", "t.libelle"),
                ipsPusherMap.Create("si.no_sequencephoto"),
                ipsPusherMap.Create("si.description"),
                ipsPusherMap.Create("smart_url", "COALESCE(si.smart_url, '')"),
                ipsPusherMap.Create("si.summary"),
            };
        }
    }
}
