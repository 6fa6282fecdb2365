/*
 * Builds a label-generation request for a parcel carrier web service from store, customer and
 * order data, and adapts it to the destination before sending it.
 * IPSColissimoService.CreerEtiquette reads the carrier parameters from the transporter's XML and
 * works out the parcel weight. It turns the store and the delivery address into Address objects
 * and assembles a CmdGenerateLabel from Service, Parcel, Sender and Addressee.
 * CmdGenerateLabel.Check must run before the customs step, because it is what attaches a
 * CustomsDeclarations block; when one exists, articles are read from the database, validated and
 * totalled before GenerationEtiquette sends the request. Test follows the same path with a dummy
 * addressee while test mode is forced on.
 */
using LoadResources;
using logger;
using ralrifen_Systeme;
using RepGestionBase;
using RepGestionSQL;
using RepMetier;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web.Script.Serialization;
using TemplateObjet;
using TemplateObjet.API;
using TemplateObjet.ParamsControl;

namespace sydaZo.TransportIntegration.WebserviceColissimo
{
	/// <summary>
	/// Structure des données décrivant une adresse colissimo
	/// </summary>
	public class Address
	{
		public string companyName;
		public string lastName;
		public string firstName;
		//Bâtiment/Escalier/Appartement
		public string line0;
		//Résidence/Batiment/Immeuble
		public string line1;
		//Voie
		public string line2;
		//Lieuxdit
		public string line3;
		public string countryCode;
		public string city;
		public string zipCode;
		public string phoneNumber;
		public string mobileNumber;
		public string doorCode1;
		public string doorCode2;
		public string email;
		public string intercom;
		/// <summary>
		/// Code ISO de la langue en 2 lettres (EN,FR,IT,ES,PT,DE)
		/// </summary>
		public string language = "FR";
		/// <summary>
		/// Copies the arguments into the line layout the fields describe: addressLine becomes
		/// line2, etageEscalierAppt becomes line0, batimentResidence becomes line1 and lieudit
		/// becomes line3. An empty company name is stored as null. A country code is upper-cased,
		/// so "fr" becomes "FR", and a null country code stays null.
		/// </summary>
		public Address(string companyName, string lastName, string firstName, string countryCode, string addressLine, string zipCode, string etageEscalierAppt = null, string batimentResidence = null, string lieudit = null, string city = null, string phoneNumber = null, string mobileNumber = null, string doorCode1 = null, string doorCode2 = null, string email = null, string intercom = null, string language = "FR")
		{
			this.companyName = (companyName == "" ? null : companyName);
			this.lastName = lastName;
			this.firstName = firstName;
			this.line0 = etageEscalierAppt;
			this.line1 = batimentResidence;
			this.line2 = addressLine;
			this.line3 = lieudit;
			this.countryCode = ((countryCode != null) ? countryCode.ToUpper() : null);
			this.city = city;
			this.zipCode = zipCode;
			this.phoneNumber = phoneNumber;
			this.mobileNumber = mobileNumber;
			this.doorCode1 = doorCode1;
			this.doorCode2 = doorCode2;
			this.email = email;
			this.intercom = intercom;
			this.language = "FR";
		}
	}

	/// <summary>
	/// Structure des données décrivant un destinataire colissimo
	/// </summary>
	public class Addressee
	{
		public string addresseeParcelRef;
		public string codeBarForReference;
		public string serviceInfo;
		public Address address;
		/// <summary>
		/// Only the address is required. The parcel reference, barcode reference and service info
		/// stay null unless given.
		/// </summary>
		public Addressee(Address address, string addresseeParcelRef = null, string codeBarForReference = null, string serviceInfo = null)
		{
			this.addresseeParcelRef = addresseeParcelRef;
			this.codeBarForReference = codeBarForReference;
			this.serviceInfo = serviceInfo;
			this.address = address;
		}
	}

