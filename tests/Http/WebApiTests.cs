/*
 * Tests the embedded HTTP server's web API layer from end to end. ApiEssai's methods carry PHCAPI
 * attributes, and HttpComponentAPIManager publishes them under /core/api/Class.Method on a
 * ServeurDeTest, backed by a replication daemon that holds no licence. Each fact sends GET
 * requests and checks status codes, headers and bodies: text, XML and JSON answers, error
 * payloads, documentation pages and access refusals. A handler on UserRightsDrain maps the
 * Authorization header to Rights, and the security policies are checked against those rights; the
 * policy parser is also tested on its own.
 */
using System;
using System.Text;
using EmbeddedHttpServer.Core;
using EmbeddedHttpServer.Utils;
using IOLicence;
using PlugIns;
using RepGestionBase;
using TemplateObjet;
using WebServiceCore.API;
using WebServiceCore.SecurityPolicy.Model;
using WebServiceCore.SecurityPolicy.Parser;
using Xunit;

namespace Ralrifen.Tests.Http
{
    [PHCAPIDoc("API des tests du serveur web", "remarque d'essai")]
    public class ApiEssai : IPHCAPI
    {
        public class Article { public string Code; public int Stock; }

        /// <summary>
        /// b defaults to 2, so a request carrying only a=3 answers 3 + 2 = 5. The doc page shows
        /// that default as optional.
        /// </summary>
        [PHCAPI, PHCAPIMethodDoc("Additionne deux entiers", null, "la somme")]
        public int Somme([PHCAPIParamDoc("le premier")] int a, int b = 2) { return a + b; }

        [PHCAPI]
        public Article Lire(string code) { return new Article { Code = code, Stock = 3 }; }

        [PHCAPI]
        public string Echouer(string message) { throw new WebApiException(message); }

        /// <summary>
        /// The HttpResponse parameter is not taken from the query string: the call passes no
        /// arguments and gets back the request's method, so the manager supplies the current
        /// response.
        /// </summary>
        [PHCAPI("droit:Vendre")]
        public string Vendre(HttpResponse reponse) { return "vendu par " + reponse.Request.Method; }

        /// <summary>
        /// Either the iCatalog licence option or administrator status satisfies this policy. Since
        /// the daemon holds no licence, only the admin branch can pass.
        /// </summary>
        [PHCAPI("licence:iCatalog | admin", true)]
        public string Catalogue() { return "catalogue"; }
    }

    [Collection("db")]
    public class WebApiTests : IDisposable
    {
        readonly ServeurDeTest _Serveur = new ServeurDeTest();
        readonly VirtualSessionsManager _Sessions = new VirtualSessionsManager();
        readonly HttpComponentAPIManager _Api;

        public WebApiTests(DbFixture db)
        {
            var daemon = new ReplicationDaemon(db.Pool, new PluginManager(), new ProgressTraitment());
            string licences = "http://127.0.0.1:" + Remplacant.PortLibre() + "/licence/";
            using (new Stubs.ServeurLicence(licences)) daemon.DemanderLicence(licences);
            // Fixes the precondition that no licence was granted, which the Catalogue refusals
            // below rely on.
            Assert.Null(daemon.Licence);
            _Api = new HttpComponentAPIManager(_Serveur, daemon, new ProgressTraitment());
            _Serveur.SetSessionManager(_Sessions);
            _Serveur.Start(false);
        }

        public void Dispose() { _Serveur.Dispose(); }

