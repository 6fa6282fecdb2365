/*
 * Selects payments of eligible orders. Each payment is joined to its order header and member for
 * the shared order rule, to the payment mode for its type, and to any voucher and its code. It is
 * then mapped with amount, date, type and a transaction id.
 */
using System.IO;
using LoadResources;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherReglement : ipsPusher
    {
        protected override void ComputeAdditionalGetDataQueryJoins(System.Text.StringBuilder StringToComplete, ipsSite Config)
        {
            base.ComputeAdditionalGetDataQueryJoins(StringToComplete, Config);
            StringToComplete.Append(" LEFT JOIN si_entcdecli AS c ON (c.no_si_entcdecli = t.no_si_entcdecli) ");
            StringToComplete.Append(" LEFT JOIN membre AS m ON (m.no_membre = c.no_membre) ");
            // r supplies type_reg, while b and cd are used only to build transaction_id.
            StringToComplete.Append(" LEFT JOIN reglement AS r ON (r.no_reglement = t.no_reglement) ");
            StringToComplete.Append(" LEFT JOIN bon AS b ON (b.no_bon = t.no_bon) ");
            StringToComplete.Append(" LEFT JOIN code AS cd ON (cd.no_code = b.no_code) ");
        }

        protected override bool ComputeAdditionalGetDataWhere(System.Text.StringBuilder StringToComplete, ipsSite Config)
        {
            if (base.ComputeAdditionalGetDataWhere(StringToComplete, Config))
                StringToComplete.Append(" AND ");
            ipsPusherOrder.CompleteAdditionalGetDataWhereForOrder("c", "m", StringToComplete, Config);
            return true;
        }

        protected override void DeleteDetector(System.Text.StringBuilder StringToComplete, ipsSite Config)
        {
            StringToComplete.Append("(t.quarantaine = 0)");
        }

        public ipsPusherReglement() : base("reglement", "si_modreg", "t", 500, "Règlements".PseudoTranslate())
        {
            // transaction_id is the voucher code when no_bon is set, or an empty string if that
            // voucher has no code row. Otherwise it is transacid, so a payment with no voucher
            // sends its transacid unchanged.
            _Maps = new ipsPusherMap[]
                {
                    ipsPusherMap.Create("no_reglement", "t.no_si_modreg"),
                    ipsPusherMap.Create("no_ext_orderhead", "t.no_si_entcdecli"),
                    ipsPusherMap.Create("amount", "t.rg"),
                    ipsPusherMap.Create("t.date_reg"),
                    ipsPusherMap.Create("type_reg", "r.type_reg"),                    
                    ipsPusherMap.Create("transaction_id", "CASE WHEN t.no_bon IS NOT NULL THEN COALESCE(cd.code, '') ELSE t.transacid END"),
                };
        }
    }
}