	/// <summary>
	/// Structure des données décrivant un article d'un envoi export non communautaire
	/// </summary>
	public class CustomsDeclarationsArticle
	{
		public int quantity;
		public decimal weight;
		public decimal value;
		public string originCountry;
		/// <summary>
		/// The model identifier has no setter and is fixed by the constructor. CreerEtiquette reads
		/// it to name the model in a missing-data exception.
		/// </summary>
		private string _no_modele;
		public string no_modele
		{
			get { return _no_modele; }
		}
		public string description = "";
		public string hsCode = "";
		public string currency = "";
		public string artref = "";
		public string originalIdent = "A";
		/// <summary>
		/// Constructeur surchargé d'un article d'un envoi export non communautaire
		/// </summary>
		/// <param name="ean">le code-barre</param>
		/// <param name="code_modele">le code du modéle (libellé produit)</param>
		/// <param name="taille">le libellé de taille</param>
		/// <param name="niveau1">le libellé des critères sélectionnés pour le niveau1</param>
		/// <param name="niveau2">le libellé des critères sélectionnés pour le niveau2</param>
		/// <param name="niveau3">le libellé des critères sélectionnés pour le niveau3</param>
		/// <param name="niveau4">le libellé des critères sélectionnés pour le niveau4</param>
		/// <param name="unit_value">prix unitaire TTC</param>
		/// <param name="unit_weight">poids unitaire en kg</param>
		/// <param name="qty">quantité en nombre d'articles (entier)</param>
		/// <param name="currency">le code iso4217 de monnaie sur 3 digits</param>
		/// <param name="hscode">le code douane sur 6 à 10 digits</param>
		/// <param name="no_modele">l'identifiant du modéle</param>
		public CustomsDeclarationsArticle(string ean, string code_modele, string taille, string niveau1, string niveau2, string niveau3, string niveau4, decimal unit_value, decimal unit_weight, int qty, string currency, string hscode, string no_modele, string codePays)
		{
			// Builds the article description from the model code, then each non-blank criterion
			// label, then the size label. Each part is separated by one space.
			this._no_modele = no_modele;
			StringBuilder sb = new StringBuilder();
			sb.Append(code_modele);
            // A criterion label is skipped when it is null, blank, or equal to "par défaut" after
            // trimming, ignoring case. For example, code "Shirt", niveau1 "Blue", niveau2 "Par
            // défaut" and taille "M" give "Shirt Blue M".
            if (niveau1 != null && niveau1.Trim() != "" && niveau1.Trim().ToLower() != "par défaut")
			{
				sb.Append(" ");
				sb.Append(niveau1);
			}
            if (niveau2 != null && niveau2.Trim() != "" && niveau2.Trim().ToLower() != "par défaut")
			{
				sb.Append(" ");
				sb.Append(niveau2);
			}
            if (niveau3 != null && niveau3.Trim() != "" && niveau3.Trim().ToLower() != "par défaut")
			{
				sb.Append(" ");
				sb.Append(niveau3);
			}
            if (niveau4 != null && niveau4.Trim() != "" && niveau4.Trim().ToLower() != "par défaut")
			{
				sb.Append(" ");
				sb.Append(niveau4);
			}
            // The size label is skipped when it is null, blank or just ".".
            if (taille != null && taille.Trim() != "" && taille.Trim().ToLower() != ".")
			{
				sb.Append(" ");
				sb.Append(taille);
			}
			// The assembled text is passed to FormatString.Trunc with a limit of 64 and '…' as the
			// marker.
			this.description = FormatString.Trunc(sb.ToString(), 64, '…');
			this.quantity = qty;
			this.weight = unit_weight;
			this.value = unit_value;
			this.currency = currency;
			// A currency given as "978" is rewritten to "EUR". Any other value is kept exactly as
			// received.
			if (this.currency == "978")
			{
				this.currency = "EUR";
			}
			// The barcode becomes the article reference. CreerEtiquette uses this reference, with
			// the description, in error messages.
			this.artref = ean;
			this.hsCode = hscode;
			// The origin country is upper-cased, and a null origin country stays null.
			// CreerEtiquette reports a null or blank origin as missing country data.
			this.originCountry = (codePays != null ? codePays.ToUpper() : null);
		}
	}

	/// <summary>
	/// Structure des données décrivant une catégorie d'un envoi export non communautaire
	/// </summary>
	public class CustomsDeclarationsCategory
	{
		public string value = "3";
		/// <summary>
		/// Stores the category as text, so the default 3 becomes "3". CreerEtiquette sets "3" again
		/// explicitly after filling the articles.
		/// </summary>
		public CustomsDeclarationsCategory(int value = 3)
		{
			this.value = value.ToString();
		}
	}

	/// <summary>
	/// Structure des données décrivant une origine d'un envoi export non communautaire
	/// </summary>
	public class CustomsDeclarationsOriginal
	{
		public int value;
		public string originalIdent = "A";
		public string originalInvoiceNumber = "";
		public string originalInvoiceDate = "";
		public CustomsDeclarationsOriginal()
		{
		}
	}

	/// <summary>
	/// Structure des données décrivant l'ensemble des articles d'un envoi export non communautaire
	/// </summary>
	public class CustomsBlock
	{
		/// <summary>
		/// Starts empty. CreerEtiquette adds one entry for each shipped line that has a positive
		/// quantity.
		/// </summary>
		public List<CustomsDeclarationsArticle> article = new List<CustomsDeclarationsArticle>();
		public CustomsDeclarationsCategory category = new CustomsDeclarationsCategory();
		public CustomsBlock()
		{
		}
	}

	/// <summary>
	/// Structure des données décrivant un envoi export non communautaire
	/// </summary>
	public class CustomsDeclarations
	{
		/// <summary>
		/// Stays 0 until CustomDeclarationsNeeded sets it to 1.
		/// </summary>
		public int includeCustomsDeclarations;
		public CustomsBlock contents = new CustomsBlock();
		public CustomsDeclarations()
		{
		}
	}

	/// <summary>
	/// Service colissimo pour iPOLARIS
	/// </summary>
	public class IPSColissimoService : AutoConfiguredColissimoService
	{
        #region conversion structure polaris

