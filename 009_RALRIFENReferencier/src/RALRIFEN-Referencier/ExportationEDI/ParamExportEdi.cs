/*
 * Holds the progress handle, database connection, cron arguments, environment and replicator that
 * an EDI exporter receives in its constructor.
 */
using RepGestionBase;
using mellaNia.TacheCron;
using TemplateObjet;
using System.Data;
using mellaNia.Utilitaire;

namespace mellaNia.ExportationEDI
{
	class ParamExportEdi
	{
		public ProgressTraitment CronTraitment;
		public IDbConnection SqlConnection;
		public CronArgsExportEDI CronArgsExportEDI;
		public RepEnvironment RepEnvironment;
		public IEReplicateur IEReplicateur;
	}
}
