/*
 * Creates or updates a customer member from a SOAP request and returns the member number. It first
 * decides between creating and updating. When no member number is given, the decision looks up a
 * live member by the lowercased old mail. When a number is given, a push request creates the
 * member unless a row with that number exists. A new member gets its store and card type from the
 * site, then any explicit or context store. Personal fields are applied afterwards, and any field
 * left null is left unchanged before the save.
 */
using System;
using System.Text;
using LoadResources;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using RepGestionBase.Replication;
using TemplateObjet;
using RepGestionBase.Utilitaire.TacheCron;
using torbeZo;
using RepMetier;
using Replication = RepGestionBase.Replication;

namespace sydaZo.Importation.Requests
{
	public class SOAPRequestMembre: SOAPRequest
	{
        public string IdSite = "";
        public string NoMembre = "";
        public string Ident = "";
        public string Nom = "";
        /// <summary>
        /// Fields defaulting to null (first name, phones, store, birth date) are applied only when
        /// supplied, so null means "keep the current value".
        /// </summary>
        public string Prenom;
        public string OldMail = "";
        public string Mail = "";
        public string Tel;
        public string Cellulaire;
        public string MotDePasse = "";
        public RepCommon.Sexe Sexe;
        public string NoMagasin;
        public string NoAdresse = "";
        /// <summary>
        /// Null leaves the birth date as it is. An empty string clears day, month and year to zero.
        /// Any other value is parsed as an SQL date.
        /// </summary>
        public string SQLDateNaissance;
        public bool Newsletter = true;

		public SOAPRequestMembre()
        {
		}

        public override void SetIdSite(string IdSite)
        {
            this.IdSite = IdSite;
        }

        public override string HumanName()
        {
            return LoadResources.LoadPack.Translate("Client");
        }