        /// <summary>
        /// Throws ArgumentException when the country number is null or empty. It also throws when
        /// loading returns nothing or a record that reports IsCreation, so callers always receive a
        /// loaded country.
        /// </summary>
        private static ralrifen_Systeme.MetierPays InfosPaysToMetierPays(ContexteMetier ctx, InfosReaders.InfosPays pays)
        {
            if (pays.NoPays == null || pays.NoPays == "") throw new ArgumentException("pays introuvable");
            MetierPays p = MetierPays.LoadFromPays(ctx, pays.NoPays);
            if (p == null || p.IsCreation()) throw new ArgumentException("pays introuvable");
            return p;
        }

        //conversion des adresses postales
        private static void ConversionAdressePolarisVersColissimo(string adresse1, string adresse2, string adresse3, out string line0, out string line1, out string line2)
        {
            // Pushes only non-blank lines, in order, then pops them, so the last non-blank line
            // fills line2 and earlier ones fill line1 and line0. For example, "Bât A", "" and "12
            // rue X" give line2 "12 rue X", line1 "Bât A" and line0 "". Unused outputs stay ""
            // rather than null.
            Stack<String> l = new Stack<String>();
            line0 = "";
            line1 = "";
            line2 = "";
            if (adresse1.Trim() != "") l.Push(adresse1);
            if (adresse2.Trim() != "") l.Push(adresse2);
            if (adresse3.Trim() != "") l.Push(adresse3);
            if (l.Count > 0) line2 = l.Pop();
            if (l.Count > 0) line1 = l.Pop();
            if (l.Count > 0) line0 = l.Pop();
        }

        //conversion codes ISO et libellés de pays
        private static string ConversionPaysPolarisVersColissimo(MetierPays pays)
        {
            // Delegates using the country's name, province and two-letter ISO 3166 code.
            return ConversionPaysPolarisVersColissimo(pays.GetPaysPays(), pays.GetPaysProvince(), pays.GetPaysCodeISO3166a2());
        }
        private static string ConversionPaysPolarisVersColissimo(string pays, string province, string codePays)
        {
            // A present code is returned as is, except "uk" and "gb", which become "u1". The
            // comparison is case-sensitive, so "GB" is returned unchanged.
            if (codePays != "" && codePays != null)
            {
                if (codePays == "uk" || codePays == "gb") return "u1";
                else return codePays;
            }

            // Without a code, the country name, plus the province when one is set, is built only
            // to appear in the exception message.
            string nomPays = FormatString.UcFirst(pays);
            if (province != null && province.Trim() != "") nomPays += ", " + FormatString.UcFirst(province);

            // Reached for every null or empty code, so a country without a two-letter code always
            // stops label creation.
            throw new ArgumentException(string.Format("impossible de trouver le code ISO 3166/2 du pays «{0}» : il faut le définir dans la fenêtre d'information du pays !", nomPays));
        }

        #endregion

        public IPSColissimoService(IParamsValues userParams)
            : base(userParams) { }


        /// <summary>
        /// Vérifie si on peut envoyer le colis à colissimo
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="colis"></param>
        /// <returns></returns>
        public static bool ColisEstCompatible(ContexteMetier ctx, sydaZo.GestionCdes.Colis colis)
        {
            // Returns false for a null parcel. It also returns false when the licence is missing
            // or lacks the "colissimo" specific.
            if (colis == null) return false;
            if (ctx.IOLicence == null || !ctx.IOLicence.ContainsAllSpecifics("colissimo")) return false;
            // The transporter's XML must describe a WebserviceColissimo integration with
            // parameters present. CreerEtiquette repeats the same check and throws instead of
            // returning false.
            TransportIntegrationParams param = SerializableXml<TransportIntegrationParams>.LoadFromXML(colis.Transporteur.WebserviceParams);
            if (param == null || param.Type != TransportServiceType.WebserviceColissimo || param.ParamsColissimo == null) return false;
            return true;
        }

        /// <summary>
        /// Vérifie si on peut envoyer un colis avec cette configuration
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="cfg"></param>
        /// <returns></returns>
        public bool Test(ContexteMetier ctx, ParametresColissimoTransporteur cfg)
        {
            // Saves the current TestMode and forces test mode on. It then builds a label with the
            // current store as sender and a fixed Paris addressee, using only cfg's product type
            // and this service's own credentials and format.
            bool tst = TestMode;
            try
            {
                TestMode = true;
                //test rapide : générer une étiquette bidon !
                CmdGenerateLabel etq = new CmdGenerateLabel(this.NumeroContrat, this.MotDePasse, this.FormatEtiquette, new Letter(new Service(cfg.TypeProduit), new Parcel(1),
                    new Sender(CalculAdresseMagasin(ctx, ctx.UserParams.No_Magasin)),
                    new Addressee(new Address("TEST", "TEST", "Test", "FR", "1 rue du Test", "75000", null, null, null, "Paris")))
                );
                // The result is discarded. Success is shown by the absence of an exception, so
                // Test either returns true or throws.
                GenerationEtiquette(etq);
                return true;
            }
            finally
            {
                // Restores the previous mode even when generation throws, so a failed test does
                // not leave the service in test mode.
                TestMode = tst;
            }
        }

