/*
 * Scheduled job that finds every photo linked to a critmod row through listesequencephoto and
 * loads each one. When a photo's height or width exceeds the configured maximum, it re-encodes a
 * resized copy and sends it as an update on the photo table through a replication operation. All
 * ids are collected first, then each photo's data is read by its own query. Progress counts every
 * visited photo, while the logged total counts only successful resizes. Any logged error or
 * warning marks the run as failed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using RepGestionBase;
using LoadResources;
using logger;
using TemplateObjet;
using ralrifen_Systeme.Utilitaire;
using ICSharpCode.SharpZipLib.Zip;
using RepGestionSQL;
using RepGestionBase.Replication;
using RepCommon;

namespace mellaNia.TacheCron
{
	/// <summary>
	/// Tache cron permettant de retailler les photos des modèles qui dépassent la taille maximale
	/// </summary>
	public class TacheCronPhotoReTaille : CronTacheWithArgs<CronArgsPhotoReTaille>
	{
		ULog _ULog;

		protected override void Run(ContexteReplicateur ctx, CronTache.CronTacheRunOutArgs OutArgs)
		{
			Flags |= CronTabOptions.NoDownload;
			OutArgs.IsError = false;
			using (ctx.UseLog("Importation", true, true, false, false, null))
			{

				_ULog = ctx.Logs;
				_ULog.Info(LoadPack.StringFormat("ReTaillage automatique des photos"));
				try
				{
					// Ids are collected in memory first; their count becomes the step total for
					// progress.
					List<long> listphoto = new List<long>();
					StringBuilder Liste = new StringBuilder();
					Liste.Append("SELECT no_photo ");
					Liste.Append("FROM photo ");
					Liste.Append("LEFT JOIN listesequencephoto USING(no_photo) ");
					Liste.Append("LEFT JOIN critmod USING(no_sequencephoto) ");
					Liste.Append("WHERE critmod.no_sequencephoto is not null");


					SQLDirectReader sqlr = new SQLDirectReader(ctx.SqlConnection, Liste.ToString());
					sqlr.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
					{
					while(SqlDataResult.DataReader.Read())
					{
						Reader.CancelCheck();
						listphoto.Add(SqlDataResult.DataReader.GetInt64(0));
					}
					};

					sqlr.Execute(ctx.ProgressTraitment);

					ctx.ProgressTraitment.Stats.ChangeToStep(0, listphoto.Count);
					ctx.ProgressTraitment.Stats.Invalidate();
					int i = 0;
					foreach (long id in listphoto)
					{
						ctx.ProgressTraitment.Stats.CurrentNbMade++;
						Image photo = null;
						Liste = new StringBuilder();
						Liste.Append("SELECT data ");
						Liste.Append("FROM photo AS p ");
						Liste.AppendFormat("WHERE p.no_photo = {0} ", id);
						SQLDirectReader sqli = new SQLDirectReader(ctx.SqlConnection, Liste.ToString());
						sqli.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
						{
							while (SqlDataResult.DataReader.Read())
							{
								Reader.CancelCheck();
								// If several rows came back, the last one decoded is kept. With no
								// row, photo stays null and the id is skipped.
								photo = StringSQL.ImgFromSQL(SqlDataResult.DataReader.GetString(0));
							}
						};

						sqli.Execute(ctx.ProgressTraitment);
						if (photo != null)
						{	
							// Only photos larger than TailleMax on either side are resized. The
							// counter i rises only when building and sending the update both
							// succeed; if either throws, the loop moves on to the next photo.
							if (photo.Height > _Configuration.TailleMax || photo.Width > _Configuration.TailleMax)
							{
								try
								{
									_SendToReplicateur(ctx, Photo(id, photo, _Configuration.TailleMax, out photo));
									i++;
								}
								catch
								{

								}
							}
						}
					}

					_Message(LoadPack.StringFormat("Nombre de photos traitées : {0}", i));
				}
				catch (Exception ex)
				{
					_WriteException(ex);
				}



				// Any error or warning logged during the run, including those written by
				// _WriteException, flags the run as an error.
				if (_ULog.HasErrors || _ULog.HasWarning)
				{
					OutArgs.IsError = true;
				}

				_ULog.Info("Fin du traitement");
				OutArgs.Message += TemplateObjet.API.SUlogInfo.GetLien(_ULog);
			}
		}

		void TacheCronPhotoReTaille_UploadProgress(CronTache Tache, CronTache.UploadProgressEventArgs Args)
		{
			Args.PercentProgress = 10;
		}




		/// <summary>
		/// Builds the replication update for one photo. It resizes to PhotosSizeMax, or to the
		/// current user's diaporama maximum when PhotosSizeMax is 0 or less, and saves the image to
		/// bytes. It stores the MD5 hex, the byte length and the Base64 data, keyed by no_photo.
		/// </summary>
		public static InstructionUpdate Photo(long no_photo, Image Img, int PhotosSizeMax, out Image Image_out)
		{
			Image photoOut = Img;
			MemoryStream pstream = default(MemoryStream);
			try
			{
				if (PhotosSizeMax > 0)
				{
					photoOut = LoadPack.RetailImg(Img, PhotosSizeMax);
				}
				else
				{
					photoOut = LoadPack.RetailImg(Img, Parametre.CurrentUser.Params.Comportement.DiaporamaInsertPhotoMaxSize);
				}

				var r = LoadPack.HiResSaveImg(photoOut);

				string md5 = IOLicence.Md5Hash.HexaHash(r);

				return new InstructionUpdate("photo",
					new Field[] {
						new Field("md5", md5),
						new Field("size", r.Length),
						new Field("data", Convert.ToBase64String(r))
					},
					no_photo.ToString());
			}
			finally
			{
				if (pstream != default(MemoryStream))
					pstream.Close();


				// Assigned in finally so the out image is set even if saving or hashing throws. It
				// is the resized image when resizing succeeded, otherwise the input.
				Image_out = photoOut;
			}
		}
		private void _Message(string Msg)
		{
			_ULog.Info(Msg);
		}

		private NoReturns _SendToReplicateur(ContexteReplicateur ctx,Instructions Instructions)
		{
			Operation Operation = new Operation();
			Operation.Instructions.Add(Instructions);
			// Each update is wrapped in its own operation, at priority TresBasse.
			Operation.Priority = RepCommon.Constantes.RepPriorities.TresBasse;
			
			return Operation.TraitementOperation(ctx.ProgressTraitment, ctx.RepEnvironment, ctx.SqlConnection);
		}

		private NoReturns _SendToReplicateur(ContexteReplicateur ctx, Instruction Instruction)
		{
			Operation Operation = new Operation();
			Operation.Instructions.Add(Instruction);
			Operation.Priority = RepCommon.Constantes.RepPriorities.TresBasse;

			return Operation.TraitementOperation(ctx.ProgressTraitment, ctx.RepEnvironment, ctx.SqlConnection);
		}

		private void _WriteException(Exception e)
		{
			// Logs the exception and then each inner exception in turn, replacing newlines with
			// <br/> so the message, source and stack trace render as HTML.
			while (e != null)
			{
				_ULog.Error(e.Message.Replace("\n", "<br/>") + "<br/><br/><i>" + e.Source.Replace("\n", "<br/>") + e.StackTrace.Replace("\n", "<br/>") + "</i>");
				e = e.InnerException;
			}
		}
	}

	public class CronArgsPhotoReTaille : SerializableXml<CronArgsPhotoReTaille>
	{
		/// <summary>
		/// Default maximum side, in pixels, used when the task arguments do not set one.
		/// </summary>
		public int TailleMax = 1024;
	}
}