        public override string Process(ContexteMetier Context, StringBuilder ReturnMsg)
        {
            _AssureIsANo("IdSite", IdSite);

            if (this.Nom == null || this.Nom.Trim() == "")
                throw new SOAPException(LoadResources.LoadPack.Translate("Le nom du membre doit être renseigné !"));

            if (this.Mail == null || this.Mail.Trim() == "")
                throw new SOAPException(LoadResources.LoadPack.Translate("Le mail du membre doit être renseigné !"));

            // Starts as "create" and is cleared when an existing member is found or implied.
            bool createMembre = true;
            if (NoMembre == "")
            {
                // The lookup uses OldMail, not Mail, so a request can change a member's address.
                // If several live members share that mail, the last row read wins.
                SQLDirectReader r = new SQLDirectReader(Context.Pool, String.Format("SELECT m.no_membre FROM membre AS m WHERE m.quarantaine = 0 AND m.mail = '{0}'", StringSQL.AddSlash(OldMail.ToLower())));
                r.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                {
                    while (SqlDataResult.DataReader.Read())
                    {
                        Reader.CancelCheck();
                        NoMembre = SqlDataResult.DataReader.GetString(0);
                        createMembre = false;
                    }
                };
                r.Execute(Context.ProgressTraitment);
            }
            else
            {
                _AssureIsANo("NoMembre", NoMembre);
                // A push request carries its own member number, so the member is created under
                // that number when no row with it exists. The check covers quarantined rows too.
                // Other requests with a number always update.
                if (IsFromPush)
                {
                    SQLDirectReader r = new SQLDirectReader(Context.Pool, String.Format("SELECT m.no_membre FROM membre AS m WHERE m.no_membre = '{0}'", NoMembre));

                    r.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                    {
                        while (SqlDataResult.DataReader.Read())
                        {
                            Reader.CancelCheck();
                            createMembre = false;
                        }
                    };
                    r.Execute(Context.ProgressTraitment);
                }
                else
                {
                    createMembre = false;
                }
            }

            Replication.Instructions instructions = new Instructions();
            MetierClient client = null;

            if (createMembre)
            {
                // Creation under a given number keeps the pushed member and address numbers.
                // Otherwise the client creates its own number.
                if (createMembre && IsFromPush && NoMembre != "" && NoMembre != null)
                {
                    if (NoAdresse != null && NoAdresse != "")
                    {
                        client = MetierClient.CreerAvecNumeroInterne(Context, Convert.ToInt64(NoMembre), Convert.ToInt64(NoAdresse));
                    }
                    else
                    {
                        client = MetierClient.CreerAvecNumeroInterne(Context, Convert.ToInt64(NoMembre));
                    }
                }
                else
                {
                    client = MetierClient.CreateClient(Context);
                }

                // The site's store and card type are applied first, so an explicit NoMagasin or
                // the context store can override the store afterwards.
                SQLDirectReader r = new SQLDirectReader(Context.Pool, String.Format("SELECT no_magasin, no_typecarte FROM si_site WHERE no_si_site = '{0}'", IdSite));
                r.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                {
                    while (SqlDataResult.DataReader.Read())
                    {
                        client.SetFamilleClientNoMagasin(SqlDataResult.DataReader.GetInt64(0));
                        client.SetNoTypeCarte(SqlDataResult.DataReader.GetInt64(1));
                    }
                };
                r.Execute(Context.ProgressTraitment);

                if (NoMagasin != "" && NoMagasin != null)
                {
                    _AssureIsANo("NoMagasin", NoMagasin);
                    client.SetFamilleClientNoMagasin(Convert.ToInt64(NoMagasin));
                }
                else if (Context.RepNoMagasin != "")
                {
                    client.SetFamilleClientNoMagasin(Convert.ToInt64(Context.RepNoMagasin));
                }
                client.SetMembreChef(true);
                client.SetAdressesNoPays(Convert.ToInt64(Context.UserParams.LocalComportement.PaysDefaut));
            }
            else
            {
                // An update on a number that matches no existing client reports an error instead
                // of creating one.
                client = MetierClient.LoadFromClient(Context, Convert.ToInt64(NoMembre));
                if (client.IsCreation())
                    throw new SOAPException(LoadPack.StringFormat("Le client {0} est introuvable !", NoMembre));
            }

            client.SetMembreIdent(Ident.ToLower());
            // With an unspecified sex, the title is mapped: "m" and "mr" give M; "mme", "mlle" and
            // "mrs" give F. Any other title leaves the sex unchanged.
            if (this.Sexe == RepCommon.Sexe.nc)
            {
                //On cherche l'attribution des nouveaux en francais.
                switch (client.GetMembreIdent().ToLower())
                {
                    case "m":
                    case "mr":
                        client.SetMembreSexe(RepCommon.Sexe.M);
                        break;
                    case "mme":
                    case "mlle":
                    case "mrs":
                        client.SetMembreSexe(RepCommon.Sexe.F);
                        break;
                }
            }
            else
                client.SetMembreSexe(this.Sexe);

            // Names are lowercased and cut to the column width, with an ellipsis marking the
            // truncation.
            client.SetMembreNom(Context.TruncField(Nom.ToLower(), "membre", "nom", '…'));
            if (Prenom != null)
            {
                client.SetMembrePrenom(Context.TruncField(Prenom.ToLower(), "membre", "prenom", '…'));
            }

            if (Tel != null)
            {
                client.SetMembreTel1(Context.TruncField(Tel, "membre", "tel1", '…'));
            }

            if (Cellulaire != null)
            {
                client.SetMembreTel2(Context.TruncField(Cellulaire, "membre", "tel2", '…'));
            }

            if (Mail != null)
            {
                // A mail longer than the column is not truncated but skipped, which leaves the
                // stored mail unchanged.
                if (Mail.Length <= Context.Pool.BaseSchema.TailleTextField("membre", "mail"))
                    client.SetMembreMail(Mail);
            }

            if (SQLDateNaissance != null)
            {
                if (SQLDateNaissance == "")
                {
                    client.SetMembreJJ1(0);
                    client.SetMembreMM1(0);
                    client.SetMembreAA1(0);
                }
                else
                {
                    DateTime dateFormat = StringSQL.FromSQLDateTime(SQLDateNaissance);
                    client.SetMembreJJ1((short)dateFormat.Day);
                    client.SetMembreMM1((short)dateFormat.Month);
                    client.SetMembreAA1((short)dateFormat.Year);
                }
            }

            // Newsletter defaults to true, so omitting it grants mailing consent.
            if (Newsletter)
            {
                client.SetMembreTypeMailingMembre(TypeMailingMembre.Autorisation_OUI);
            }
            else
            {
                client.SetMembreTypeMailingMembre(TypeMailingMembre.Autorisation_NON);
            }

            // A blank password keeps the existing one.
            if (MotDePasse != null && MotDePasse.Trim() != "")
                client.SetMembreMotDePasse(MotDePasse);

            client.Sauvegarde(Context, true);

            return client.GetMembreNoMembre().ToString();
        }
	}
}