        private Address CalculAdresseMagasin(ContexteMetier ctx, string no_magasin)
        {
            // Loads the store by number and its country from the store's country number.
            norteRo.Metier.BaseSetup.MetierMagasin magasin = norteRo.Metier.BaseSetup.MetierMagasin.LoadFromMagasin(ctx, no_magasin, null, null, null);
            MetierPays pays = ralrifen_Systeme.MetierPays.LoadFromPays(ctx, magasin.GetMagasinNoPays().ToString());
            string line0 = "";
            string line1 = "";
            string line2 = "";
            // Takes the first non-empty of the store's three phone numbers.
            string tel = FormatString.PremiereChaineNonVide(new string[] { magasin.GetMagasinTel1(), magasin.GetMagasinTel2(), magasin.GetMagasinTel3() });
            // The country decides whether that number is a mobile. This decides which Address
            // field receives it below.
            bool tel_est_portable = pays.EstUnPortable(ctx, tel);

            // Splits the three store address lines into line0 to line2, as shown in
            // ConversionAdressePolarisVersColissimo.
            ConversionAdressePolarisVersColissimo(magasin.GetMagasinAdresse1(), magasin.GetMagasinAdresse2(), magasin.GetMagasinAdresse3(), out line0, out line1, out line2);
            // The postal code and city must both be non-blank. Otherwise an LException naming the
            // store stops label creation.
            if (magasin.GetMagasinCodePostal().Trim() == "") throw new LException("vous n'avez pas défini le code postal du magasin {0}", magasin.GetMagasinNom());
            if (magasin.GetMagasinVille().Trim() == "") throw new LException("vous n'avez pas défini la ville du magasin {0}", magasin.GetMagasinNom());
            // The upper-cased store name is the company, with no person name. The phone goes to
            // either phoneNumber or mobileNumber, never both, and the email is the store's first
            // mail.
            return new Address(magasin.GetMagasinNom().ToUpper(), null, null, ConversionPaysPolarisVersColissimo(pays), line2, magasin.GetMagasinCodePostal(), line0, line1, null, magasin.GetMagasinVille(), tel_est_portable ? null : tel, tel_est_portable ? tel : null, null, null, magasin.GetMagasinMail1());
        }

        private Address CalculAdresseClient(ContexteMetier ctx, InfosReaders.InfosAdresse adresse, InfosReaders.InfosClient client)
        {
            string line0 = "";
            string line1 = "";
            string line2 = "";
            // The delivery address lines are split the same way as the store's.
            ConversionAdressePolarisVersColissimo(adresse.Adresse1, adresse.Adresse2, adresse.Adresse3, out line0, out line1, out line2);
            bool tel_est_portable = false;
            string tel = "";

            // Throws when the delivery address has no country, as in InfosPaysToMetierPays.
            MetierPays pays = InfosPaysToMetierPays(ctx, adresse.Pays);
            // A phone on the delivery address wins over the customer's own numbers.
            if (adresse.Telephone != null && adresse.Telephone.Trim() != "")
            {
                tel = adresse.Telephone;
                tel_est_portable = pays.EstUnPortable(ctx, tel);
            }
            else
            {
                // Otherwise the country picks its preferred mobile number between the customer's
                // two phones. The result is then classified like any other number.
                tel = pays.ObtenirNumeroPortableDePreferenceParmi(ctx, new string[] { client.Tel1, client.Tel2 });
                tel_est_portable = pays.EstUnPortable(ctx, tel);
            }
            // The postal code and city are required for the addressee, just as for the sender.
            if (adresse.CodePostal.Trim() == "") throw new LException("code postal du client non renseigné");
            if (adresse.Ville.Trim() == "") throw new LException("ville du client non renseigné");
            
            string raison_sociale = adresse.RaisonSociale.Trim();
            string prenom = client.Prenom.Trim();
            string nom = client.Nom.Trim();
            // When a company name is present, the person's first and last names are cleared, so
            // the label carries the company only. An empty company name becomes null in the
            // Address constructor.
            if (raison_sociale != "") { prenom = ""; nom = ""; }
            return new Address(raison_sociale, nom, prenom, ConversionPaysPolarisVersColissimo(pays), line2, adresse.CodePostal, line0, line1, null, adresse.Ville, tel_est_portable ? null : tel, tel_est_portable ? tel : null, null, null, client.Email);
        }

