/*
 * Pushes members with a non-empty e-mail as client records. An extra join to the client family
 * supplies the shop number and the main address, and the maps turn stored fields such as a split
 * birth date and a flag bit into pushed values.
 */
using System.Text;
using System.Web;
using TemplateObjet;
using RepCommon;
using RepGestionSQL;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherClient : ipsPusher
    {
        /// <summary>
        /// Adds the client family join that the fc.no_magasin and fc.no_adresses maps read from.
        /// </summary>
        protected override void ComputeAdditionalGetDataQueryJoins(StringBuilder StringToComplete, ipsSite Config)
        {
            base.ComputeAdditionalGetDataQueryJoins(StringToComplete, Config);

            StringToComplete.Append(" LEFT JOIN familleclient AS fc ON (fc.no_familleclient = t.no_familleclient) ");
        }

        protected override bool ComputeAdditionalGetDataWhere(StringBuilder StringToComplete, ipsSite Config)
        {
            // Adds AND only when the base reports it already wrote a condition; true is returned
            // because a condition now exists.
            if (base.ComputeAdditionalGetDataWhere(StringToComplete, Config))
                StringToComplete.Append(" AND ");
            StringToComplete.Append("(t.mail <> '')");
            return true;
        }

        protected override void DeleteDetector(StringBuilder StringToComplete, ipsSite Config)
        {
            // The deletion test is constant true; quarantine is sent as a field instead.
            StringToComplete.Append("true");
        }

        public ipsPusherClient() : 
            base(
                "client",
                "membre",
                "t",
                100,
                LoadResources.LoadPack.PseudoTranslate("Clients")
                )
        {
            // birthdate is built only when day is 1 to 31, month 1 to 12 and year above 1900, else
            // NULL; jj1 = 0 or aa1 = 1900 yields NULL. newsletter keeps the lowest bit of t.flag,
            // so flag 5 gives 1 and flag 4 gives 0.
            this._Maps = new ipsPusherMap[]{
                    ipsPusherMap.Create(
                        "no_client",
                        "t.no_membre"
                        ),
                    ipsPusherMap.Create(
                        "t.mail"
                        ),
                    ipsPusherMap.Create(
                        "mdp",
                        "t.motdepasse"
                        ),
                    ipsPusherMap.Create(
                        "titre",
                        "t.ident"
                        ),
                    ipsPusherMap.Create(
                        "t.nom"
                        ),
                    ipsPusherMap.Create(
                        "t.prenom"
                        ),
                    ipsPusherMap.Create(
                        "fc.no_magasin"
                        ),
                    ipsPusherMap.Create(
                        "phone",
                        "t.tel1"
                        ),
                    ipsPusherMap.Create(
                        "birthdate",
                        "CASE WHEN jj1 > 0 AND jj1 <= 31 AND mm1 > 0 AND mm1 <= 12 AND aa1 > 1900 THEN ConvertToDate(aa1 || '-' || mm1 || '-' || jj1)::DATE ELSE NULL END"
                        ),
                    ipsPusherMap.Create(
                        "crit1"
                        ),
                    ipsPusherMap.Create(
                        "crit2"
                        ),
                    ipsPusherMap.Create(
                        "crit3"
                        ),
                    ipsPusherMap.Create(
                        "no_adresse_principale",
                        "fc.no_adresses"
                        ),
                    ipsPusherMap.Create(
                        "newsletter",
                        "t.flag&1"
                        ),
                    ipsPusherMap.Create(
                        "quarantaine",
                        "t.quarantaine"
                        )
			};            
        }

    }

}
