/*
 * Defines the test modules loaded by the plugin host. PluginT4 offers two cron entries that both
 * run TacheT4, declares one parameter for each ParamLocation with defaults and a dependency, and
 * applies t4Decimales to the decimal size. PluginT4Licence offers one entry behind a licence
 * option. TacheT4 reads its ArgsT4 configuration, taken from XML, and records it in t4_trace for
 * the tests to query.
 */
using System;
using System.Data;
using IOLicence;
using PlugIns;
using ralrifen_Systeme.Utilitaire;
using RepGestionBase;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace Ralrifen.Tests.PlugIns
{
    /// <summary>Module de test : une tâche cron à arguments XML, une entrée protégée par un droit, des paramètres à chaque ParamLocation.</summary>
    public class PluginT4 : Plugin
    {
        protected override string GetName() { return "t4"; }

        protected override PluginEntry[] GetEntries()
        {
            return new PluginEntry[] {
                new PluginCronTache("t4 tâche", typeof(TacheT4), "", "Tests"),
                new PluginCronTache("t4 protégée", typeof(TacheT4), "", CSTRights.RIGHT_SERVICECRON),
            };
        }

        public override void SetParamsList(ParamsSet Params)
        {
            base.SetParamsList(Params);
            Params.AddCategory(new ParamCategory("", "t4", "Tests", ""));
            Params.AddParam(new Param("t4", "t4Base", "Base", ParamType.String, "b", ParamLocation.forall, ""));
            Params.AddParam(new Param("t4", "t4Magasin", "Magasin", ParamType.Integer, 5, ParamLocation.onlyhim, ""));
            Params.AddParam(new Param("t4", "t4Profil", "Profil", ParamType.Boolean, false, ParamLocation.UserLoginOnly, ""));
            // t4Decimales defaults to 3 and is stored per user and per store.
            Params.AddParam(new Param("t4", "t4Decimales", 10, "Décimales", ParamType.Integer, 3, ParamLocation.userandhim, ""));
            Params.AddParam(new Param("t4", "t4Mode", "Mode", ParamType.Enum, DayOfWeek.Monday, ParamLocation.forall, ""));
            Params.AddParam(new Param("t4", "t4Actif", "Actif", ParamType.Boolean, false, ParamLocation.forall, ""));
            Params.AddParam(new Param("t4", "t4Seuil", "Seuil", ParamType.Numeric, 1.5M, ParamLocation.forall, ""));
            // t4Seuil returns its stored value only while t4Actif is true; otherwise the default
            // 1.5 is read.
            Params.AddDependency(new ParamDependency("t4Seuil", "t4Actif", true));
        }

        public override void ApplyParams(IParamsValues ParamsValues)
        {
            base.ApplyParams(ParamsValues);
            // Copies t4Decimales into TailleDecimal each time values are applied, so the decimal
            // size is 3 by default and 4 once the test stores 4.
            ParamsValues.Comportement.TailleDecimal = ParamsValues.GetInt32("t4Decimales");
        }
    }

    /// <summary>Module de test qui demande une option de licence.</summary>
    public class PluginT4Licence : Plugin
    {
        protected override string GetName() { return "t4-licence"; }
        /// <summary>
        /// Requires iCatalog. Without a valid licence the host logs a refusal and the entry is
        /// refused when run.
        /// </summary>
        protected override IOLicenceOptions[] GetLicenceNeed() { return new[] { IOLicenceOptions.iCatalog }; }
        protected override PluginEntry[] GetEntries() { return new PluginEntry[] { new PluginCronTache("t4 licenciée", typeof(TacheT4), "") }; }
    }

    public class ArgsT4 : SerializableXml<ArgsT4>
    {
        public string Texte = "défaut";
        public int Nombre = 1;
    }

    /// <summary>Écrit ses arguments dans t4_trace.</summary>
    public class TacheT4 : CronTacheWithArgs<ArgsT4>
    {
        protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
        {
            using (IDbCommand cmd = ctx.SqlConnection.CreateCommand())
            {
                // premiere records whether LastExecution is still DateTime.MinValue. The text has
                // its quotes doubled before it is embedded. The boolean formats as True or False,
                // which PostgreSQL reads as a boolean literal.
                cmd.CommandText = string.Format("CREATE TABLE IF NOT EXISTS t4_trace (texte text, nombre int, premiere boolean); INSERT INTO t4_trace VALUES ('{0}', {1}, {2})",
                    _Configuration.Texte.Replace("'", "''"), _Configuration.Nombre, LastExecution == DateTime.MinValue);
                cmd.ExecuteNonQuery();
            }
            ctx.Logs.Info("t4 : {0}", _Configuration.Texte);
            // Becomes the task's result message: Texte bonjour with Nombre 3 gives "bonjour x3".
            OutArgs.Message = _Configuration.Texte + " x" + _Configuration.Nombre;
        }
    }
}
