/*
 * Pushes photo sequences along with the list of photo numbers in each. A subquery on
 * listesequencephoto, joined as diapo, collects the numbers and the latest modification time per
 * sequence. Dependencies declares that diapo alias with its key column.
 */
using System.Linq;
using System.Text;
using RepGestionSQL;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherSequencePhoto : ipsPusher 
    {
        /// <summary>
        /// Names the diapo subquery and its key column no_sequencephoto.
        /// </summary>
        public override Dependency[] Dependencies
        {
            get
            {
                return new[]
                {
                    new Dependency("diapo", "no_sequencephoto"),
                };
            }
        }

        protected override void ComputeAdditionalGetDataQueryJoins(StringBuilder StringToComplete, ipsSite Config)
        {
            base.ComputeAdditionalGetDataQueryJoins(StringToComplete, Config);
            // Rows are sorted by index in the inner query before ARRAY_ACCUM groups them per
            // sequence. MAX(t_lastmodif) keeps the newest change time among a sequence's photos.
            StringToComplete.Append(@"
                LEFT JOIN (
                            SELECT p.no_sequencephoto,  ARRAY_ACCUM(p.no_photo) AS nos_photos, MAX(p.t_lastmodif) AS t_lastmodif
                            FROM 
                                (SELECT lsp.* FROM listesequencephoto AS lsp ORDER BY lsp.index ASC) AS p 
                            GROUP BY p.no_sequencephoto) AS diapo ON (diapo.no_sequencephoto = t.no_sequencephoto)");
        }

        public ipsPusherSequencePhoto() : base("sequencephoto", "sequencephoto", "t", 100, LoadResources.LoadPack.PseudoTranslate("Attributions des photos"))
        {
            // photos is the aggregated number array cast to text.
            _Maps = new[] {
                ipsPusherMap.Create("t.no_sequencephoto"),
                ipsPusherMap.Create("t.nom"),
                ipsPusherMap.Create("photos", "diapo.nos_photos :: TEXT"),
            };
        }
    }
}