        /// <summary>
        /// Sums the unit price including tax times the delivered quantity over each parcel line.
        /// For example, 2 × 19.90 + 1 × 5.00 gives 44.80. Parcel insurance uses this sum.
        /// </summary>
        static decimal CalculValeurColis(ContexteMetier ctx, sydaZo.GestionCdes.Colis colis)
        {
            decimal total = 0;
            foreach (var det in colis)
            {
                total += det.DetailCdeClient.Pvuttc * det.QteLiv;
            }
            return total;
        }
        /// <summary>
        /// Création d'une nouvelle étiquette colissimo
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="client"></param>
        /// <param name="colis"></param>
        /// <returns></returns>
        public ReponseEtiquette CreerEtiquette(ContexteMetier ctx, InfosReaders.InfosClient client, sydaZo.GestionCdes.Colis colis)
        {
            // Exceptions that report missing data pass through unchanged so callers can tell what
            // is absent. Any other failure is wrapped in a UEG_Exception.
            try
            {
                // The parcel must already have a number. The parcel number is also converted to
                // Int64 for the customs query.
                if (colis.NoColis == null || colis.NoColis == "") throw new ArgumentException("le colis n'existe pas");
                TransportIntegrationParams param = SerializableXml<TransportIntegrationParams>.LoadFromXML(colis.Transporteur.WebserviceParams);
                if (param == null || param.Type != TransportServiceType.WebserviceColissimo || param.ParamsColissimo == null) throw new ArgumentException("le colis n'est pas compatible avec l'envoi colissimo");
                //on récupére la configuration colissimo
                ParametresColissimoTransporteur cfg = param.ParamsColissimo;

                //est-il nécessaire de calculer le poids colissimo ?
                decimal poids_colis = (decimal)colis.Poids;

                // A recorded weight of zero or less is replaced by the packaging weight plus the
                // computed weight, but only when automatic weight is enabled. The weight is then
                // divided by 1000 and rounded to two decimals for the Parcel, so 1250 becomes
                // 1.25. The parcel is insured for the order-line value only when insurance is on
                // and the product is DOS.
                if (poids_colis <= 0 && param.ParamsColissimo.PoidsAutomatique) poids_colis = cfg.PoidsEmballage + colis.CalculPoidsColisAutomatique(ctx);
                // If no positive weight can be found, a missing-weight exception carrying the
                // parcel and order codes is raised.
                if (poids_colis <= 0) throw new TransportIntegrationMissingException(TransportIntegrationMissingException.MissingInfo.poids_colis, colis, null, string.Format("Poids du colis #{0} de la commande #{1}", colis.NoColis, colis.Commande.CodeCdeFormated));

                //prépare la requête colissimo
                CmdGenerateLabel etq = new CmdGenerateLabel(this.NumeroContrat, this.MotDePasse, this.FormatEtiquette,
                    new Letter(new Service(cfg.TypeProduit, colis.Commande.CodeCdeFormated),
                    new Parcel(Math.Round(poids_colis / 1000, 2), false, null, cfg.Assurance && cfg.TypeProduit == Produits.DOS ? CalculValeurColis(ctx, colis) : Decimal.Zero),
                    new Sender(CalculAdresseMagasin(ctx, ctx.UserParams.No_Magasin)),
                    new Addressee(CalculAdresseClient(ctx, colis.AdresseExpedition, client)))
                );

                //effectue les vérifications et ajuste les services en fonction des besoins
                etq.Check();

                //effectue les ajustements finaux spécifiques à iCatalog si le colis doit passer en douane
                if (etq.letter.customsDeclarations != null)
                {
                    //comptage du nombre total d'articles
                    int qte = 0;
                    // Reads one row per parcel line whose model exists. Columns hold: the highest
                    // type-0 code for the line's criteria and size, the model weight, the
                    // delivered quantity and the unit price divided by taxe1. They also hold the
                    // model code, the size and criterion labels, the model id and the model's
                    // country fields. The customs code falls back from model to sub-family to
                    // family to rayon, and NULLIF makes an empty string fall through like a NULL.
                    ctx.SQLReader(string.Format(@"SELECT 
                                                    (SELECT MAX(code) FROM code LEFT JOIN critcode ON (code.no_code = critcode.no_code) WHERE critcode.no_critmod = cc.no_critmod AND critcode.no_libtaille = lt.no_libtaille AND type = 0),
                                                    m.poids, c.qte_liv, d.pvuttc / d.taxe1, 
                                                    m.code_modele, lt.libelle, n1.libelle, n2.libelle, n3.libelle, n4.libelle,
                                                    COALESCE(NULLIF(m.codedouane, ''), COALESCE(NULLIF(sous_famille.hscode, ''), COALESCE(NULLIF(famille.hscode, ''), rayon.hscode))), 
                                                    m.no_modele, p.pays, p.province, p.iso_3166a2
                                            FROM si_colisdet AS c
                                            LEFT JOIN si_detcdecli AS d ON(d.no_si_detcdecli = c.no_si_detcdecli)
                                            LEFT JOIN si_ligcdecli AS l ON(l.no_si_ligcdecli = d.no_si_ligcdecli)
                                            LEFT JOIN critmod AS cc ON(cc.no_critmod = l.no_critmod)
                                            LEFT JOIN modele AS m ON (m.no_modele = cc.no_modele) 
                                            LEFT JOIN pays AS p ON (p.no_pays = m.no_pays)
                                            LEFT JOIN sous_famille ON (sous_famille.no_sous_famille = m.no_sous_famille) LEFT JOIN famille ON (famille.no_famille = sous_famille.no_famille) LEFT JOIN rayon ON (rayon.no_rayon = famille.no_rayon)
                                            LEFT JOIN article AS a ON (a.no_article = d.no_article)
                                            LEFT JOIN libtaille AS lt ON (lt.no_libtaille = a.no_libtaille)
                                            LEFT JOIN niveau1 AS n1 ON (n1.no_niveau1 = cc.no_niveau1) LEFT JOIN niveau2 AS n2 ON (n2.no_niveau2 = cc.no_niveau2) LEFT JOIN niveau3 AS n3 ON (n3.no_niveau3 = cc.no_niveau3) LEFT JOIN niveau4 AS n4 ON (n4.no_niveau4 = cc.no_niveau4)
                                            WHERE c.no_si_colis = {0} AND m.no_modele IS NOT NULL", Convert.ToInt64(colis.NoColis)), (r) =>
                    {
                        // Rows with a zero or negative quantity are left out of both the article
                        // list and the total count.
                        int quantity = r.DataReader.GetInt32(2);
                        if (quantity > 0)
                        {
                            qte += quantity;
                            // Each row becomes one article. Price and weight are rounded to two
                            // decimals, and the weight is divided by 1000 first. The currency
                            // comes from the store of the order's website. A row whose origin
                            // country has no ISO code throws from
                            // ConversionPaysPolarisVersColissimo, and the outer catch wraps that
                            // exception.
                            etq.letter.customsDeclarations.contents.article.Add(new CustomsDeclarationsArticle(
                                r.DataReader.IsDBNull(0) ? null : r.DataReader.GetString(0).Trim(),
                                r.DataReader.GetString(4),
                                r.DataReader.IsDBNull(5) ? null : r.DataReader.GetString(5),
                                r.DataReader.IsDBNull(6) ? null : r.DataReader.GetString(6),
                                r.DataReader.IsDBNull(7) ? null : r.DataReader.GetString(7),
                                r.DataReader.IsDBNull(8) ? null : r.DataReader.GetString(8),
                                r.DataReader.IsDBNull(9) ? null : r.DataReader.GetString(9),
                                Math.Round(r.DataReader.GetDecimal(3), 2),
                                Math.Round(r.DataReader.GetDecimal(1) / 1000, 2),
                                r.DataReader.GetInt32(2),
                                colis.Commande.SiteInternet.Magasin.Monnaie.CodeInternationnal,
                                r.DataReader.IsDBNull(10) ? null : r.DataReader.GetString(10),
                                r.DataReader.GetString(11),
                                r.DataReader.IsDBNull(12) ? null : ConversionPaysPolarisVersColissimo(r.DataReader.GetString(12), r.DataReader.IsDBNull(13) ? null : r.DataReader.GetString(13), r.DataReader.IsDBNull(14) ? null : r.DataReader.GetString(14))
                                ));
                        }
                    });

                    //on vérifie si tout est bon on cas de douane
                    var manquants = TransportIntegrationMissingException.MissingInfo.none;
                    // Stops at the first article with any missing data. The exception carries that
                    // article's model id and "reference - description".
                    foreach (var a in etq.letter.customsDeclarations.contents.article)
                    {
                        // The check runs on the rounded weight, so a raw weight of 4 becomes 0.00
                        // after the division and rounding and is reported as missing.
                        if (a.weight <= 0) manquants |= TransportIntegrationMissingException.MissingInfo.poids;
                        if (a.hsCode == null || a.hsCode.Trim() == "") manquants |= TransportIntegrationMissingException.MissingInfo.hscode;
                        if (a.originCountry == null || a.originCountry.Trim() == "") manquants |= TransportIntegrationMissingException.MissingInfo.country;
                        if (manquants != TransportIntegrationMissingException.MissingInfo.none) throw new TransportIntegrationMissingException(manquants, colis, a.no_modele, a.artref+" - "+a.description);
                    }

                    //nécessairement un marchand particulier
                    etq.letter.customsDeclarations.contents.category.value = "3"; 

                    //restitution uniquement professionnelle
                    etq.letter.service.returnTypeChoice = "2";

                    //valeur du contenu (commande complète)
                    decimal totalValue = Math.Round(colis.Commande.TotalFraisDePortTTC * qte / colis.Commande.QteCde, 2);
                    // The declared total is the order's shipping total including tax, prorated by
                    // the quantity in this parcel. For example, 12.00 × 3 / 4 gives 9.00, which is
                    // sent as "900" after being expressed in hundredths. A non-positive result is
                    // raised to 0.01, which gives "1".
                    if (totalValue <= 0) totalValue = 0.01m;
                    etq.letter.service.totalAmount = Math.Round(totalValue * 100, 0).ToString();
                }

                // Sends the request as adjusted by Check and by the customs step above.
                return GenerationEtiquette(etq);
            }
            catch (TransportIntegrationMissingException) { throw; }
            catch (Exception exc) { throw new UEG_Exception(exc, 0, LoadPack.StringFormat("impossible de générer une étiquette colissimo")); }
        }
    }

