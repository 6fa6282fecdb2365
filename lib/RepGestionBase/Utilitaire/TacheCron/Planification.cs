using System;
using LoadResources;
using NCrontab;

namespace RepGestionBase.Utilitaire.TacheCron
{
    /// <summary>
    /// Quand une tâche s'exécute : une expression cron "minute heure jour mois jour-de-semaine",
    /// ou avec les secondes en tête "seconde minute heure jour mois jour-de-semaine".
    /// </summary>
    public class Planification
    {
        public readonly string Expression;
        readonly CrontabSchedule _Schedule;

        public Planification(string expression)
        {
            Expression = (expression ?? "").Trim();
            bool secondes = Expression.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length == 6;
            try
            {
                _Schedule = CrontabSchedule.Parse(Expression, new CrontabSchedule.ParseOptions { IncludingSeconds = secondes });
            }
            catch (CrontabException ex)
            {
                throw new FormatException(LoadPack.StringFormat("Planification invalide « {0} » : {1}", Expression, ex.Message), ex);
            }
        }

        /// <summary>La première échéance après la date donnée.</summary>
        public DateTime Suivante(DateTime apres)
        {
            return _Schedule.GetNextOccurrence(apres);
        }

        public override string ToString()
        {
            return Expression;
        }
    }
}
