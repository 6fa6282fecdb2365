/*
 * Reads at most 2500 postal-code rows whose latitude or longitude is null or zero, then geocodes
 * each through GeoLocalisation. Geocoding exceptions and towns that come back at (0, 0) are only
 * logged. Each located row gets an InstructionUpdate for lat and lng. All updates are collected
 * into one Operation that runs once at the end, and only if at least one update exists.
 * villeALocaliser carries each row's values from the SQL read to the geocoding loop.
 */
using logger;
using torbeZo;
using ralrifen_Systeme.Utilitaire;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using System;
using System.Collections.Generic;
using System.Text;

namespace norteRo.GeoLocalisation
{
    internal class TacheCronCoordonnees : CronTache
    {
        protected override void Run(ContexteReplicateur ctx, CronTache.CronTacheRunOutArgs OutArgs)
        {
            using (ctx.UseLog("Geolocalisation"))
            {
                ULog log = ctx.Logs;
                // Set before any work; in this method, failures for a single town are logged and
                // skipped and never change this flag.
                OutArgs.IsError = false;
                List<villeALocaliser> villes = new List<villeALocaliser>();
                // on recupère ici la liste des villes a localiser
                string sqlString = "SELECT cp.no_code_postal, cp.code_poste, cp.ville, p.pays, p.codeiso FROM code_postal AS cp " + 
                                   "LEFT JOIN pays AS p ON (cp.no_pays=p.no_pays) " +
                                   " WHERE cp.lat IS NULL OR cp.lat = 0 OR cp.lng IS NULL OR cp.lng = 0 LIMIT 2500"; // on récupère les coordonnées pour 2500 villes au maximum
                SQLDirectReader reader = new SQLDirectReader(ctx.Pool, sqlString);
                reader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                {
                    while (SqlDataResult.DataReader.Read())
                    {
                        villeALocaliser v = new villeALocaliser();
                        // The key column is read as a string and later passed as the row
                        // identifier to InstructionUpdate.
                        v.no_code_postal = SqlDataResult.DataReader.GetString(0);
                        v.code_postal = SqlDataResult.DataReader.GetString(1);
                        v.ville = SqlDataResult.DataReader.GetString(2);
                        // The LEFT JOIN yields nulls when a postal code has no matching pays row,
                        // so country and ISO fall back to empty strings.
                        v.pays = SqlDataResult.DataReader.IsDBNull(3) ? "" : SqlDataResult.DataReader.GetString(3);
                        string iso = SqlDataResult.DataReader.IsDBNull(4) ? "" : SqlDataResult.DataReader.GetString(4);
                        // Keeps only the last two characters, e.g. "abcd" becomes "cd"; shorter
                        // codes leave isoPays empty.
                        if (iso.Length >= 2)
                            v.isoPays = iso.Substring(iso.Length - 2, 2);
                        villes.Add(v);
                    }
                };
                reader.Execute(ctx.ProgressTraitment);
                
                Instructions instructions = new Instructions();
                log.Info(LoadResources.LoadPack.Translate("Résultat de traitement"));
                StringBuilder nomsVilles = new StringBuilder();
                nomsVilles.Append("Localisation des villes : ");
                foreach (villeALocaliser v in villes) {
                    // on localise chaque ville
                    torbeZo.GeoLocalisation geo = new torbeZo.GeoLocalisation(v.code_postal, v.ville, v.pays, v.isoPays);
                    Localisation loc = null;
                    try
                    {
                        loc = geo.LocaliseVille();
                    }
                    catch (Exception ex)
                    {
                        log.Error(LoadResources.LoadPack.StringFormat("Erreur lors de la localisation de la ville '{0} : {1}'", v.ville, ex.Message));
                        // Skips to the next town, so this row stays unchanged and is picked up
                        // again on a later run.
                        continue;
                    }
                    
                    // si les coordonnées sont nulles, la ville n'a pas été localisée
                    if (loc.lng == 0 && loc.lat == 0)
                    {
                        // The row keeps its zero coordinates, so the SQL filter selects it again
                        // on the next run.
                        log.Info(LoadResources.LoadPack.StringFormat("La ville {0} - {1} n'a pas pu être localisée ! Vous devriez vérifier l'orthographe de la ville et son code postal !", v.ville, v.code_postal));
                    }
                    else
                    {
                        // on insere les coordonnées dans la base
                        Fields champs = new Fields();
                        champs.Add(new Field("lat", loc.lat));
                        champs.Add(new Field("lng", loc.lng));
                        var inst = new InstructionUpdate("code_postal", champs, v.no_code_postal);

                        nomsVilles.Append(v.ville + " - " + v.code_postal + ", ");
                        instructions.Add(inst);
                    }
                }
                // Removes the trailing comma and space left after the last town name.
                log.Info(nomsVilles.Remove(nomsVilles.Length - 2, 2).ToString());
                // et on sauvegarde la base
                if (instructions.Count > 0)
                {
                    // Every queued update is applied in one operation rather than one call per
                    // town.
                    Operation op = new Operation();
                    op.Instructions.Add(instructions);
                    op.TraitementOperation(ctx);
                }
                OutArgs.Message = "";
            }
        }
    }

    /// <summary>
    /// Fields default to empty strings, so a missing country or short ISO code stays "" rather than
    /// null.
    /// </summary>
    public class villeALocaliser
    {
        public string no_code_postal = "";
        public string code_postal = "";
        public string ville = "";
        public string pays = "";
        public string isoPays = "";
    }
}
