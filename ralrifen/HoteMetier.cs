using System;
using System.IO;
using System.Linq;
using norteRo.Metier.BaseSetup;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet;

namespace Ralrifen
{
    /// <summary>Les objets métier sur la base ouverte : la structure des tables (ListeTable), les modèles d'impression livrés.</summary>
    public static partial class Hote
    {
        /// <summary>À chaque connexion originale du pool : (re)construit ListeTable.TableRefGeneral à partir du schéma lu.</summary>
        static void ConstruireListeTable(SqlConnectionsPool pool, SqlConnectionsPool.OriginalSqlConnectionEventArgs e)
        {
            ListeTable.Charger(pool.BaseSchema, e.SqlConnection);
        }

        /// <summary>
        /// Importe dans les définitions de la base les modèles d'impression livrés avec le programme (Modeles/*.xml : briques, puis
        /// rapports) qu'elle n'a pas encore ; ceux qu'elle a, peut-être modifiés, sont laissés tels quels.
        /// </summary>
        static void ImporterModeles(SqlConnectionsPool pool, ProgressTraitment traitment)
        {
            ContexteMetier ctx = new ContexteMetier(traitment, pool);
            foreach (string fichier in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Modeles"), "*.xml").OrderBy(f => f.Contains(".rapport.") ? 1 : 0))
            {
                string xml = File.ReadAllText(fichier);
                if (MetierDefinitions.LoadFromDefinitions(ctx, MetierDefinitions.ResolveFileDescription(xml).UID).GetDefinitionsNoDefinitions() == "")
                    MetierDefinitions.Import(ctx, xml);
            }
        }
    }
}
