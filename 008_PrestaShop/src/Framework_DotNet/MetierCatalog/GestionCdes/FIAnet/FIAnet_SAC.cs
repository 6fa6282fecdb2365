/*
 * Sends customer orders to a remote order-screening engine and records its verdict on each order
 * row in si_entcdecli. Process is the static entry point. For each site with a configured id, it
 * reads the orders in state DemandeActiv or EnCoursDemandeActiv. It creates one instance per site
 * with that site's credentials, then runs Submit on new orders before Check on pending ones.
 * Submit builds an XML stack per order, sends it in a GET query string and marks the order
 * EnCoursDemandeActiv, so the next Process run routes it to Check. Check polls the engine and
 * writes a CtrlState value and an info text. In both methods the database connection is released
 * before the HTTP call, and the HTTP call runs under the instance lock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Threading;

namespace sydaZo.GestionCdes.FIAnet
{
  public class FIAnet_SAC
  {
    /// <summary>
    /// Outcome of a remote check, stored as its integer in fianet_sac by Check, so renumbering a
    /// member changes what existing rows mean. Check only ever writes Demande, Encours, Erreur,
    /// PasBon, Bon and Excellent.
    /// </summary>
    public enum CtrlState
    {
      Aucun = 0,
      Demande = 1,
      Encours = 2,
      Erreur = 3,
      PasBon = 4,
      Bon = 5,
      Excellent = 6,
      Livraison = 7,
      Abandon = 8
    }

    /// <summary>
    /// Read on every access: the environment variable overrides the server base, otherwise the
    /// default host is used. Every URL below is built by appending a path to this value, so it
    /// redirects both production and test.
    /// </summary>
    static string _FIAnetServeur { get { return Environment.GetEnvironmentVariable("RALRIFEN_FIANET") ?? "https://secure.FIA-NET.com"; } }
    static string _FIAnetCdeValidURL_Production { get { return _FIAnetServeur + "/fscreener/engine/stacking.cgi"; } }
    static string _FIAnetCdeValidURL_Test { get { return _FIAnetServeur + "/pprod/engine/stacking.cgi"; } }
    /// <summary>
    /// Placeholders are site id, login, password and record id, filled by GetBackOfficeURL.
    /// </summary>
    static string _FIAnetBackOfficeURL_Production { get { return _FIAnetServeur + "/fscreener/BO/visucheck_detail.php?sid={0}&log={1}&pwd={2}&rid={3}"; } }
    static string _FIAnetBackOfficeURL_Test { get { return _FIAnetServeur + "/pprod/BO/visucheck_detail.php?sid={0}&log={1}&pwd={2}&rid={3}"; } }
    /// <summary>
    /// Placeholders are SiteID, Pwd and RefID, filled with URL-escaped values in Check.
    /// </summary>
    static string _FIAnetCheckURL_Production { get { return _FIAnetServeur + "/fscreener/engine/get_validation.cgi?SiteID={0}&Pwd={1}&RefID={2}&Mode=mini&RepFT=0"; } }
    static string _FIAnetCheckURL_Test { get { return _FIAnetServeur + "/pprod/engine/get_validation.cgi?SiteID={0}&Pwd={1}&RefID={2}&Mode=mini&RepFT=0"; } }

    /// <summary>
    /// Credentials are set once by the constructor and reused in every URL and in the submitted
    /// XML.
    /// </summary>
    string _FIAnet_SiteId = "", _FIAnet_Log = "", _FIAnet_Pwd = "";
    bool _ProductionMode;
    /// <summary>
    /// Written as the type attribute of every produit element. Nothing in this class reassigns it.
    /// </summary>
    RepCommon.FIAnetTypeProduits _TypeProduitParDefault = RepCommon.FIAnetTypeProduits.equipementPersonne;
    /// <summary>
    /// Per-instance lock around the remote calls. Process creates a new instance per site, so it
    /// only serializes calls made through the same instance.
    /// </summary>
    readonly object _OneAccessOnly = new object();

    public FIAnet_SAC(string SiteID, string LogName, string Pwd, bool ProductionMode)
    {
      _FIAnet_SiteId = SiteID;
      _FIAnet_Log = LogName;
      _FIAnet_Pwd = Pwd;
      _ProductionMode = ProductionMode;
    }

    /// <summary>
    /// Picks the submission endpoint path by mode, under the shared server base.
    /// </summary>
    string GetSACURL()
    {
      if (_ProductionMode)
        return _FIAnetCdeValidURL_Production;
      else
        return _FIAnetCdeValidURL_Test;
    }

    /// <summary>
    /// Picks the status-check endpoint path by mode.
    /// </summary>
    string GetSACCheckURL()
    {
      if (_ProductionMode)
        return _FIAnetCheckURL_Production;
      else
        return _FIAnetCheckURL_Test;
    }

    /// <summary>
    /// Fills site, login and password, and passes the literal "{0}" as the fourth argument. The
    /// returned string therefore ends in rid={0}, ready for a second string.Format with the order
    /// reference.
    /// </summary>
    public string GetBackOfficeURL()
    {
      string url;
      if (_ProductionMode)
        url = _FIAnetBackOfficeURL_Production;
      else
        url = _FIAnetBackOfficeURL_Test;
      return string.Format(url, _FIAnet_SiteId, _FIAnet_Log, _FIAnet_Pwd, "{0}");
    }

    /// <summary>
    /// Replaces the XML-special characters &lt;, &gt;, &amp;, " and ' with entities, so customer
    /// text can sit inside elements and attributes.
    /// </summary>
    private static string EscapeXml(string value)
    {
      return System.Security.SecurityElement.Escape(value);
    }

    /// <summary>
    /// Returns true when at least one Submit call sent an order. Sites whose id is the empty string
    /// are skipped entirely.
    /// </summary>
    public static bool Process(TemplateObjet.ProgressTraitment SubmitTraitment, RepGestionBase.RepEnvironment RepEnv, params ConfigSiteInternet[] Sites)
    {
      bool pushed = false;
      foreach (ConfigSiteInternet site in Sites)
      {
        if (site.IPSConfig.FIAnet_Id != "")
        {
          bool somethingToDo = false;
          List<string> cdeToPush = new List<string>();
          List<string> cdeToCheck = new List<string>();
          // Only orders of this site waiting to be sent or already sent are read. The state
          // numbers come from the enum casts.
          RepGestionSQL.SQLDirectReader readList = new RepGestionSQL.SQLDirectReader(RepEnv.Daemon.SqlPool, string.Format("SELECT no_si_entcdecli, fianet_sac FROM si_entcdecli WHERE no_si_site = {0} AND (fianet_sac = {1} OR fianet_sac = {2})", site.NoSite, (int)FIAnetOptInEtat.DemandeActiv, (int)FIAnetOptInEtat.EnCoursDemandeActiv));
          // Runs during Execute and fills the captured flag and lists, which are used only after
          // Execute returns.
          readList.DatasTraitment += delegate(RepGestionSQL.SQLDirectReader Reader, RepGestionSQL.SQLReaderResult SqlDataResult)
          {
            while (SqlDataResult.DataReader.Read())
            {
              somethingToDo = true;
              // Column 1 is the state. DemandeActiv goes to submission, and the only other state
              // the WHERE admits, EnCoursDemandeActiv, goes to checking.
              if (SqlDataResult.DataReader.GetInt32(1) == (int)FIAnetOptInEtat.DemandeActiv)
                cdeToPush.Add(SqlDataResult.DataReader.GetString(0));
              else
                cdeToCheck.Add(SqlDataResult.DataReader.GetString(0));
            }
          };
          readList.Execute(SubmitTraitment);
          if (somethingToDo)
          {
            // Credentials and mode come from this site's configuration, so each site talks to the
            // engine with its own account.
            FIAnet_SAC sac = new FIAnet_SAC(site.IPSConfig.FIAnet_Id, site.IPSConfig.FIAnet_Login, site.IPSConfig.FIAnet_Password, site.IPSConfig.FIAnet_Production);
            if (cdeToPush.Count > 0)
              pushed |= sac.Submit(SubmitTraitment, RepEnv, cdeToPush);
            if (cdeToCheck.Count > 0)
              sac.Check(SubmitTraitment, RepEnv, cdeToCheck);
          }
        }
      }

      return pushed;
    }

    /// <summary>
    /// For each order number: loads the order to get its formatted code, asks the engine for its
    /// status under the lock, maps the XML answer to a CtrlState, then writes fianet_sac and
    /// fianet_sac_info on that order.
    /// </summary>
    public void Check(TemplateObjet.ProgressTraitment SubmitTraitment, RepGestionBase.RepEnvironment RepEnv, IEnumerable<string> NoCde)
    {
      RepGestionSQL.SqlConnectionsPool pool = RepEnv.Daemon.SqlPool;

      NetworkLayer.Utilitaires.CookieAwareWebClient webClient = new NetworkLayer.Utilitaires.CookieAwareWebClient();
      // Any failure while setting these client options is swallowed, and the client keeps its
      // defaults.
      try
      {
        // 600000 ms is ten minutes per request.
        webClient.TimeOut = 600000; //10mns
        webClient.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
        webClient.Encoding = Encoding.UTF8;
      }
      catch { ; }
      foreach (string nocde in NoCde)
        using (SubmitTraitment.Logs.Do("Contrôle commande"))
        {
          string codecde = "";
          SubmitTraitment.Logs.DoStep("Lecture commande");
          // The formatted order code, not the row number, is the RefID the engine knows the order
          // by.
          codecde = CommandeClient.CreateFromNoCdeClient(SubmitTraitment, pool, RepEnv.UserParams, nocde).CodeCdeFormated;

          SubmitTraitment.Logs.DoChangeAndLog("Vérification réponse FIAnet pour la commande #{0}", codecde);
          // Starting value. If the answer has no result with a recognised retour value, the order
          // is written back as Encours and stays pending.
          CtrlState produitMarkAs = FIAnet_SAC.CtrlState.Encours;
          string info = "";
          SubmitTraitment.Logs.DoStep("Attente dispo. tunnel");
          // The lock covers only the download and parsing. The database write below happens after
          // it is released.
          SubmitTraitment.CancelableEnterMonitor(_OneAccessOnly);
          try
          {
            SubmitTraitment.Logs.DoStep("Contrôle");
            try
            {
              // Overrides the UTF8 set above, so the response is decoded with Encoding.Default.
              webClient.Encoding = Encoding.Default;
              string resultPage = webClient.DownloadString(string.Format(GetSACCheckURL(), Uri.EscapeDataString(_FIAnet_SiteId), Uri.EscapeDataString(_FIAnet_Pwd), Uri.EscapeDataString(codecde)));
              XmlDocument resultXML = new System.Xml.XmlDocument();
              resultXML.LoadXml(resultPage);
              // Any unluck element throws. The exception leaves Check, so this order and all
              // remaining ones are not marked.
              foreach (XmlNode nodeUnluck in resultXML.GetElementsByTagName("unluck"))
                throw new Exception(LoadResources.LoadPack.StringFormat("Erreur renvoyée par FIAnet : {0}", nodeUnluck.InnerText));

              foreach (XmlNode nodeResult in resultXML.GetElementsByTagName("result"))
              {
                // retour "absente" means the engine does not know the order, which maps to
                // Demande. "trouvee" leads into the transaction details, and any other value keeps
                // Encours.
                XmlAttribute attCode = nodeResult.Attributes["retour"];
                if (attCode != null)
                {
                  if (attCode.Value == "absente")
                    produitMarkAs = FIAnet_SAC.CtrlState.Demande;
                  else if (attCode.Value == "trouvee")
                  {
                    foreach (XmlNode nodeTransaction in nodeResult.ChildNodes)
                    {
                      if (nodeTransaction.LocalName == "transaction")
                      {
                        XmlAttribute attAvancement = nodeTransaction.Attributes["avancement"];
                        if (attAvancement != null)
                        {
                          // Only a "traitee" transaction carries an evaluation. An avancement
                          // other than "traitee" or "error" leaves the state unchanged.
                          if (attAvancement.Value == "traitee")
                          {
                            foreach (XmlNode nodeAnalyse in nodeTransaction.ChildNodes)
                            {
                              if (nodeAnalyse.LocalName == "analyse")
                                foreach (XmlNode nodeEval in nodeAnalyse.ChildNodes)
                                {
                                  if (nodeEval.LocalName == "eval")
                                  {
                                    XmlAttribute attInfo = nodeEval.Attributes["info"];
                                    if (attInfo != null)
                                      info = attInfo.Value;
                                    // Each eval overwrites the previous one, so the last eval
                                    // wins. For example, <eval info="x">100</eval> gives Excellent
                                    // with info "x", while any text other than -1, 0 or 100 gives
                                    // Erreur.
                                    switch (nodeEval.InnerText)
                                    {
                                      case "-1":
                                        produitMarkAs = FIAnet_SAC.CtrlState.Bon;
                                        break;
                                      case "0":
                                        produitMarkAs = FIAnet_SAC.CtrlState.PasBon;
                                        break;
                                      case "100":
                                        produitMarkAs = FIAnet_SAC.CtrlState.Excellent;
                                        break;
                                      default:
                                        produitMarkAs = FIAnet_SAC.CtrlState.Erreur;
                                        break;
                                    }
                                  }
                                }
                            }
                          }
                          else if (attAvancement.Value == "error")
                          {
                            produitMarkAs = FIAnet_SAC.CtrlState.Erreur;
                            StringBuilder sbInfo = new StringBuilder();
                            foreach (XmlNode nodeTransaction2 in nodeTransaction.ChildNodes)
                              if (nodeTransaction2.LocalName == "detail")
                                sbInfo.AppendLine(nodeTransaction2.InnerText);
                            // Joins the detail texts on one line. Where the newline is "\n",
                            // details "A" and "B" become "A - B - ".
                            info = sbInfo.ToString().Replace("\n", " - ");
                          }
                        }
                      }
                    }
                  }
                }
              }
            }
            catch
            {
              throw;
            }
          }
          finally
          {
            Monitor.Exit(_OneAccessOnly);
          }
          SubmitTraitment.Logs.DoStep("Attente connexion base");
          // The pooled connection is taken only after the remote call, and Delock in the finally
          // returns it even when the update throws.
          System.Data.IDbConnection connection = pool.GetConnection(SubmitTraitment);
          try
          {
            SubmitTraitment.Logs.DoStep("Marquage commande");
            /// Marquage de la commande
            new RepGestionBase.Replication.Operation(new RepGestionBase.Replication.RepJob(
              new RepGestionBase.Replication.InstructionUpdate("si_entcdecli", new RepGestionBase.Replication.Field[] 
              { 
                new RepGestionBase.Replication.Field("fianet_sac", (int)produitMarkAs), 
                new RepGestionBase.Replication.Field("fianet_sac_info", info) 
              }, nocde)))
              .TraitementOperation(SubmitTraitment, RepEnv, connection);
          }
          finally
          {
            pool.Delock(connection);
          }
        }
    }

    /// <summary>
    /// Requires the licence option to equal "3", otherwise nothing is sent and the result is false.
    /// Per order: build the XML while holding a connection, release it, send under the lock, then
    /// mark the order EnCoursDemandeActiv. Returns true if any order was sent.
    /// </summary>
    public bool Submit(TemplateObjet.ProgressTraitment SubmitTraitment, RepGestionBase.RepEnvironment RepEnv, IEnumerable<string> NoCde)
    {
      //Uniquement en version "services" du logiciel
      if (RepEnv.Daemon.Licence == null || RepEnv.Daemon.Licence.GetOption(IOLicence.IOLicenceOptions.GestionUniteFabrication) != "3")
        return false;

      bool pushed = false;
      RepGestionSQL.SqlConnectionsPool pool = RepEnv.Daemon.SqlPool;

      NetworkLayer.Utilitaires.CookieAwareWebClient webClient = new NetworkLayer.Utilitaires.CookieAwareWebClient();
      try
      {
        webClient.TimeOut = 600000; //10mns
        webClient.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
        webClient.Encoding = Encoding.UTF8;
      }
      catch { ;}
      foreach (string nocde in NoCde)
      using (SubmitTraitment.Logs.Do("Contrôle commande"))
      {
        // Stays empty when the order's site has no id. Such an order is neither sent nor marked
        // and remains DemandeActiv.
        StringBuilder sb = new StringBuilder();
        SubmitTraitment.Logs.DoStep("Attente connexion base");
        System.Data.IDbConnection connection = pool.GetConnection(SubmitTraitment);
        try
        {
          SubmitTraitment.Logs.DoStep("Lecture commande");
          // The order is read over the connection already held, so it does not take a second
          // pooled connection.
          CommandeClient c = CommandeClient.CreateFromNoCdeClient(SubmitTraitment, new RepGestionSQL.SqlDirectConnection(pool, connection), RepEnv.UserParams, nocde);

          // Tests the order's own site configuration, not the credentials this instance was built
          // with.
          if (c.SiteInternet.IPSConfig.FIAnet_Id != "")
          {
            SubmitTraitment.Logs.DoChangeAndLog("Soumission de la commande #{0} à FIAnet", c.CodeCdeFormated);

            Dictionary<string, string[]> infosSup = new Dictionary<string, string[]>();
            // Maps each detail row to its sub-family code and its code. Quotes in the order number
            // are doubled before it is placed in the SQL literal. A detail number seen twice keeps
            // its first row.
            RepGestionSQL.SQLDirectReader Reader = new RepGestionSQL.SQLDirectReader(connection, string.Format(@"
SELECT sd.no_si_detcdecli, rfs.code_rfs, cd.code
FROM si_detcdecli AS sd
LEFT JOIN si_ligcdecli AS sl ON (sl.no_si_ligcdecli = sd.no_si_ligcdecli)
LEFT JOIN article AS a ON (a.no_article = sd.no_article)
LEFT JOIN critmod AS c ON (c.no_critmod = a.no_critmod)
LEFT JOIN modele AS m ON (m.no_modele = c.no_modele)
LEFT JOIN sous_famille AS rfs ON (rfs.no_sous_famille = m.no_sous_famille)
LEFT JOIN critcode AS cc ON (cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille)
LEFT JOIN code AS cd ON (cd.no_code = cc.no_code)
WHERE sl.no_si_entcdecli = '{0}'", c.NoCde == null ? null : c.NoCde.Replace("'", "''")));
            ///Lecture des familles du produit pour FIANet
            Reader.DatasTraitment += delegate(RepGestionSQL.SQLDirectReader _Reader, RepGestionSQL.SQLReaderResult SqlDataResult)
            {
              while (SqlDataResult.DataReader.Read())
              {
                string noSiDetcdecli = SqlDataResult.DataReader.GetString(0);
                if (!infosSup.ContainsKey(noSiDetcdecli))
                  infosSup.Add(noSiDetcdecli, new string[]{SqlDataResult.DataReader.GetString(1), SqlDataResult.DataReader.GetString(2)});
              }
            };

            Reader.Execute(SubmitTraitment);

            // Engine transport codes: unlisted carrier types fall to 1, which also triggers the
            // store pickup block below. Transporteur and ag2r share 4.
            int type_transport = 0;
            switch (c.Transporteur.TypeTransporteur)
            {
              case Parametrage.TypeTransporteur.Connect:
                type_transport = 1;
                break;
              case Parametrage.TypeTransporteur.Colissimo:
                type_transport = 2;
                break;
              case Parametrage.TypeTransporteur.ChronoPost:
                type_transport = 3;
                break;
              case Parametrage.TypeTransporteur.Transporteur:
                type_transport = 4;
                break;
              case Parametrage.TypeTransporteur.ag2r:
                type_transport = 4;
                break;
              case Parametrage.TypeTransporteur.LaPosteColissimo:
                type_transport = 5;
                break;
              default:
                type_transport = 1;
                break;
            }
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
            sb.Append("<stack>");
            sb.Append("<control>");

            // An empty title becomes "m.". Company code 1 applies only to exactly "sa", "sarl" or
            // "soc", since the comparison is case-sensitive, so "SARL" gives 2.
            string titre = c.Client.Titre.Trim();
            if (titre == "")
              titre = "m.";

            int titleCode = 2;

            if (titre == "sa" || titre == "sarl" || titre == "soc")
              titleCode = 1;

            sb.AppendFormat("<utilisateur type=\"facturation\" qualite=\"{0}\">", titleCode);
            sb.AppendFormat("<nom titre=\"{0}\">{1}</nom>", EscapeXml(titre), EscapeXml(c.Client.Nom.ToUpper()));
            sb.AppendFormat("<prenom>{0}</prenom>", EscapeXml(TemplateObjet.API.FormatString.StylePrenom(c.Client.Prenom)));
            // Removes separators so only digits remain in usual input. For example, "+33 1.23-45"
            // becomes "3312345".
            sb.AppendFormat("<telhome>{0}</telhome>", EscapeXml(c.AdresseFacturation.Telephone.Replace("-", "").Replace(".", "").Replace("+", "").Replace(" ", "")));
            sb.AppendFormat("<email>{0}</email>", EscapeXml(c.Client.Email));
            sb.Append("</utilisateur>");

            sb.Append("<adresse type=\"facturation\" format=\"1\">");
            sb.AppendFormat("<rue1>{0}</rue1>", EscapeXml(c.AdresseFacturation.Adresse1));
            // Joins the second and third address lines with a space and trims the result, so two
            // empty lines give an empty rue2.
            sb.AppendFormat("<rue2>{0}</rue2>", EscapeXml((c.AdresseFacturation.Adresse2 + " " + c.AdresseFacturation.Adresse3).Trim()));
            sb.AppendFormat("<cpostal>{0}</cpostal>", EscapeXml(c.AdresseFacturation.CodePostal.ToUpper()));
            sb.AppendFormat("<ville>{0}</ville>", EscapeXml(c.AdresseFacturation.Ville.ToUpper()));
            sb.AppendFormat("<pays>{0}</pays>", EscapeXml(c.AdresseFacturation.Pays.Nom.ToUpper()));
            sb.Append("</adresse>");

            // A separate delivery address is sent only for transport code 4.
            if (type_transport == 4)
            {
              sb.Append("<adresse type=\"livraison\" format=\"1\">");
              sb.AppendFormat("<rue1>{0}</rue1>", EscapeXml(c.AdresseLivraison.Adresse1));
              sb.AppendFormat("<rue2>{0}</rue2>", EscapeXml((c.AdresseLivraison.Adresse2 + " " + c.AdresseLivraison.Adresse3).Trim()));
              sb.AppendFormat("<cpostal>{0}</cpostal>", EscapeXml(c.AdresseLivraison.CodePostal.ToUpper()));
              sb.AppendFormat("<ville>{0}</ville>", EscapeXml(c.AdresseLivraison.Ville.ToUpper()));
              sb.AppendFormat("<pays>{0}</pays>", EscapeXml(c.AdresseLivraison.Pays.Nom.ToUpper()));
              sb.Append("</adresse>");
            }

            sb.Append("<infocommande>");
            sb.AppendFormat("<siteid>{0}</siteid>", EscapeXml(_FIAnet_SiteId));
            sb.AppendFormat("<refid>{0}</refid>", EscapeXml(c.CodeCdeFormated));
            // Two decimals in invariant culture, so 1234.5 is sent as "1234.50" whatever the
            // server locale.
            sb.AppendFormat("<montant devise=\"EUR\">{0}</montant>", c.TotalGeneralTTC.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
            // The ip element is omitted when no client IP is recorded. Its timestamp is the order
            // date as a four-digit year followed by two-digit month, day, hour, minute and second.
            if (c.InternauteIP != "")
            {
              DateTime dateCde = c.DateCde;
              sb.AppendFormat("<ip timestamp=\"{0}\">{1}</ip>", string.Format("{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}", dateCde.Year, dateCde.Month, dateCde.Day, dateCde.Hour, dateCde.Minute, dateCde.Second), EscapeXml(c.InternauteIP));
            }
            sb.Append("<transport>");
            sb.AppendFormat("<type>{0}</type>", type_transport);
            sb.AppendFormat("<nom>{0}</nom>", EscapeXml(c.Transporteur.Nom));
            // A speed element is added only for these two carrier types.
            switch (c.Transporteur.TypeTransporteur)
            {
              case Parametrage.TypeTransporteur.Transporteur:
                sb.Append("<rapidite>2</rapidite>");
                break;
              case Parametrage.TypeTransporteur.ag2r:
                sb.Append("<rapidite>1</rapidite>");
                break;
            }
            // Code 1 sends the store linked to the order as the pickup point, loaded over the same
            // held connection.
            if (type_transport == 1) /// Retrait au magasin
            {
              InfosReaders.InfosMagasin magasin = InfosReaders.InfosMagasin.CreateFromNo(SubmitTraitment, new RepGestionSQL.SqlDirectConnection(pool, connection), c.No_Magasin);
              sb.Append("<pointrelais>");
              sb.AppendFormat("<identifiant>{0}</identifiant>", EscapeXml(Convert.ToString(magasin.CodeMagasin)));
              sb.AppendFormat("<enseigne>{0}</enseigne>", EscapeXml(magasin.Libelle.ToUpper()));
              sb.Append("<adresse>");
              sb.AppendFormat("<rue1>{0}</rue1>", EscapeXml(magasin.Adresse1));
              sb.AppendFormat("<rue2>{0}</rue2>", EscapeXml((magasin.Adresse2 + " " + magasin.Adresse3).Trim()));
              sb.AppendFormat("<cpostal>{0}</cpostal>", EscapeXml(magasin.CodePostal.ToUpper()));
              sb.AppendFormat("<ville>{0}</ville>", EscapeXml(magasin.Ville.ToUpper()));
              sb.AppendFormat("<pays>{0}</pays>", EscapeXml(magasin.Pays.Nom.ToUpper()));
              sb.Append("</adresse>");
              sb.Append("</pointrelais>");
            }
            sb.Append("</transport>");

            // The nbproduit total sums each line's ordered quantity, while each produit element
            // below carries its detail's own quantity.
            int nb_produits = 0;
            foreach (LigneCommandeClient ligne in c)
              nb_produits += ligne.TotalQteEnCommande;
            sb.AppendFormat("<list nbproduit=\"{0}\">", nb_produits);
            foreach (LigneCommandeClient ligne in c)
              foreach (DetailLigneCommandeClient det in ligne)
              {
                int produit_type = (int)_TypeProduitParDefault;
                // "?" is sent for classification and reference when the query above returned no
                // row for this detail.
                string classif = "?", produit_ref = "?";
                if (infosSup.ContainsKey(det.NoDetail))
                {
                  /// Sous-famille du produit pour identifier son domaine
                  classif = infosSup[det.NoDetail][0];
                  /// Global / code couleur du produit
                  produit_ref = infosSup[det.NoDetail][1];
                }
                // The element text is the model code, the web label and the size label, joined by
                // spaces.
                sb.AppendFormat("<produit type=\"{0}\" classement=\"{1}\" ref=\"{2}\" nb=\"{3}\" prixunit=\"{4}\">{5}</produit>",
                  /// Type produit
                  produit_type,
                  /// Classification produit
                  EscapeXml(classif),
                  /// Référence produit
                  EscapeXml(produit_ref),
                  /// Quantité livrée
                  det.Qte_cde,
                  /// PVu en TTC du produit livré
                  det.Pvuttc.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                  /// Libellé + Taille produit
                  EscapeXml(ligne.Produit.CodeModele.ToUpper() + " " + ligne.Produit.LibelleInternet + " " + det.Taille.Libelle.ToUpper()));
              }
            sb.Append("</list>");

            // The first character of the formatted code selects the evaluation mode: '0' for a
            // customer order, '2' for a quote. Any other character keeps 1.
            int eval_choosen = 1;
            switch (c.CodeCdeFormated[0]) //Type de document
            {
              case '0': /// Commande c.
                eval_choosen = (int)Evaluation.CdeClient; /// Mode commande
                break;
              case '2': /// Devis
                eval_choosen = (int)Evaluation.Devis; /// Mode permanent client
                break;
            }
            
            sb.AppendFormat("<saisiecommande>{0}</saisiecommande>", eval_choosen);
            sb.Append("</infocommande>");
            sb.Append("<paiement>");
            // Payment type is always sent as card.
            sb.Append("<type>carte</type>");
            sb.Append("</paiement>");
            sb.Append("</control>");
            sb.Append("</stack>");
          }
        }
        finally
        {
          // Released before the network call, so a request of up to ten minutes holds no pooled
          // connection.
          pool.Delock(connection);
        }

        // Nothing is sent or marked for an order whose XML was not built.
        if (sb.Length > 0)
        {
          SubmitTraitment.Logs.DoStep("Attente dispo. tunnel");
          SubmitTraitment.CancelableEnterMonitor(_OneAccessOnly);
          try
          {
            //Envoi
            SubmitTraitment.Logs.DoStep("Envoi");

            // The whole XML document travels URL-escaped in the controlcallback query parameter.
            // The site id is appended as it is.
            StringBuilder evalUrl = new StringBuilder();
            evalUrl.Append(GetSACURL());
            evalUrl.Append("?siteid=");
            evalUrl.Append(_FIAnet_SiteId);
            evalUrl.Append("&controlcallback=");
            evalUrl.Append(Uri.EscapeDataString(sb.ToString()));

            try
            {
              // The response is decoded with Encoding.Default, as in Check.
              webClient.Encoding = Encoding.Default;
              string res = webClient.DownloadString(evalUrl.ToString());


              System.Xml.XmlDocument resultPage = new System.Xml.XmlDocument();
              resultPage.LoadXml(res);

              // An unluck element throws before the marking below. This order stays DemandeActiv,
              // the remaining orders are skipped, and the exception leaves Submit.
              foreach (XmlNode nodeUnluck in resultPage.GetElementsByTagName("unluck"))
                throw new Exception(LoadResources.LoadPack.StringFormat("Erreur renvoyée par FIAnet : {0}", nodeUnluck.InnerText));
            }
            catch
            {
              throw;
            }
          }
          finally
          {
            Monitor.Exit(_OneAccessOnly);
          }
          SubmitTraitment.Logs.DoStep("Attente connexion base");
          // A fresh pooled connection is taken for the marking, reusing the variable released
          // above.
          connection = pool.GetConnection(SubmitTraitment);
          try
          {
            SubmitTraitment.Logs.DoStep("Marquage commande");
            /// Marquage de la commande
            new RepGestionBase.Replication.Operation(new RepGestionBase.Replication.RepJob(
              new RepGestionBase.Replication.InstructionUpdate("si_entcdecli", new RepGestionBase.Replication.Field[] { new RepGestionBase.Replication.Field("fianet_sac", (int)FIAnetOptInEtat.EnCoursDemandeActiv) }, nocde)))
              .TraitementOperation(SubmitTraitment, RepEnv, connection);
          }
          finally
          {
            pool.Delock(connection);
          }
          // Set only after the send succeeded and the order was marked.
          pushed = true;
        }
      }

      return pushed;
    }
  }
}
