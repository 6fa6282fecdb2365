/*
 * Purges old quarantined data, only when the context is TLR, and postpones the purge while any
 * deferred operation (operations.flag = 2) is pending. Each table is purged in its own try/catch,
 * in the listed order, so a failure is logged as a warning and the next table still runs. Rows
 * with quarantaine 1 and t_lastmodif older than one month are selected. Single-row tables are
 * deleted one row at a time through the replicator; tables with lines use the given mass-delete
 * callback. Application logs are purged last.
 */
using RepGestionBase;
using RepMetier;
using System;
using System.Collections.Generic;
using RepCommon;
using RepGestionSQL;
using RepGestionBase.Replication;
using norteRo.Utilitaire.Inventaires;
using norteRo.Metier.Client;
using norteRo.Metier.Mouvement;

namespace norteRo.Utilitaire
{
    public class MetierSuppressionBASE
    {
        /// <summary>
        /// Callback that deletes one record by id together with its lines.
        /// </summary>
        private delegate void SupMultiligne(long no);

        public static void Delete(ContexteMetier ContexteMetier)
        {
            if (!ContexteMetier.IsTLR)
                return;

            using (ContexteMetier.UseLog("SUP-BASE", true, true, false, false))
            {
                // One pending deferred operation is enough to skip the whole purge for this run.
                if ((bool)ContexteMetier.SQLReader("SELECT Count(*) <> 0 FROM operations WHERE flag = 2"))
                {
                    ContexteMetier.Logs.Info("Toutes les opérations en différées ne sont pas traitées. La suppression des données inutiles en automatique est reporté de 24 h ou au prochain redémarrage");
                    return;
                }
                MetierSuppressionBASE suppression = new MetierSuppressionBASE();


                try { suppression.SupTableUnParUn(ContexteMetier, "entech", "t_lastmodif"); } catch (Exception ex) { ContexteMetier.Logs.Warning(ex); }
                try { suppression.SupTableUnParUn(ContexteMetier, "entmvt", "t_lastmodif"); } catch (Exception ex) { ContexteMetier.Logs.Warning(ex); }
                try { suppression.SupTableUnParUn(ContexteMetier, "entcde", "t_lastmodif"); } catch (Exception ex) { ContexteMetier.Logs.Warning(ex); }
                try { suppression.SupTableUnParUn(ContexteMetier, "facture", "t_lastmodif"); } catch (Exception ex) { ContexteMetier.Logs.Warning(ex); }
                try { suppression.SupTableUnParUn(ContexteMetier, "mvtent", "t_lastmodif", (no) => { MetierMvt.MasseDelete(ContexteMetier, no); }); } catch (Exception ex) { ContexteMetier.Logs.Warning(ex); }
                try { suppression.SupTableUnParUn(ContexteMetier, "entmvtbar", "t_lastmodif"); } catch (Exception ex) { ContexteMetier.Logs.Warning(ex); }
                try { suppression.SupTableUnParUn(ContexteMetier, "entprixbar", "t_lastmodif"); } catch (Exception ex) { ContexteMetier.Logs.Warning(ex); }
                try { suppression.SupTableUnParUn(ContexteMetier, "entrecbar", "t_lastmodif"); } catch (Exception ex) { ContexteMetier.Logs.Warning(ex); }
                try { suppression.SupTableUnParUn(ContexteMetier, "enttrabar", "t_lastmodif"); } catch (Exception ex) { ContexteMetier.Logs.Warning(ex); }
                try { suppression.SupTableUnParUn(ContexteMetier, "soldeentete", "t_lastmodif", (no) => { MetierSolde.MasseDelete(ContexteMetier, no); }); } catch (Exception ex) { ContexteMetier.Logs.Warning(ex); }
                try { suppression.SupTableUnParUn(ContexteMetier, "invent", "t_lastmodif", (no) => { MetierInventaire.MasseDelete(ContexteMetier, no); }); } catch (Exception ex) { ContexteMetier.Logs.Warning(ex); }
                try { suppression.SupTableUnParUn(ContexteMetier, "mailing", "t_lastmodif", (no) => { MetierMailing.MasseDelete(ContexteMetier, no); }); } catch (Exception ex) { ContexteMetier.Logs.Warning(ex); }
                try { suppression.Suplog(ContexteMetier); } catch (Exception ex) { ContexteMetier.Logs.Warning(ex); }

            }

        }

