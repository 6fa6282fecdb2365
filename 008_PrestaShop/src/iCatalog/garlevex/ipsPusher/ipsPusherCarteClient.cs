/*
 * Selects loyalty cards for the configured store. Each card is joined to its member, store link,
 * card code, card type and EAN code row, then mapped to pushed fields, with the discount sent as a
 * fraction.
 */
using System.Text;
using System.IO;
using RepCommon;
using RepCommon.Tools;
using RepGestionSQL;
using torbeZo;
using LoadResources;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherCarteClient : ipsPusher
    {
        protected override void ComputeAdditionalGetDataQueryJoins(StringBuilder StringToComplete, ipsSite Config)
        {
            base.ComputeAdditionalGetDataQueryJoins(StringToComplete, Config);
            StringToComplete.Append(" LEFT JOIN membre AS m ON (m.no_membre = t.no_membre) ");
            StringToComplete.Append(" LEFT JOIN cartemagasin AS cm ON (cm.no_typecarte = t.no_typecarte) ");
            StringToComplete.Append(" LEFT JOIN codecarte AS cc ON (cc.no_carte = t.no_carte) ");
            StringToComplete.Append(" LEFT JOIN typecarte AS tc ON (tc.no_typecarte = t.no_typecarte) ");
            // The EAN is reached through codecarte, so a card with no codecarte row gets a null
            // code.
            StringToComplete.Append(" LEFT JOIN code AS ean ON (ean.no_code = cc.no_code) ");
        }

        protected override bool ComputeAdditionalGetDataWhere(StringBuilder StringToComplete, ipsSite Config)
        {
            if (base.ComputeAdditionalGetDataWhere(StringToComplete, Config))
                StringToComplete.Append(" AND ");
            // Besides the store match, the member needs a non-empty mail, and the card type must
            // not be quarantined. A NULL mail also fails, since comparing NULL with '' is never
            // true in SQL.
            StringToComplete.AppendFormat("(cm.no_magasin = {0} AND m.mail <> '' AND tc.quarantaine = 0)", Config.NoMagasin);
            return true;
        }

        protected override void DeleteDetector(StringBuilder StringToComplete, ipsSite Config)
        {
            StringToComplete.Append("(t.quarantaine = 0)");
        }

        public ipsPusherCarteClient() : base("carte_fidelite", "carte", "t", 100, "Cartes de fidélité".PseudoTranslate())
        {
            // p_remise divides by 100.0 so the division is not done on integers: a p_rem of 15
            // pushes 0.15 rather than 0.
            _Maps = new ipsPusherMap[]
                {
                    ipsPusherMap.Create("no_carte_fidelite", "t.no_carte"),
                    ipsPusherMap.Create("no_client", "t.no_membre"),
                    ipsPusherMap.Create("no_type_carte_fidelite" ,"t.no_typecarte"),
                    ipsPusherMap.Create("date_validite", "t.date_validite"),
                    ipsPusherMap.Create("date_passage", "t.date_passage"),
                    ipsPusherMap.Create("total_passage", "t.total_passage"),
                    ipsPusherMap.Create("total_article", "t.total_article"),
                    ipsPusherMap.Create("p_remise", "t.p_rem / 100.0"),
                    ipsPusherMap.Create("code", "ean.code")
                };
        }
    }
}
