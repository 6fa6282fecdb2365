/*
 * Supplies an extractor abstraction and a replication-backed implementation of it. The
 * implementation loads its import options once, at construction, either from an embedded XML
 * resource or from the XML stored in a param_referencier row. Its send methods wrap instructions
 * in an Operation with a priority and run it against the shared replication environment and SQL
 * connection. The abstract base holds that connection, the progress object and an optional logger,
 * and offers a single-value query helper plus logging shortcuts.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Data;
using System.IO;

using TemplateObjet;

using logger;
using RepCommon;
using RepGestionSQL;
using RepGestionBase;

using RepGestionBase.Replication;
using mellaNia.Common;
using System.Data.SqlClient;
using TemplateObjet.API;
using ralrifen_Ventes;

namespace mellaNia.Utilitaire
{
	public class IEReplicateur : IExtracteur
	{
		private RepEnvironment _RepEnvironment;
		private OptionImp _OptionImp;
		public OptionImp OptionImp { get { return _OptionImp; } }
		public IEReplicateur(ProgressTraitment CronTraitment, IDbConnection SqlConnection, RepEnvironment RepEnvironment, string No_Param_Referencier)
			: base(CronTraitment, SqlConnection)
		{

			_RepEnvironment = RepEnvironment;

			if(No_Param_Referencier.StartsWith("res://"))
			{
				string nomChemin = No_Param_Referencier.Substring(6);

				using(Stream input = Assembly.GetCallingAssembly().GetManifestResourceStream(nomChemin))
				{
					_OptionImp = SerializableXml<OptionImp>.LoadFromXML(input);
				}
			}
			else if(No_Param_Referencier!="" && No_Param_Referencier!=null)
			{
				// Single quotes are doubled so the key stays inside the SQL literal, e.g. O'A
				// becomes O''A.
				SQLDirectReader Reader = new SQLDirectReader(SqlConnection, string.Format("SELECT donneexml FROM param_referencier WHERE no_param_referencier = '{0}'", No_Param_Referencier.Replace("'", "''")));
				// The handler stores the deserialized options in ContextReturnData during Execute,
				// and they are read back just after it.
				Reader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(reader_DatasTraitment);
				Reader.Execute(CronTraitment);
				_OptionImp = (OptionImp)Reader.ContextReturnData;
			}
		}
		/// <summary>
		/// Only the first row is read; when no row matches, a UEG_Exception is raised instead of
		/// returning null options.
		/// </summary>
		void reader_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
		{
			if(SqlDataResult.DataReader.Read())
			{
				OptionImp OI = SerializableXml<OptionImp>.LoadFromXML(SqlDataResult.DataReader.GetString(0));
				Reader.ContextReturnData = OI;
			}
			else
			{
				throw new UEG_Exception(0x1000068);
			}
		}
        /// <summary>
        /// Without an explicit priority, the Normale priority is used.
        /// </summary>
        public override NoReturns SendToReplicateur(ProgressTraitment Source, Instructions Instructions)
        {
            return SendToReplicateur(Source, Instructions, RepCommon.Constantes.RepPriorities.Normale);
        }

        /// <summary>
        /// Each call builds a fresh Operation holding just this one Instructions item, so separate
        /// calls are processed as separate operations.
        /// </summary>
        public override NoReturns SendToReplicateur(ProgressTraitment Source, Instructions Instructions, RepCommon.Constantes.RepPriorities RepPriorities)
		{
			Operation Operation = new Operation();
			Operation.Instructions.Add(Instructions);

			Operation.Priority = RepPriorities;

			return Operation.TraitementOperation(Source, _RepEnvironment, _SqlConnection);
		}
        public override NoReturns SendToReplicateur(ProgressTraitment Source, Instruction Instruction)
        {
            return SendToReplicateur(Source, Instruction, RepCommon.Constantes.RepPriorities.Normale);
        }

        public override NoReturns SendToReplicateur(ProgressTraitment Source, Instruction Instruction, RepCommon.Constantes.RepPriorities RepPriorities)
		{
			Operation Operation = new Operation();
			Operation.Instructions.Add(Instruction);

			Operation.Priority = RepPriorities;

			return Operation.TraitementOperation(Source, _RepEnvironment, _SqlConnection);
		}
		/// <summary>
		/// Only "MAJVTE" is handled: donnee must be a ParameCaisse and the context a
		/// ContexteReplicateur, or the casts throw; any other command raises a UEG_Exception
		/// carrying the command name.
		/// </summary>
		public override ULogInfo SendToReplicateur(ContexteMetier ContexteMetier, string Commande, object donnee)
		{
			switch (Commande)
			{
				case "MAJVTE":
					var c = (ParameCaisse)donnee;
					var ret = new MAJJourneeNF525(c).MettreAJour((ContexteReplicateur)ContexteMetier);
					return ret;
				default:
					throw new UEG_Exception(0x1000076, Commande);
			}
		}
		public override bool Graphique { get { return false; } }
		/// <summary>
		/// These properties read through _RepEnvironment on every access, so they reflect its
		/// current state rather than a copy taken at construction.
		/// </summary>
		public override InfoTables InfoTables { get { return _RepEnvironment.Daemon.SqlPool.BaseSchema; } }
		public override int ID { get { return _RepEnvironment.Daemon.Environment.NUR; } }
		public override string No_Profil { get { return _RepEnvironment.UserParams.No_Profil; } }
		public void SetOption(OptionImp OptionImp)
		{
			_OptionImp = OptionImp;
		}
		/// <summary>
		/// The parameterless overload reuses the progress object stored at construction, while the
		/// other overload takes the one supplied by the caller.
		/// </summary>
		public override ContexteMetier CreateContexteMetier()
		{
			return new ContexteReplicateur(_CronTraitment, _RepEnvironment, _SqlConnection);
		}

		public override ContexteMetier CreateContexteMetier(ProgressTraitment CronTraitment)
		{
			return new ContexteReplicateur(CronTraitment, _RepEnvironment, _SqlConnection);
		}

		public override string TmpPath { get { return _RepEnvironment.Daemon.Config.TmpPath; } }
	}
	public abstract class IExtracteur
	{
		public abstract NoReturns SendToReplicateur(ProgressTraitment Source, Instructions Instructions);
		public abstract NoReturns SendToReplicateur(ProgressTraitment Source, Instruction Instruction);
		public abstract ULogInfo SendToReplicateur(ContexteMetier ContexteMetier, string Commande, object donnee);

		public abstract NoReturns SendToReplicateur(ProgressTraitment Source, Instruction Instruction, RepCommon.Constantes.RepPriorities RepPriorities);
		public abstract NoReturns SendToReplicateur(ProgressTraitment Source, Instructions Instructions, RepCommon.Constantes.RepPriorities RepPriorities);
		public abstract bool Graphique { get; }
		public abstract InfoTables InfoTables { get; }
		public abstract int ID { get; }
		public abstract string No_Profil { get; }
		public abstract string TmpPath { get; }
		public abstract ContexteMetier CreateContexteMetier();
		public abstract ContexteMetier CreateContexteMetier(ProgressTraitment CronTraitment);

		protected internal string _No_LogApplicatif = "";

		protected IDbConnection _SqlConnection;

		protected ProgressTraitment _CronTraitment;

		/// <summary>
		/// Replacing the connection here affects later sends, queries and contexts, since they all
		/// read _SqlConnection when called.
		/// </summary>
		public IDbConnection SqlConnection { get { return _SqlConnection; } set { _SqlConnection = value; } }

		public IExtracteur(ProgressTraitment CronTraitment, IDbConnection SqlConnection)
		{
			_SqlConnection = SqlConnection;
			_CronTraitment = CronTraitment;
		}

		/// <summary>
		/// Runs the given SQL and returns the first column of the first row as a string; "%nil%"
		/// marks a database NULL and "" marks no row, so callers can tell the two apart.
		/// </summary>
		public string DonneeMoiLeNoDe(ProgressTraitment Source, string SQL)
		{
			SQLDirectReader Reader = new SQLDirectReader(_SqlConnection, SQL);
			Reader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(reader_DatasTraitment);
			Reader.Execute(Source);

			return (string)Reader.ContextReturnData;
		}
		void reader_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
		{
			if(SqlDataResult.DataReader.Read())
			{
				if(SqlDataResult.DataReader.IsDBNull(0))
				{
					Reader.ContextReturnData = "%nil%";
				}
				else
				{
					// GetString expects the column to hold text; other column types are not
					// converted here.
					Reader.ContextReturnData = SqlDataResult.DataReader.GetString(0);
				}
			}
			else
			{
				Reader.ContextReturnData = "";
			}
		}

		private logger.ULog _ULog;

		public void SetLog(logger.ULog ULog)
		{
			_ULog = ULog;
		}

		public logger.ULog GetLog()
		{
			return _ULog;
		}

		/// <summary>
		/// Message, Warning, Erreur and WriteException call _ULog directly, so SetLog must be
		/// called first; IsLog reports whether it has been.
		/// </summary>
		public bool IsLog() { return _ULog != null; }

		public ULogInfo GetULogInfo()
		{
			return SUlogInfo.GetUlogInfo(_ULog);
		}

		public void Message(string Msg)
		{
			_ULog.Info(Msg);
		}
		public void Warning(string Msg)
		{
			_ULog.Warning(Msg);
		}
		public void Erreur(string Msg)
		{
			_ULog.Warning(Msg);
		}
		/// <summary>
		/// Walks the InnerException chain and logs one warning per level, with newlines turned into
		/// &lt;br/&gt; and the source and stack trace shown in italics for HTML display.
		/// </summary>
		public void WriteException(Exception e)
		{
			while(e != null)
			{
				_ULog.Warning(e.Message.Replace("\n", "<br/>") + "<br/><br/><i>" + e.Source.Replace("\n", "<br/>") + e.StackTrace.Replace("\n", "<br/>") + "</i>");
				e = e.InnerException;
			}
		}
	}
}
