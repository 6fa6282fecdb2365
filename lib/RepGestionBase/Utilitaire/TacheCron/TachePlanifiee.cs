/*
 * Loads the active rows of the crontab table, works out when each one is next due from its cron
 * schedule, and records the outcome of a run. Lire parses each row's schedule expression; a row
 * whose expression does not parse is logged and dropped, and the rest still load. Echeance uses
 * the last run date, or the caller's start date if the task has never run. Enregistrer updates
 * both the row and DerniereExecution, so a later Echeance call on the same object counts from the
 * new date.
 */
using System;
using System.Collections.Generic;
using System.Data;
using RepGestionSQL;
using TemplateObjet;

namespace RepGestionBase.Utilitaire.TacheCron
{
    /// <summary>Une ligne de la table crontab : une entrée (tâche cron) à exécuter selon sa planification, avec ses arguments XML.</summary>
    public class TachePlanifiee
    {
        public long No_Crontab;
        public string Nom;
        public string Arguments;
        public Planification Planification;
        public string NoProfil;
        public DateTime? DerniereExecution;

        /// <summary>L'échéance à venir : la première après la dernière exécution, ou après <paramref name="depuis"/> si la tâche n'a jamais tourné.</summary>
        public DateTime Echeance(DateTime depuis)
        {
            // For example, with "0 3 * * *" and a last run at 03:00:05, the next due time is 03:00
            // the following day.
            return Planification.Suivante(DerniereExecution ?? depuis);
        }

        /// <summary>Les tâches actives de la table crontab.</summary>
        public static List<TachePlanifiee> Lire(ProgressTraitment traitment, ISqlConnectionsPool pool)
        {
            List<TachePlanifiee> taches = new List<TachePlanifiee>();
            SQLDirectReader reader = new SQLDirectReader(pool, "SELECT no_crontab, nom, arguments, planification, no_profil, derniere_execution FROM crontab WHERE actif ORDER BY no_crontab");
            reader.DatasTraitment += (r, resultat) =>
            {
                IDataReader dr = resultat.DataReader;
                while (dr.Read())
                {
                    // A null profile becomes "", the same as CronTache.NoProfil's default. A null
                    // last run stays null, so Echeance falls back to its start date.
                    TachePlanifiee tache = new TachePlanifiee
                    {
                        No_Crontab = dr.GetInt64(0),
                        Nom = dr.GetString(1),
                        Arguments = dr.GetString(2),
                        NoProfil = dr.IsDBNull(4) ? "" : Convert.ToString(dr.GetValue(4)),
                        DerniereExecution = dr.IsDBNull(5) ? (DateTime?)null : dr.GetDateTime(5),
                    };
                    // The schedule is parsed last because Planification throws FormatException on
                    // a bad expression. That skips only this row, logged under the task name.
                    try
                    {
                        tache.Planification = new Planification(dr.GetString(3));
                        taches.Add(tache);
                    }
                    catch (FormatException ex)
                    {
                        traitment.Logs.Error(ex, tache.Nom);
                    }
                }
            };
            // The callback above fills taches during Execute, so the list is complete only after
            // this call returns.
            reader.Execute(traitment);
            return taches;
        }

        /// <summary>Enregistre l'exécution : sa date, son message et s'il y a eu une erreur.</summary>
        public void Enregistrer(IDbConnection connexion, DateTime date, bool erreur, string message)
        {
            using (IDbCommand cmd = connexion.CreateCommand())
            {
                cmd.CommandText = "UPDATE crontab SET derniere_execution = @date, derniere_erreur = @erreur, dernier_message = @message WHERE no_crontab = @no";
                Parametre(cmd, "date", date);
                Parametre(cmd, "erreur", erreur);
                Parametre(cmd, "message", message ?? "");
                Parametre(cmd, "no", No_Crontab);
                cmd.ExecuteNonQuery();
            }
            // This runs only after ExecuteNonQuery succeeds, so a failed update leaves the
            // in-memory date unchanged.
            DerniereExecution = date;
        }

        /// <summary>
        /// Creates parameters through the command itself, so the values never go into the SQL text.
        /// </summary>
        static void Parametre(IDbCommand cmd, string nom, object valeur)
        {
            IDbDataParameter p = cmd.CreateParameter();
            p.ParameterName = nom;
            p.Value = valeur;
            cmd.Parameters.Add(p);
        }
    }
}
