/*
 * Pushes customer addresses as XML rows produced by one UNION query. The first half returns
 * addresses owned directly by a member with a non-empty e-mail, with isdefault false. The second
 * half returns, for each member with an e-mail, the address attached to the member's client family
 * when no member owns it, with that member as no_client and isdefault true. Both halves build
 * their columns from the same _Maps in the same order, so the UNION lines up, and in incremental
 * mode one ORDER BY and LIMIT apply to the combined result.
 */
using System;
using System.Text;
using System.Web;
using TemplateObjet;
using RepCommon;
using RepGestionSQL;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherAdresse : ipsPusher
    {
        public ipsPusherAdresse() : 
            base(
                "adresse",
                "adresses",
                "t",
                100,
                LoadResources.LoadPack.PseudoTranslate("Adresses")
                )
        {
            // no_client and isdefault are mapped here, but ComputeGetDataQuery swaps both for its
            // own expressions in each half of the UNION.
            this._Maps =
                new ipsPusherMap[] {
                        ipsPusherMap.Create(
                            "no_adresse",
                            "t.no_adresses"
                            ),
                        ipsPusherMap.Create(
                            "no_client",
                            "t.no_membre"
                            ),
                        ipsPusherMap.Create(
                            "isdefault",
                            "false"
                            ),
                        ipsPusherMap.Create(
                            "t.libelle"
                            ),
                        ipsPusherMap.Create(
                            "nom",
                            "t.raisonsociale"
                            ),
                        ipsPusherMap.Create(
                            "t.adresse1"
                            ),
                        ipsPusherMap.Create(
                            "t.adresse2"
                            ),
                        ipsPusherMap.Create(
                            "t.adresse3"
                            ),
                        ipsPusherMap.Create(
                            "cp",
                            "t.code_postal"
                            ),
                        ipsPusherMap.Create(
                            "t.ville"
                            ),
                        ipsPusherMap.Create(
                            "t.tel1"
                            ),
                        ipsPusherMap.Create(
                            "t.no_pays"
                            ),
                        ipsPusherMap.Create(
                            "t.quarantaine"
                            ),
                        };
        }


        public override string ComputeGetDataQuery(ipsSite Config, IPSIOQueryType TypeQuery)
        {
            StringBuilder Query1 = new StringBuilder();

            // Adresses dont le client a un numéro de client
            Query1.Append("SELECT ");
            // sort_t and sort_a lead each half so the final ORDER BY can sort the union by
            // modification time, then by address number.
            Query1.Append("t.t_lastmodif AS sort_t, t.no_adresses AS sort_a, ");
            // Each row carries a constant true as del; this query has no deletion test of its own.
            Query1.Append("true as del");

            foreach (ipsPusherMap Map in _Maps)
            {
                Query1.Append(", ");
                // Map columns are emitted in _Maps order; only no_client and isdefault are
                // replaced, here by the owning member and a literal false.
                if (Map.IPSName == "no_client")
                    Query1.Append("t.no_membre");
                else if (Map.IPSName == "isdefault")
                    Query1.Append("false AS isd");
                else
                    Map.CompleteStringBuilder(Query1);
            }

            Query1.Append(" FROM adresses AS t LEFT JOIN membre AS m ON (m.no_membre = t.no_membre) ");
            // Only members with a non-empty mail qualify, the same filter the client pusher
            // applies, so addresses follow the clients that are pushed.
            Query1.Append(" WHERE m.no_membre IS NOT NULL AND m.mail <> '' AND ");

            switch (TypeQuery)
            {
                // {0} is left in the text for the caller's address IDs; the same placeholder
                // appears in the second half, so one ID can match an owned address or a family
                // address shared by several members, one row per member.
                case IPSIOQueryType.ID:
                    Query1.Append("t.no_adresses");
                    Query1.Append(" IN ({0}) ");
                    break;
                case IPSIOQueryType.REV:
                    Query1.Append(GetTLastModif(null, null));
                    break;
                default:
                    throw new ArgumentException();
            }

            // The halves cannot overlap: the first requires t.no_membre to match a member, the
            // second requires it to be null. UNION also drops exact duplicate rows.
            Query1.Append(" UNION ");

            // Adresses dont le client n'a pas de numéro de client et est associé à une famille client qui définit une adresse
            Query1.Append("SELECT ");
            Query1.Append("t.t_lastmodif AS sort_t, t.no_adresses AS sort_a, ");
            Query1.Append("true as del");

            foreach (ipsPusherMap Map in _Maps)
            {
                Query1.Append(", ");
                // Here no_client is the member whose family points at the address, and isdefault
                // is true.
                if (Map.IPSName == "no_client")
                    Query1.Append("m.no_membre");
                else if (Map.IPSName == "isdefault")
                    Query1.Append("true AS isd");
                else
                    Map.CompleteStringBuilder(Query1);
            }

            Query1.Append(" FROM membre AS m LEFT JOIN familleclient AS fc USING (no_familleclient) ");
            Query1.Append(" LEFT JOIN adresses AS t ON (t.no_adresses = fc.no_adresses) ");
            // t.no_membre IS NULL keeps only family addresses that no member owns directly.
            Query1.Append(" WHERE t.no_membre IS NULL AND m.mail <> '' AND ");

            switch (TypeQuery)
            {
                case IPSIOQueryType.ID:
                    Query1.Append("t.no_adresses");
                    Query1.Append(" IN ({0}) ");
                    break;
                case IPSIOQueryType.REV:
                    Query1.Append(GetTLastModif(null, null));
                    break;
                default:
                    throw new ArgumentException();
            }

            // Ordering and LIMIT are added once, after the second half, so they apply to the whole
            // union rather than to one half.
            if (TypeQuery == IPSIOQueryType.REV){
                Query1.Append(" ORDER BY sort_t ASC, sort_a ASC");
                Query1.Append(" LIMIT ");
                Query1.Append(LimitTip);
            }

            return (Query1.ToString());
        }
    }
}
