/*
 * Pushes collection rows, up to 100 per batch, each carrying its number and label, with
 * t.no_collection as the merge key.
 */
using RepCommon;
using RepGestionSQL;
using TemplateObjet;

namespace sydaZo.GARLEVEX.ipsPushers {
    internal class ipsPusherCollection : ipsPusher {
        public ipsPusherCollection() : base("collection", "collection", "t", 100, LoadResources.LoadPack.PseudoTranslate("Collections")) {
            this._Maps = new ipsPusherMap[] {
                ipsPusherMap.Create("t.no_collection"),
                ipsPusherMap.Create("t.libelle"),
            };
        }
    }
}