    /// <summary>
    /// Paramètres colissimo iPolaris
    /// </summary>
    public class ParametresColissimoTransporteur : SerializableXml<ParametresColissimoTransporteur>
    {
        public Produits TypeProduit;
        public bool Assurance;
        /// <summary>
        /// The packaging weight is added to the computed weight only when PoidsAutomatique applies
        /// and the recorded weight is zero or less.
        /// </summary>
        public int PoidsEmballage = 1;
        public bool PoidsAutomatique = true;
    }
}

namespace sydaZo.TransportIntegration.WebserviceColissimo
{
	/// <summary>
	/// Structure des données décrivant un colis
	/// </summary>
	public class Parcel
	{
		public int insuranceValue;
		public string recommendationLevel;
		public decimal weight;
		public int nonMachinable;
		public int returnReceipt;
		public int ftd;
        /// <summary>
        /// A positive insurance value is stored in hundredths as an integer, so 44.80 becomes 4480;
        /// zero or less leaves 0. A positive recommendation level becomes "R" plus the number, so 2
        /// becomes "R2"; otherwise the field stays null. A null nonMachinable leaves 0, and ftd
        /// stays 0 until CheckService sets it.
        /// </summary>
        public Parcel(decimal weight, bool returnReceipt = false, bool? nonMachinable = null, decimal insuranceValue = 0, int recommendationLevel = 0)
		{
            if (insuranceValue > 0) this.insuranceValue = Convert.ToInt32(insuranceValue * 100);
            if (recommendationLevel > 0) this.recommendationLevel = "R" + recommendationLevel.ToString();
            this.weight = Math.Round(weight, 2);
            this.returnReceipt = (returnReceipt ? 1 : 0);
            if (nonMachinable.HasValue) this.nonMachinable = (nonMachinable.Value ? 1 : 0);
		}
	}