        static string Basic(string id) { return "Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(id)); }

        [Fact]
        public void Methodes_publiees_en_texte_XML_et_JSON_avec_les_erreurs()
        {
            // Every API answer carries a permissive CORS header.
            var somme = _Serveur.Get("/core/api/ApiEssai.Somme?a=3");
            Assert.Equal("5", somme.Texte);
            Assert.Equal("*", somme["Access-Control-Allow-Origin"]);
            Assert.Equal("7", _Serveur.Get("/core/api/ApiEssai.Somme?a=3&b=4").Texte);

            var xml = _Serveur.Get("/core/api/ApiEssai.Lire?code=A1");
            Assert.StartsWith("text/xml", xml["Content-Type"]);
            Assert.Contains("<Code>A1</Code>", xml.Texte);
            Assert.Equal("{\"Code\":\"A1\",\"Stock\":3}", _Serveur.Get("/core/api/ApiEssai.Lire?code=A1&output=json").Texte);

            // A missing required parameter (a) and an unconvertible value (a=x) both fail with 500
            // and an explanatory message, without reaching the method.
            var manquant = _Serveur.Get("/core/api/ApiEssai.Somme");
            Assert.Equal(500, manquant.Code);
            Assert.Contains("<Message>paramètre 'a' manquant</Message>", manquant.Texte);
            Assert.Contains("n'est pas une valeur correcte pour le paramètre a", _Serveur.Get("/core/api/ApiEssai.Somme?a=x").Texte);
            var metier = _Serveur.Get("/core/api/ApiEssai.Echouer?message=rupture&output=json");
            Assert.Equal(500, metier.Code);
            Assert.StartsWith("{\"Error\":500,\"ErreurSousJacente\":null,", metier.Texte);
            Assert.Contains("\"Message\":\"rupture\"", metier.Texte);

            var index = _Serveur.Get("/core/api/");
            Assert.Equal(302, index.Code);
            Assert.EndsWith("?doc", index["Location"]);
        }

        [Fact]
        public void Pages_de_documentation()
        {
            string doc = _Serveur.Get("/core/api/ApiEssai.Somme?doc").Texte;
            foreach (string attendu in new[] { "<title>Polaris API - ApiEssai.Somme</title>", "API des tests du serveur web", "Additionne deux entiers",
                "le premier", "(optionnel, par défaut: 2)", "la somme", "<option value='ApiEssai.Vendre'>", "aucune, cette API est disponible pour tous" })
                Assert.Contains(attendu, doc);
            Assert.Contains("Posséder le droit «<span class='security-elt'>vendre</span>»", _Serveur.Get("/core/api/ApiEssai.Vendre?doc").Texte);
            // An OR policy is rendered as a list of alternatives, with names such as iCatalog
            // shown in lower case.
            Assert.Contains("au moins une des conditions suivantes doit être vérifiée&nbsp;: <ul><li>posséder l'option de licence <span class='security-elt'>icatalog</span></li><li>être un administrateur du système</li></ul>",
                _Serveur.Get("/core/api/ApiEssai.Catalogue?doc").Texte);
            string type = _Serveur.Get("/core/api/ApiEssai.Lire?doc&docType=" + Uri.EscapeDataString(typeof(ApiEssai.Article).FullName)).Texte;
            Assert.Contains("<td class='parameter-name'>Stock</td>", type);
            Assert.Equal("text/css", _Serveur.Get("/core/resources/core-api-doc.css")["Content-Type"]);
        }

        [Fact]
        public void Analyse_des_politiques_de_securite()
        {
            var parser = new Parser();
            Assert.Null(parser.Parse(""));
            // "|" and "or" are accepted alike, as are "&" and "and", with parentheses for
            // grouping. The top node type follows the outermost operator.
            Assert.IsType<PolicyOR>(parser.Parse("admin | (droit:Vendre and licence:iCatalog) | lien:LAN"));
            Assert.IsType<PolicyAND>(parser.Parse("(admin or id) & specifique:MAGASIN"));
            Assert.IsType<GrantOnLinkType>(parser.Parse("lien:WAN"));
            // Unknown keywords, a leading operator and two terms with no operator between them all
            // throw Exception. An unknown right name throws ArgumentException instead.
            // PHCAPIAttribute parses its policy in its constructor, so an unknown link type fails
            // as soon as the attribute is built.
            Assert.Throws<Exception>(() => parser.Parse("inconnu"));
            Assert.Throws<Exception>(() => parser.Parse("| admin"));
            Assert.Throws<Exception>(() => parser.Parse("admin (id)"));
            Assert.Throws<ArgumentException>(() => parser.Parse("droit:Voler"));
            Assert.Throws<Exception>(() => new PHCAPIAttribute("lien:Lune"));
        }

        [Fact]
        public void Droits_de_l_utilisateur_et_licence_refusee()
        {
            var refus = _Serveur.Get("/core/api/ApiEssai.Vendre");
            Assert.Equal(401, refus.Code);
            Assert.Equal("Basic realm=\"vos identifiants sont requis\"", refus["WWW-Authenticate"]);
            Assert.Equal(401, _Serveur.Get("/core/api/ApiEssai.Catalogue").Code);

            // The handler runs per request and may replace the rights. Admin credentials get
            // administrator rights, any other header gets only the Vendre right, and a request
            // with no header is left unchanged.
            _Api.UserRightsDrain += (ProgressTraitment t, HttpResponse r, ref Rights droits) =>
            {
                // Substring(15) drops the 15 characters of "Authorization: ", so the comparison is
                // against "Basic " followed by the base64 credentials.
                if (r.Request.AuthorizationString == Basic("admin:secret").Substring(15)) droits = new Rights(true);
                else if (r.Request.AuthorizationString != null) droits = new Rights(CSTRights.Vendre);
            };
            Assert.Equal("vendu par GET", _Serveur.Get("/core/api/ApiEssai.Vendre", Basic("vendeur:secret")).Texte);
            Assert.Equal(401, _Serveur.Get("/core/api/ApiEssai.Catalogue", Basic("vendeur:secret")).Code);
            Assert.Equal("catalogue", _Serveur.Get("/core/api/ApiEssai.Catalogue", Basic("admin:secret")).Texte);

            var session = new VirtualSession();
            _Sessions.RegisterSession(session);
            // A registered session without credentials gets 403 rather than 401: the request is
            // identified but holds no Vendre right.
            Assert.Equal(403, _Serveur.Get("/core/api/ApiEssai.Vendre?sessionId=" + session.ID).Code);
        }
    }
}
