/*
 * Selects loyalty card types linked to the configured store, and adds discount fields read from an
 * XML options object stored on each type. SqlFieldsAddOn puts paramobject in the query, so
 * OnCompletePushEntityMessage can read it from the current reader row.
 */
using System.Text;
using System.IO;
using System.Data;
using RepCommon;
using RepCommon.Tools;
using RepGestionSQL;
using torbeZo;
using System.Globalization;
using TemplateObjet;
using LoadResources;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherTypeCarteClient : ipsPusher
    {
        /// <summary>
        /// Without this column in the query, the GetOrdinal lookup below would find no paramobject
        /// field.
        /// </summary>
        protected override string SqlFieldsAddOn { get { return "paramobject"; } }

        protected override void ComputeAdditionalGetDataQueryJoins(StringBuilder StringToComplete, ipsSite Config)
        {
            base.ComputeAdditionalGetDataQueryJoins(StringToComplete, Config);
            StringToComplete.Append(" LEFT JOIN cartemagasin AS cm ON (cm.no_typecarte = t.no_typecarte) ");
        }

        protected override bool ComputeAdditionalGetDataWhere(StringBuilder StringToComplete, ipsSite Config)
        {
            if (base.ComputeAdditionalGetDataWhere(StringToComplete, Config))
                StringToComplete.Append(" AND ");
            // Keeps only the types that cartemagasin links to the configured store.
            StringToComplete.AppendFormat("(cm.no_magasin = {0})", Config.NoMagasin);
            return true;
        }

        protected override void DeleteDetector(StringBuilder StringToComplete, ipsSite Config)
        {
            StringToComplete.Append("(t.quarantaine = 0)");
        }

        public ipsPusherTypeCarteClient() : base("type_carte_fidelite", "typecarte", "t", 100, "Types de cartes de fidélité".PseudoTranslate())
        { 
            _Maps = new ipsPusherMap[]
                {
                    ipsPusherMap.Create("no_type_carte_fidelite", "t.no_typecarte"),
                    ipsPusherMap.Create("t.libelle"),
                };
        }

        protected override void OnCompletePushEntityMessage(TemplateObjet.ProgressTraitment PushPreparationTraitment, StringBuilder Message, ipsSite Config, SQLReaderResult sqlDataResult)
        {
            decimal _Remise = 0;
            bool _ForceRemise = false;
            SerialiseurOption Options = SerializableXml<SerialiseurOption>.LoadFromXML(sqlDataResult.DataReader.GetString(sqlDataResult.DataReader.GetOrdinal("paramobject")));
            // If the XML gives no object, or the card option is not a TRemise, the defaults 0 and
            // false are pushed.
            if (Options != null)
            {
                TRemise RemiseOp = Options.OptionCarte as TRemise;
                if (RemiseOp != null)
                {
                    // p_remise is PourcentageDefaut divided by 100.
                    _Remise = RemiseOp.PourcentageDefaut / 100;
                    _ForceRemise = RemiseOp.ForcerPourcentageDefaut;
                }
            }
            Message.AppendFormat("<{0}>{1}</{0}>", "force_remise", _ForceRemise);
            // Invariant culture keeps a dot as decimal separator on any machine, so the value is
            // 0.15, not 0,15. The flag uses bool formatting, True or False.
            Message.AppendFormat("<{0}>{1}</{0}>", "p_remise", _Remise.ToString(CultureInfo.InvariantCulture));
        }
    }
}
