/*
 * Selects vouchers to push. Each bon row is joined to its code and member, filtered on member
 * mail, value and voucher type, and mapped to pushed fields. A separate condition is handed to the
 * base for delete detection.
 */
using System.IO;
using System.Text;
using RepCommon;
using LoadResources;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherBon : ipsPusher
    {
		protected override void ComputeAdditionalGetDataQueryJoins(System.Text.StringBuilder StringToComplete, ipsSite Config)
		{
			base.ComputeAdditionalGetDataQueryJoins(StringToComplete, Config);
			StringToComplete.Append(" LEFT JOIN code AS c ON (c.no_code = t.no_code) ");
            StringToComplete.Append(" LEFT JOIN membre AS m ON (m.no_membre = t.no_membre) ");
		}

        protected override bool ComputeAdditionalGetDataWhere(System.Text.StringBuilder StringToComplete, ipsSite Config)
        {
            if (base.ComputeAdditionalGetDataWhere(StringToComplete, Config))
                StringToComplete.Append(" AND ");
			// A voucher passes if it has no member, or a member with a non-empty mail. It also
			// needs a positive amount in the configured currency or a positive percentage: an
			// amount of 20 in another currency with a null percentage is excluded. Its type must
			// be 2, 1 or 0, formatted by GenerationIN.
			StringToComplete.AppendFormat("(m.mail <> '' OR t.no_membre IS NULL) AND ((t.montant > 0 AND t.no_monnaies = {0}) OR (t.pourcentage IS NOT NULL AND t.pourcentage > 0)) AND t.type_bon IN ({1})", Config.NoMonnaie, StringSQL.GenerationIN(new int[] { 2, 1, 0 }));
            return true;
        }

		protected override void DeleteDetector(StringBuilder StringToComplete, ipsSite Config)
		{
			// Passes only vouchers that are not quarantined, have n_retour below 1, and have a
			// validity date that is null or not yet past.
			StringToComplete.Append("(t.quarantaine = 0 AND t.n_retour < 1 AND (t.date_validite IS NULL OR t.date_validite >= CURRENT_DATE))");
		}

        public ipsPusherBon()
            : base("bon", "bon", "t", 500, "Bons d'avoirs, achats, cadeaux".PseudoTranslate())
        {
            // The member number is sent as no_client, and the joined code table supplies the
            // voucher code.
            _Maps = new ipsPusherMap[]
                {
                    ipsPusherMap.Create("t.no_bon"),
                    ipsPusherMap.Create("c.code"),
                    ipsPusherMap.Create("no_client" ,"t.no_membre"),
                    ipsPusherMap.Create("t.date_emis"),
                    ipsPusherMap.Create("t.montant"),
                    ipsPusherMap.Create("t.pourcentage"),
                    ipsPusherMap.Create("t.type_bon"),
                    ipsPusherMap.Create("t.libelle"),
                    ipsPusherMap.Create("t.flag"),
                    ipsPusherMap.Create("t.date_validite"),
                };
        }

    }
}
