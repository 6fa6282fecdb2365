/*
 * Selects parcels of eligible orders. Each parcel is joined to its order header and that order's
 * member, filtered by the same rule as order headers, and mapped with its order, address and
 * carrier numbers.
 */
using System.IO;
using RepGestionSQL;
using LoadResources;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherColis : ipsPusher
    {
        protected override void ComputeAdditionalGetDataQueryJoins(System.Text.StringBuilder StringToComplete, ipsSite Config)
        {
            base.ComputeAdditionalGetDataQueryJoins(StringToComplete, Config);
            StringToComplete.Append(" LEFT JOIN si_entcdecli AS c ON (c.no_si_entcdecli = t.no_si_entcdecli) ");
            StringToComplete.Append(" LEFT JOIN membre AS m ON (m.no_membre = c.no_membre) ");
        }

        protected override bool ComputeAdditionalGetDataWhere(System.Text.StringBuilder StringToComplete, ipsSite Config)
        {
            if (base.ComputeAdditionalGetDataWhere(StringToComplete, Config))
                StringToComplete.Append(" AND ");
            // Passing aliases c and m applies the order rules to the parcel's own order and
            // member, so a parcel is sent only when its order would be.
            ipsPusherOrder.CompleteAdditionalGetDataWhereForOrder("c", "m", StringToComplete, Config);
            return true;
        }

        protected override void DeleteDetector(System.Text.StringBuilder StringToComplete, ipsSite Config)
        {
            // Requires both the parcel and its order to be free of quarantine.
            StringToComplete.Append("(t.quarantaine = 0 AND c.quarantaine = 0)");
        }

        public ipsPusherColis() : base("colis", "si_colis", "t", 500, "Colis".PseudoTranslate())
        {
            // no_ext_orderhead carries the order header number, the same value the order pusher
            // sends under that name.
            _Maps = new ipsPusherMap[]
                {
                    ipsPusherMap.Create("no_colis", "t.no_si_colis"),
                    ipsPusherMap.Create("no_ext_orderhead" ,"c.no_si_entcdecli"),
                    ipsPusherMap.Create("no_adresse" ,"t.no_adresses"),

                    ipsPusherMap.Create("t.id_colis"),
                    ipsPusherMap.Create("t.date_envoi"),
                    ipsPusherMap.Create("t.date_recu"),

                    ipsPusherMap.Create("no_transporteur", "t.no_si_transporteur"),
                };
        }
    }
}