	/// <summary>
	/// Structure des données décrivant une réponse colissimo
	/// </summary>
	public class ReponseEtiquette
	{
		/// <summary>
		/// Identifiant colis colissimo
		/// </summary>
		public string NoColis;
		/// <summary>
		/// PDF de l'étiquette
		/// </summary>
		public byte[] PDF;

		/// <summary>
		/// PDF CN23
		/// </summary>
		public byte[] CN23;
	}

	/// <summary>
	/// Structure des données décrivant un expéditeur colissimo
	/// </summary>
	public class Sender
	{
		public string senderParcelRef;
		public Address address;
		public Sender(Address address, string senderParcelRef = null)
		{
			this.senderParcelRef = senderParcelRef;
			this.address = address;
		}
	}

	/// <summary>
	/// Structure des données des services colissimo
	/// </summary>
	public class Service
	{
		public string productCode;
		public string depositDate;
		public string transportationAmount;
		public string totalAmount;
		public string orderNumber;
		public string commercialName;
		/// <summary>
		/// 0 : Retour non autorisé. 1 : Objet retourné au client sans nouvelle étiquette. 2 : Objet retourné au client avec nouvelle étiquette émise par La Poste.
        /// Pour les exports hors UE le retour doit être autorisé (colissimo DOS/CDS)
		/// </summary>
		public string returnTypeChoice;
        public Service(Produits productCode, string orderNo = null, DateTime? depositDate = null)
		{
			// The enum is stored by its name, for example DOS becomes "DOS". CheckService compares
			// these names after lower-casing them.
			this.productCode = Convert.ToString(productCode);
			this.orderNumber = orderNo;
            // Without an explicit date, the deposit date is today's local date in yyyy-MM-dd
            // format.
            this.depositDate = depositDate.HasValue ? depositDate.Value.ToString("yyyy-MM-dd") : DateTime.Now.ToString("yyyy-MM-dd");
		}
	}

	/// <summary>
	/// Structure des données des services colissimo
	/// </summary>
	public class Letter
	{
		public Service service;
		public Parcel parcel;
		public CustomsDeclarations customsDeclarations;
		public Sender sender;
		public Addressee addressee;
        /// <summary>
        /// The customs block is optional. When it is null, Check creates one for destinations that
        /// need it.
        /// </summary>
        public Letter(Service service, Parcel parcel, Sender sender, Addressee addressee, CustomsDeclarations customsDeclarations = null)
		{
			this.service = service;
			this.parcel = parcel;
			this.sender = sender;
			this.addressee = addressee;
			this.customsDeclarations = customsDeclarations;
		}
	}

	/// <summary>
	/// Structure des données décrivant le format de l'étiquette colissimo
	/// </summary>
	public class OutputFormat
	{
		public int x;
		public int y;
		public FormatsEtq outputPrintingType;
        /// <summary>
        /// By default the output is an A4 PDF at 300 dpi, with offsets of 0.
        /// </summary>
        public OutputFormat(FormatsEtq format = FormatsEtq.PDF_A4_300dpi, int x = 0, int y = 0)
		{
			this.outputPrintingType = format;
			this.x = x;
			this.y = y;
		}
	}

	/// <summary>
	/// Structure de données de la commande de génération d'une étiquette colissimo
	/// </summary>
	public class CmdGenerateLabel : IColissimoCmd
	{
		public string contractNumber;
		public string password;
		public OutputFormat outputFormat;
		public Letter letter;
		public CmdGenerateLabel(string contractNumber, string password, OutputFormat outputFormat, Letter letter)
		{
			this.contractNumber = contractNumber;
			this.password = password;
			this.outputFormat = outputFormat;
			this.letter = letter;
		}

