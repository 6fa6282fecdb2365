/*
 * Pushes photo records from the photo table, with number, md5, size and data columns; its limit is
 * 1, the smallest of these pushers.
 */
using RepGestionSQL;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherPhoto : ipsPusher 
    {
        public ipsPusherPhoto() : base("photo", "photo", "t", 1, LoadResources.LoadPack.PseudoTranslate("Photos des produits"))
        {
            _Maps = new[] {
                ipsPusherMap.Create("t.no_photo"),
                ipsPusherMap.Create("t.md5"),
                ipsPusherMap.Create("t.size"),
                ipsPusherMap.Create("t.data"),
            };
        }
    }
}
