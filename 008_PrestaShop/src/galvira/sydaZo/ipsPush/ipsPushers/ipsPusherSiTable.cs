/*
 * Base for pushers whose table has a per-site companion named si_ plus the table name. The
 * constructor records that companion as a dependency under alias si. The join it adds links the
 * companion through the no_ key and the configured site.
 */
using System.Linq;
using System.Text;
using RepGestionSQL;
namespace sydaZo.GARLEVEX.ipsPushers
{
    abstract class ipsPusherSiTable : ipsPusher
    {
        public ipsPusherSiTable(string ipsName, string TableName, string Alias, int Limit, string HumanName) : base(ipsName, TableName, Alias, Limit, HumanName) 
        { 
            _Dependencies = new[] {                    
                new Dependency("si", "si_" + this.TableName),
            };
        }
        protected override void ComputeAdditionalGetDataQueryJoins(StringBuilder StringToComplete, ipsSite Config)
        {
            // For table famille, alias t and site 3 this writes LEFT JOIN si_famille AS si ON
            // (si.no_famille = t.no_famille AND si.no_si_site = 3).
            StringToComplete.Append("LEFT JOIN "); StringToComplete.Append("si_"); StringToComplete.Append(TableName);
            StringToComplete.Append(" AS si ON (si."); 
            StringToComplete.Append("no_" + TableName);
            if (TableAlias != "")
                StringToComplete.Append(" = " + TableAlias + ".");
            StringToComplete.Append("no_" + TableName);
    
            StringToComplete.Append(" AND si.no_si_site = "); 
            StringToComplete.Append(Config.NoSiSite);
            StringToComplete.Append(")");
        }
    }
}