        /// <summary>
        /// Creates the customs block only if none exists, so articles added earlier are kept. It
        /// then always sets the inclusion flag to 1.
        /// </summary>
        private void CustomDeclarationsNeeded()
		{
			if (letter.customsDeclarations == null)
			{
				letter.customsDeclarations = new CustomsDeclarations();
			}
			letter.customsDeclarations.includeCustomsDeclarations = 1;
		}

		private void AutoDetectCustoms()
		{
			// Uses the addressee's trimmed, lower-cased country code. "fr" and the listed European
			// codes, including "u1", "uk" and "gb", need no customs block. The listed overseas
			// codes and every unlisted code get one, so "us" or "ch" gets one.
			switch (letter.addressee.address.countryCode.Trim().ToLower())
			{
				case "fr":
					break;
				case "gp":
				case "mq":
				case "gf":
				case "re":
				case "yt":
				case "g2":
				case "g3":
				case "wf":
				case "pf":
				case "pm":
				case "nc":
				case "tf":
					CustomDeclarationsNeeded();
					break;
				case "de":
				case "at":
				case "be":
				case "bg":
				case "cy":
				case "hr":
				case "dk":
				case "es":
				case "ee":
				case "fi":
				case "el":
				case "u1":
				case "uk":
				case "gb":
				case "gr":
				case "hu":
				case "ie":
				case "it":
				case "lv":
				case "lt":
				case "lu":
				case "mt":
				case "nl":
				case "pl":
				case "pt":
				case "cz":
				case "ro":
				case "sk":
				case "si":
				case "se":
					break;
				default:
					CustomDeclarationsNeeded();
					break;
			}
		}

		private void CheckService(string countryCode)
		{
			// Adjusts the product code for the destination country. The product code is trimmed
			// and compared case-insensitively.
			string pays = countryCode.Trim().ToLower();
			// DOM is kept for "fr", "be" and "ch". The listed overseas codes switch to COM with
			// ftd set to 1, while "nc" switches to COM without ftd. Any other country switches to
			// DOS.
			if (letter.service.productCode.Trim().ToLower() == "dom")
			{
				switch (pays)
				{
					case "fr":
						return;
					case "gp":
					case "mq":
					case "gf":
					case "re":
					case "yt":
					case "g2":
					case "g3":
					case "wf":
					case "pf":
					case "pm":
					case "tf":
						this.letter.service.productCode = "COM";
						this.letter.parcel.ftd = 1;
						return;
					case "nc":
						this.letter.service.productCode = "COM";
						return;
					case "be":
					case "ch":
						return;
					default:
						this.letter.service.productCode = "DOS";
						// This case uses break instead of return, so a DOM parcel switched to DOS
						// is also checked by the DOS rules below. For example, DOM to "us" becomes
						// DOS and then COLI, while DOM to "de" ends as DOS.
						break;
				}
			}
			// DOS is kept for "fr" and the listed European codes, including "u1", "is", "no" and
			// "ch". Overseas codes switch to CDS with ftd set to 1. Every other country switches
			// to COLI.
			if (letter.service.productCode.Trim().ToLower() == "dos")
			{
				switch (pays)
				{
					case "fr":
						break;
					case "gp":
					case "mq":
					case "gf":
					case "re":
					case "yt":
					case "g2":
					case "g3":
					case "wf":
					case "pf":
					case "pm":
					case "nc":
					case "tf":
						this.letter.service.productCode = "CDS";
						this.letter.parcel.ftd = 1;
						break;
					case "de":
					case "at":
					case "be":
					case "bg":
					case "cy":
					case "hr":
					case "dk":
					case "es":
					case "ee":
					case "fi":
					case "u1":
					case "gr":
					case "hu":
					case "ie":
					case "is":
					case "it":
					case "lv":
					case "lt":
					case "lu":
					case "mt":
					case "no":
					case "nl":
					case "pl":
					case "pt":
					case "cz":
					case "ro":
					case "sk":
					case "si":
					case "se":
					case "ch":
						break;
					default:
						this.letter.service.productCode = "COLI";
						break;
				}
			}
		}
		/// <summary>
		/// The order matters: customs detection first, then the product switch, then the insurance
		/// rules, which read the final product code. Insurance is dropped for DOM and for DOS
		/// outside "fr", and other products keep it. For example, a DOS parcel to "de" insured at
		/// 4480 ends with 0.
		/// </summary>
		public void Check()
		{
			AutoDetectCustoms();
			CheckService(this.letter.addressee.address.countryCode);
			if (this.letter.parcel.insuranceValue > 0)
			{
				switch (this.letter.service.productCode.Trim().ToLower())
				{
					case "dom":
						this.letter.parcel.insuranceValue = 0;
						break;
					case "dos":
						if (this.letter.addressee.address.countryCode.Trim().ToLower() != "fr")
						{
							this.letter.parcel.insuranceValue = 0;
						}
						break;
				}
			}
		}
	}
}