        /// <summary>
        /// The id column is no_ followed by the table name ("entech" gives no_entech). Every id is
        /// read before any deletion is sent.
        /// </summary>
        private void SupTableUnParUn(ContexteMetier ContexteMetier, string table, string refdatetable, SupMultiligne supmultiligne = null)
        {
            List<long> list = new List<long>();

            //récupération des id des tables à supprimer
            ContexteMetier.SQLReader($"SELECT no_{table} FROM {table} WHERE {refdatetable} <= '{StringSQL.FormatSQLDate(DateTime.Now.AddMonths(-1))}' and quarantaine = 1", (data) =>
                list.Add(data.DataReader.GetInt64(0))
            );

            foreach (long item in list)
            {
                if (supmultiligne == null)
                {
                    //Envoi des lignes à supprimer au réplicateur ligne par ligne
                    InstructionDelete del = new InstructionDelete(table, item.ToString());
                    del.Erreur = false;
                    Instructions instructions = new Instructions();
                    instructions.Add(del);
                    // Each row goes to the replicator as its own low-priority instruction set,
                    // with the SANS_LOG job type.
                    ContexteMetier.SendToReplicateur(instructions, RepCommon.Constantes.RepPriorities.LOW, RepCommon.Constantes.JobTypes.SANS_LOG, null, false);
                }
                else
                //suppression multiligne
                {
                    try
                    {
                        // A failure on one id is logged and the loop goes on with the next.
                        supmultiligne(item);
                    }
                    catch (Exception ex)
                    {
                        ContexteMetier.Logs.Warning(ex);
                    }

                }

            }
        }


        /// <summary>
        /// AND binds before OR, so the query selects entries older than four months whose type is
        /// neither 2 nor 3, plus every entry with quarantaine 2 whatever its date.
        /// </summary>
        private void Suplog(ContexteMetier ContexteMetier)
        {
            List<long> list = new List<long>();
            //récupération des id des tables à supprimer
            ContexteMetier.SQLReader($"SELECT no_logapplicatif FROM logapplicatif WHERE date <= '{StringSQL.FormatSQLDate(DateTime.Now.AddMonths(-4))}' and type <> {2} and  type <> {3} or quarantaine = 2", (data) =>
                list.Add(data.DataReader.GetInt64(0))
            );

            foreach (long item in list)
            {
                DSuplog.SuplogMasseDelete(ContexteMetier, item);
            }
        }


        /// <summary>
        /// CMetier subclass used only for its static mass delete of one log entry and its detlog
        /// lines.
        /// </summary>
        private class DSuplog : CMetier { public static void SuplogMasseDelete(RepGestionBase.ContexteMetier ContexteMetier, long no)
            {
                // The detlog lines and their logapplicatif row are deleted in one transaction; any
                // failure rolls both back and rethrows.
                ContexteMetier.Transaction(true);
                try
                {
                    // suppresion de la masse de détlogs
                CMetier.DeleteMasseSQL(ContexteMetier, ($"SELECT no_detlog  FROM detlog WHERE no_logapplicatif = {no}"), "detlog");
                   
                // suppresion du logapplicatif
                CMetier.DeleteMasseSQL(ContexteMetier, "logapplicatif", no);

                ContexteMetier.Commit();
                }
                catch (Exception exception)
                {
                    ContexteMetier.RollBack();
                    throw exception;
                }

            }
            /// <summary>
            /// Overrides that CMetier requires: no check errors and no child classes.
            /// </summary>
            public override List<int> ListCheckData(RepGestionBase.ContexteMetier ContexteMetier)
            {
                return new List<int>();
            }

            protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
            {
                return null;
            }
        }
    }
}
