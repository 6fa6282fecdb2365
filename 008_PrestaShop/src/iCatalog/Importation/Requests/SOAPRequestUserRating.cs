/*
 * Creates, updates or removes a user rating for a site, after checking that the site exists and
 * accepts ratings. When an existing rating id is given, the stored row fills in whichever of
 * title, text and note the request left empty. All the work is expressed as one instruction list,
 * and the number of the created or changed rating is extracted from its result.
 */
using System;
using System.Data;
using System.Text;
using LoadResources;
using sydaZo.GestionCdes;
using sydaZo.GestionCdes.Enums;
using RepGestionBase;
using ralrifen_Systeme.Utilitaire;
using System.Diagnostics;
using RepCommon;
using InfosReaders;
using RepGestionSQL;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire.TacheCron;
using Parametre;
using System.Windows.Forms;
using PlugIns;
using IOLicence;
using NetworkLayer.Utilitaires;
using System.Xml.Serialization;

namespace sydaZo.Importation.Requests
{
	public class SOAPRequestUserRating : SOAPRequest
	{
		/// <summary>
		/// Date defaults to the time the request object is built, already in SQL format.
		/// </summary>
		public string IdModele = "", IdMembre = "", IdSite = "", IdUserRating = "", Date = RepCommon.StringSQL.FormatSQLDateTime(DateTime.Now), Libelle = "", Texte = "";
		/// <summary>
		/// -1 marks a note that was not sent, so the stored rate is used instead.
		/// </summary>
		public int Note = -1;
		public bool Remove;
		
		public override void SetIdSite(string IdSite)
		{
			this.IdSite = IdSite;
		}
		
		public override string HumanName()
		{
			return LoadResources.LoadPack.Translate("Avis internaute");
		}

		public override string Process(ContexteMetier Context, System.Text.StringBuilder ReturnMsg)
		{
			_AssureIsANo("IdModele", IdModele);
			_AssureIsANo("IdMembre", IdMembre);
			_AssureIsANo("IdSite", IdSite);
			
			bool		createMode = true;
			
			if (IdUserRating != "")
			{
				_AssureIsANo("IdUserRating", IdUserRating);
				
				SQLDirectReader	RatingReader = new SQLDirectReader(Context.Pool,
						    string.Format("SELECT * FROM si_userrating WHERE no_si_userrating = '{0}'", IdUserRating));
				// A matched row switches createMode off; without one, createMode stays on, and in
				// push mode the rating is then inserted under the given id.
				RatingReader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
				{
					while (SqlDataResult.DataReader.Read())
					{
						Reader.CancelCheck();
						
						if (Libelle == null || Libelle == "")
							Libelle = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("libelle"));
						if (Texte == null || Texte == "")
							Texte = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("avis"));
						if (Note < 0)
							Note = SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("rate"));
						createMode = false;
					}
				};
				RatingReader.Execute(Context.ProgressTraitment);
				
				// Only an empty Libelle after the lookup counts as not found, so a request that
				// sent its own title for a missing id passes.
				if (Libelle == "")
					throw new SOAPException(LoadResources.LoadPack.StringFormat("L'avis internaute {0} n'a pas été trouvé !", IdUserRating));
			}
			else
			{
				if (Remove)
					_AssureIsANo("IdUserRating", IdUserRating);
				
				if (Texte == "" || Libelle == "")
					throw new SOAPException(LoadResources.LoadPack.StringFormat("Le libellé ou le texte de l'avis n'a pas été renseigné !"));
			}
			
			ConfigSiteInternet	CfgSite = ConfigSiteInternet.CreateFromNo(Context.ProgressTraitment, Context.Pool, IdSite);
				
			if (CfgSite == null)
				throw new SOAPException(LoadResources.LoadPack.StringFormat("Le site {0} n'a pas été trouvé !", IdSite));
			
			// Ratings are refused unless the RatingEnabled flag is set in the site options.
			if ((CfgSite.Options & FlagsConfigSite.RatingEnabled) == 0)
				throw new SOAPException(LoadResources.LoadPack.Translate("La configuration du site n'accepte pas les avis utilisateurs !"));
			
			Instructions	Instrs = new Instructions();
			
			// Removal places the row in quarantine instead of writing any fields.
			if (Remove)
				Instrs.Add(new InstructionQuarantaine("si_userrating", IdUserRating, TypeQuarantaine.aucune));
			else
			{
				// Date is parsed and formatted again, so a caller-supplied value is normalized;
				// published is 1 when the RatingPostModeration flag is set and 0 otherwise.
				Field[]		fInstr = {
					new Field("no_si_site", IdSite),
					new Field("no_modele", IdModele),
					new Field("no_membre", IdMembre),
					new Field("date_rating", StringSQL.FormatSQLDateTime(StringSQL.FromSQLDateTime(Date))),
					new Field("rate", Note),
					new Field("libelle", Libelle),
					new Field("avis", Texte),
					new Field("published", Convert.ToInt32((CfgSite.Options & FlagsConfigSite.RatingPostModeration) == FlagsConfigSite.RatingPostModeration))
				};
				
				// Push requests follow what the lookup found, inserting under the sender's id when
				// no row exists; other requests update whenever an id is given and insert
				// otherwise.
				if (IsFromPush)
				{
					if (createMode)
					{
						InstructionInsert	Ins = new InstructionInsert("si_userrating", fInstr);
						
						if (IdUserRating != "")
							Ins.Fields.Add(new Field("no_si_userrating", IdUserRating));
						Instrs.Add(Ins);
					}
					else
						Instrs.Add(new InstructionUpdate("si_userrating", fInstr, IdUserRating));
				}
				else
				{
					if (IdUserRating != "")
						Instrs.Add(new InstructionUpdate("si_userrating", fInstr, IdUserRating));
					else
						Instrs.Add(new InstructionInsert("si_userrating", fInstr));
				}
			}
			
			return ExtractNoFromReturn(TraitmentInstruction(Context, Instrs), "si_userrating");
		}
	}
}
