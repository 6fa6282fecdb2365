// Stand-in for a PrestaShop shop as part 008 (sydaZo.PrestaShop: PrestaShopWebService, its exporters and LinkApi) talks to it:
// its REST web service under /api/ and its PrestashopPolarisLink module. The site's configuration points at it: PrestaShopXmlConfig.URL
// = http://127.0.0.1:<port>/ (the bridge adds api/), api_key = one of the keys below. It listens on 127.0.0.1 only, keeps what it
// is sent (one XML file per resource, images and LinkApi data as files in its folder) and answers from what it holds.
//
// Web service (notes 008a §3):
//   every answer carries PSWS-Version: <version> (1.6.1.24 unless told); an answer without valid credentials is 401 with
//   WWW-Authenticate: Basic (the key is the user name, the password is ignored), as PrestaShop does.
//   GET  /api/                      rights document <prestashop><api><res get= put= post= delete= head=>… of the key
//   GET  /api/<res>/[?display=full|[f1,f2]][&filter[f]=v|[v1|v2]|[a,b]][&date=1][&sort=[f_ASC,g_DESC]][&limit=[start,]count]
//   GET|HEAD /api/<res>/<id>/       one object (404 if it does not exist)
//   POST /api/<res>/                raw XML <prestashop><obj>…</obj></prestashop> (or form field xml=): 201 + the created object with its id
//   PUT  /api/<res>/<id>/           the fields sent replace the ones kept: 200 + the object
//   date_add (POST) and date_upd (POST, PUT) are the shop's own stamp, whatever is sent.
//   DELETE /api/<res>/<id>/         (products take their combinations, stock, supplier links, prices and images with them)
//   GET|HEAD /api/images/<base>/[<id>/[<image>/]], POST /api/images/<base>/<id>/ (multipart, part "image"), DELETE likewise
//       base = products (several images per product, ids given here), manufacturers, categories, suppliers (one logo each).
//   Every object has the fields of its resource that the bridge sends or reads, empty or at their default when not given (Champs).
//   Computed as PrestaShop does: product quantity (its stock_availables) and associations/combinations|images, category
//   level_depth and nb_products_recursive, manufacturer link_rewrite; a product or combination gets its stock_availables row.
//   A key without a right on a resource/method is refused: 405 <errors><error><code>25</code><message>…</message></error></errors>.
//   Errors are <prestashop><errors><error><code>n</code><message>…</message></error></errors></prestashop>.
//   A fresh folder starts as a fresh shop: languages fr (1) and en (2), configuration PS_LANG_DEFAULT…, currency EUR, the French
//   tax rule groups and taxes, stock movement reasons, order states, countries, categories Racine (1) and Accueil (2).
// PrestashopPolarisLink module (notes 008a §3.5), Basic linkapi:<key> after a 401:
//   GET /index.php?fc=module&module=prestashoppolarislink&controller=api_version  -> {"api_enabled":true,"api_supportzip":true,"version":"1.2","max_upload":4000000}
//   PUT …&controller=photoInfo  (text/plain or application/gzip: "12, 15") -> [{"id_polaris":12,"etag":"md5-size"}] for the photos it holds
//   PUT …&controller=storePhoto&id=N&etag=E  (the jpeg)                   -> {"error":0,"msg":…}
//   PUT …&controller=enqueue    (XML <import>…</import>, gzipped when application/gzip) -> {"error":0,"msg":…,"id":n}
//   errors: {"error":n,"msg":"…"}; module absent (ModuleLinkApi = false): 404.
// Keys: <folder>/cles.txt, one line per key: "<key>" (every right) or "<key> <resource>:<get,put,post,delete,head> …" (the resources
// named get only those rights, "<resource>:" none). Run as: ServeurPrestaShop <port> <folder> [<key> [<version>]].
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace Stubs
{
    /// <summary>Boutique PrestaShop de remplacement (service web /api/ et module PrestashopPolarisLink) sur 127.0.0.1.</summary>
    public class ServeurPrestaShop : IDisposable
    {
        [Flags]
        public enum Droits { Aucun = 0, Get = 1, Put = 2, Post = 4, Head = 8, Delete = 16, Tous = 31 }

        /// <summary>Les ressources servies et le nom de leurs objets.</summary>
        public static readonly Dictionary<string, string> Ressources = new Dictionary<string, string>
        {
            { "addresses", "address" }, { "carriers", "carrier" }, { "categories", "category" }, { "combinations", "combination" },
            { "configurations", "configuration" }, { "countries", "country" }, { "currencies", "currency" }, { "customers", "customer" },
            { "groups", "group" }, { "images", "image" }, { "languages", "language" }, { "manufacturers", "manufacturer" },
            { "order_details", "order_detail" }, { "order_histories", "order_history" }, { "order_states", "order_state" },
            { "orders", "order" }, { "price_ranges", "price_range" }, { "product_feature_values", "product_feature_value" },
            { "product_features", "product_feature" }, { "product_option_values", "product_option_value" },
            { "product_options", "product_option" }, { "product_suppliers", "product_supplier" }, { "products", "product" },
            { "shops", "shop" }, { "specific_prices", "specific_price" }, { "states", "state" }, { "stock_availables", "stock_available" },
            { "stock_movement_reasons", "stock_movement_reason" }, { "stock_movements", "stock_movement" }, { "suppliers", "supplier" },
            { "tags", "tag" }, { "tax_rule_groups", "tax_rule_group" }, { "taxes", "tax" }, { "zones", "zone" },
        };

        static readonly XNamespace Xlink = "http://www.w3.org/1999/xlink";
        static readonly string[] BasesImages = { "products", "manufacturers", "categories", "suppliers" };

        class ImageGardee
        {
            public long Id;
            public byte[] Octets;
        }

        readonly HttpListener _Http = new HttpListener();
        readonly string _Dossier;
        readonly object _Sync = new object();
        readonly Dictionary<string, SortedDictionary<long, XElement>> _Donnees = new Dictionary<string, SortedDictionary<long, XElement>>();
        readonly Dictionary<string, long> _Derniers = new Dictionary<string, long>();
        readonly Dictionary<string, SortedDictionary<long, List<ImageGardee>>> _Images = new Dictionary<string, SortedDictionary<long, List<ImageGardee>>>();
        long _DerniereImage;
        readonly Dictionary<string, Dictionary<string, Droits>> _Cles = new Dictionary<string, Dictionary<string, Droits>>();
        readonly SortedDictionary<long, string> _EtagsLink = new SortedDictionary<long, string>();
        int _DernierImport;
        readonly List<string> _Requetes = new List<string>();

        public readonly int Port;
        public readonly string Version;
        /// <summary>Le module PrestashopPolarisLink est installé (sinon ses adresses répondent 404).</summary>
        public bool ModuleLinkApi = true;

        /// <summary>La racine de la boutique : l'adresse à donner dans la configuration du site.</summary>
        public string Adresse { get { return "http://127.0.0.1:" + Port + "/"; } }
        public string AdresseApi { get { return Adresse + "api/"; } }

        /// <param name="port">Port d'écoute sur 127.0.0.1.</param>
        /// <param name="dossier">Où la boutique garde ce qu'on lui envoie ; ce qui y est déjà est repris (dossier neuf : boutique neuve).</param>
        /// <param name="version">La version PrestaShop annoncée (PSWS-Version).</param>
        public ServeurPrestaShop(int port, string dossier, string version = "1.6.1.24")
        {
            Port = port;
            Version = version;
            _Dossier = dossier;
            Directory.CreateDirectory(Path.Combine(dossier, "donnees"));
            foreach (string ressource in Ressources.Keys)
            {
                _Donnees[ressource] = new SortedDictionary<long, XElement>();
                _Derniers[ressource] = 0;
            }
            foreach (string b in BasesImages) _Images[b] = new SortedDictionary<long, List<ImageGardee>>();
            if (!Relire()) Installer();
            RelireCles();
            RelireLinkApi();
            _Http.Prefixes.Add(Adresse);
            _Http.Start();
            new Thread(Servir) { IsBackground = true, Name = "ServeurPrestaShop" }.Start();
        }

        public void Dispose()
        {
            try { _Http.Stop(); _Http.Close(); } catch (ObjectDisposedException) { }
        }

        #region Clés

        /// <summary>
        /// Ajoute une clé d'API (gardée dans cles.txt). Sans restriction elle a tous les droits ; une restriction
        /// « ressource:get,head » ne lui donne que ces droits-là sur la ressource (« ressource: » aucun).
        /// </summary>
        public void AjouterCle(string cle, params string[] restrictions)
        {
            lock (_Sync)
            {
                _Cles[cle] = LireDroits(restrictions);
                File.AppendAllText(Path.Combine(_Dossier, "cles.txt"), cle + (restrictions.Length > 0 ? " " + string.Join(" ", restrictions) : "") + "\n");
            }
        }

        static Dictionary<string, Droits> LireDroits(IEnumerable<string> restrictions)
        {
            Dictionary<string, Droits> droits = new Dictionary<string, Droits>();
            foreach (string r in restrictions)
            {
                int i = r.IndexOf(':');
                if (i <= 0) continue;
                Droits d = Droits.Aucun;
                foreach (string m in r.Substring(i + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Droits un;
                    if (Enum.TryParse(m.Trim(), true, out un)) d |= un;
                }
                droits[r.Substring(0, i)] = d;
            }
            return droits;
        }

        void RelireCles()
        {
            string fichier = Path.Combine(_Dossier, "cles.txt");
            if (!File.Exists(fichier)) return;
            foreach (string ligne in File.ReadAllLines(fichier))
            {
                string[] mots = ligne.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (mots.Length == 0 || mots[0].StartsWith("#")) continue;
                _Cles[mots[0]] = LireDroits(mots.Skip(1));
            }
        }

        Droits DroitsDe(string cle, string ressource)
        {
            Dictionary<string, Droits> droits;
            if (cle == null || !_Cles.TryGetValue(cle, out droits)) return Droits.Aucun;
            Droits d;
            // A resource not named in the key's restrictions gets every right here; in PrestaShop
            // a key has no right at all on a resource that is not ticked for it.
            return droits.TryGetValue(ressource, out d) ? d : Droits.Tous;
        }

        #endregion

        #region Ce que la boutique garde

        /// <summary>Les objets gardés d'une ressource (copies), par numéro croissant.</summary>
        public XElement[] Lister(string ressource)
        {
            lock (_Sync) return _Donnees[ressource].Values.Select(e => Sortie(ressource, e)).ToArray();
        }

        /// <summary>Un objet gardé (copie, avec ses champs calculés), ou null.</summary>
        public XElement Lire(string ressource, long id)
        {
            lock (_Sync)
            {
                XElement e;
                return _Donnees[ressource].TryGetValue(id, out e) ? Sortie(ressource, e) : null;
            }
        }

        /// <summary>Crée un objet comme le ferait un POST (par exemple une commande passée sur la boutique), mais aux dates données ; rend son numéro.</summary>
        public long Ajouter(string ressource, XElement objet)
        {
            lock (_Sync) return Creer(ressource, new XElement(objet));
        }

        /// <summary>Remplace des champs d'un objet comme le ferait un PUT.</summary>
        public void Modifier(string ressource, long id, XElement champs)
        {
            lock (_Sync) Fusionner(ressource, id, new XElement(champs));
        }

        /// <summary>Les numéros des images gardées d'un objet (photos d'un produit, logo d'une marque…).</summary>
        public long[] ImagesDe(string baseImages, long objet)
        {
            lock (_Sync)
            {
                List<ImageGardee> liste;
                return _Images[baseImages].TryGetValue(objet, out liste) ? liste.Select(i => i.Id).ToArray() : new long[0];
            }
        }

        /// <summary>Les requêtes identifiées reçues (« MÉTHODE /chemin?requête »), dans l'ordre ; OublierRequetes() vide la liste.</summary>
        public string[] Requetes
        {
            get { lock (_Requetes) return _Requetes.ToArray(); }
        }

        public void OublierRequetes()
        {
            lock (_Requetes) _Requetes.Clear();
        }

        /// <summary>Les envois &lt;import&gt; reçus par le module PrestashopPolarisLink, dans l'ordre.</summary>
        public XDocument[] ImportsLinkApi
        {
            get
            {
                lock (_Sync)
                    return Enumerable.Range(1, _DernierImport).Select(n => Path.Combine(_Dossier, "linkapi", "import-" + n + ".xml"))
                        .Where(File.Exists).Select(f => XDocument.Load(f)).ToArray();
            }
        }

        /// <summary>Les photos reçues par le module : numéro de photo de l'ERP → etag.</summary>
        public Dictionary<long, string> PhotosLinkApi
        {
            get { lock (_Sync) return new Dictionary<long, string>(_EtagsLink); }
        }

        #endregion

        #region Installation, lecture et écriture du dossier

        bool Relire()
        {
            bool trouve = false;
            foreach (string ressource in Ressources.Keys)
            {
                string fichier = Path.Combine(_Dossier, "donnees", ressource + ".xml");
                if (!File.Exists(fichier)) continue;
                trouve = true;
                XElement racine = XElement.Load(fichier);
                if (racine.Attribute("dernier") != null) _Derniers[ressource] = (long)racine.Attribute("dernier");
                foreach (XElement e in racine.Elements())
                {
                    long id = long.Parse(e.Element("id").Value, CultureInfo.InvariantCulture);
                    _Donnees[ressource][id] = e;
                    _Derniers[ressource] = Math.Max(_Derniers[ressource], id);
                }
            }
            foreach (string b in BasesImages)
            {
                string dossier = Path.Combine(_Dossier, "images", b);
                if (!Directory.Exists(dossier)) continue;
                foreach (string d in Directory.GetDirectories(dossier))
                {
                    long objet = long.Parse(Path.GetFileName(d), CultureInfo.InvariantCulture);
                    List<string> fichiers = Directory.GetFiles(d, "*.jpg").ToList();
                    string ordre = Path.Combine(d, "ordre.txt");
                    List<long> ids = File.Exists(ordre)
                        ? File.ReadAllLines(ordre).Where(l => l.Trim() != "").Select(l => long.Parse(l, CultureInfo.InvariantCulture)).ToList()
                        : fichiers.Select(f => long.Parse(Path.GetFileNameWithoutExtension(f), CultureInfo.InvariantCulture)).OrderBy(i => i).ToList();
                    List<ImageGardee> liste = new List<ImageGardee>();
                    foreach (long id in ids)
                    {
                        string f = Path.Combine(d, id + ".jpg");
                        if (!File.Exists(f)) continue;
                        liste.Add(new ImageGardee { Id = id, Octets = File.ReadAllBytes(f) });
                        _DerniereImage = Math.Max(_DerniereImage, id);
                    }
                    if (liste.Count > 0) _Images[b][objet] = liste;
                }
            }
            return trouve;
        }

        void Ecrire(string ressource)
        {
            XElement racine = new XElement(ressource, new XAttribute("dernier", _Derniers[ressource]), _Donnees[ressource].Values);
            string fichier = Path.Combine(_Dossier, "donnees", ressource + ".xml");
            racine.Save(fichier + ".tmp");
            if (File.Exists(fichier)) File.Delete(fichier);
            File.Move(fichier + ".tmp", fichier);
        }

        void EcrireImages(string baseImages, long objet)
        {
            string d = Path.Combine(_Dossier, "images", baseImages, objet.ToString(CultureInfo.InvariantCulture));
            if (Directory.Exists(d)) Directory.Delete(d, true);
            List<ImageGardee> liste;
            if (!_Images[baseImages].TryGetValue(objet, out liste) || liste.Count == 0) return;
            Directory.CreateDirectory(d);
            foreach (ImageGardee i in liste) File.WriteAllBytes(Path.Combine(d, i.Id + ".jpg"), i.Octets);
            File.WriteAllLines(Path.Combine(d, "ordre.txt"), liste.Select(i => i.Id.ToString(CultureInfo.InvariantCulture)));
        }

        static XElement Loc(string nom, string fr, string en)
        {
            return new XElement(nom, new XElement("language", new XAttribute("id", 1), fr), new XElement("language", new XAttribute("id", 2), en));
        }

        void Seme(string ressource, params object[] champs)
        {
            Creer(ressource, new XElement(Ressources[ressource], champs));
        }

        /// <summary>Une boutique neuve, comme après l'installation de PrestaShop 1.6 en français.</summary>
        void Installer()
        {
            Seme("shops", new XElement("id_shop_group", 1), new XElement("id_category", 2), new XElement("active", 1), new XElement("name", "Boutique de remplacement"));
            Seme("languages", new XElement("name", "Français (French)"), new XElement("iso_code", "fr"), new XElement("language_code", "fr-fr"), new XElement("active", 1));
            Seme("languages", new XElement("name", "English (English)"), new XElement("iso_code", "en"), new XElement("language_code", "en-us"), new XElement("active", 1));
            foreach (string[] c in new[] { new[] { "PS_LANG_DEFAULT", "1" }, new[] { "PS_CURRENCY_DEFAULT", "1" }, new[] { "PS_COUNTRY_DEFAULT", "8" },
                new[] { "PS_SHOP_NAME", "Boutique de remplacement" }, new[] { "PS_STOCK_MANAGEMENT", "1" }, new[] { "PS_OS_PAYMENT", "2" } })
                Seme("configurations", new XElement("value", c[1]), new XElement("name", c[0]));
            Seme("currencies", new XElement("name", "Euro"), new XElement("iso_code", "EUR"), new XElement("iso_code_num", "978"), new XElement("sign", "€"),
                new XElement("conversion_rate", "1.000000"), new XElement("active", 1));
            Seme("zones", new XElement("name", "Europe"), new XElement("active", 1));
            _Derniers["countries"] = 7;
            Seme("countries", new XElement("id_zone", 1), new XElement("iso_code", "FR"), new XElement("active", 1), Loc("name", "France", "France"));
            Seme("groups", Loc("name", "Visiteur", "Visitor"), new XElement("reduction", "0.00"), new XElement("price_display_method", 0));
            Seme("groups", Loc("name", "Invité", "Guest"), new XElement("reduction", "0.00"), new XElement("price_display_method", 0));
            Seme("groups", Loc("name", "Client", "Customer"), new XElement("reduction", "0.00"), new XElement("price_display_method", 0));
            foreach (string[] t in new[] { new[] { "20", "FR Taux standard (20%)" }, new[] { "10", "FR Taux réduit (10%)" }, new[] { "5.5", "FR Taux réduit (5.5%)" }, new[] { "2.1", "FR Taux super réduit (2.1%)" } })
            {
                Seme("taxes", new XElement("rate", t[0]), new XElement("active", 1), new XElement("deleted", 0), Loc("name", "TVA FR " + t[0] + "%", "TVA FR " + t[0] + "%"));
                Seme("tax_rule_groups", new XElement("name", t[1]), new XElement("active", 1), new XElement("deleted", 0));
            }
            foreach (string[] r in new[] { new[] { "Augmentation", "Increase" }, new[] { "Diminution", "Decrease" }, new[] { "Commande client", "Customer order" },
                new[] { "Régularisation du stock suite à un inventaire", "Regulation following an inventory of stock" }, new[] { "Transfert vers un autre entrepôt", "Transfer to another warehouse" } })
                Seme("stock_movement_reasons", new XElement("sign", r[0] == "Diminution" || r[0] == "Commande client" ? -1 : 1), new XElement("deleted", 0), Loc("name", r[0], r[1]));
            // name, logable, invoice, shipped, paid, delivery, unremovable
            foreach (object[] e in new[] {
                new object[] { "En attente du paiement par chèque", "Awaiting check payment", 0, 0, 0, 0, 0, 1 },
                new object[] { "Paiement accepté", "Payment accepted", 1, 1, 0, 1, 0, 1 },
                new object[] { "Préparation en cours", "Processing in progress", 1, 1, 0, 1, 0, 1 },
                new object[] { "Expédié", "Shipped", 1, 1, 1, 1, 1, 1 },
                new object[] { "Livré", "Delivered", 1, 1, 1, 1, 1, 1 },
                new object[] { "Annulé", "Canceled", 0, 0, 0, 0, 0, 1 },
                new object[] { "Remboursé", "Refunded", 1, 1, 0, 1, 0, 1 },
                new object[] { "Erreur de paiement", "Payment error", 0, 0, 0, 0, 0, 1 },
                new object[] { "En attente de réapprovisionnement (payé)", "On backorder (paid)", 1, 1, 0, 1, 0, 1 },
                new object[] { "En attente de virement bancaire", "Awaiting bank wire payment", 0, 0, 0, 0, 0, 1 },
                new object[] { "Paiement à distance accepté", "Remote payment accepted", 1, 1, 0, 1, 0, 1 } })
                Seme("order_states", new XElement("unremovable", e[7]), new XElement("delivery", e[6]), new XElement("hidden", 0), new XElement("send_email", 0),
                    new XElement("invoice", e[3]), new XElement("color", "#4169E1"), new XElement("logable", e[2]), new XElement("shipped", e[4]),
                    new XElement("paid", e[5]), new XElement("deleted", 0), Loc("name", (string)e[0], (string)e[1]), Loc("template", "", ""));
            Seme("categories", new XElement("id_parent", 0), new XElement("active", 1), new XElement("id_shop_default", 1), new XElement("is_root_category", 0),
                Loc("name", "Racine", "Root"), Loc("link_rewrite", "racine", "root"), Loc("description", "", ""));
            Seme("categories", new XElement("id_parent", 1), new XElement("active", 1), new XElement("id_shop_default", 1), new XElement("is_root_category", 1),
                Loc("name", "Accueil", "Home"), Loc("link_rewrite", "accueil", "home"), Loc("description", "", ""));
        }

        #endregion

        #region Objets : création, fusion, sortie

        static readonly Dictionary<string, string[]> LectureSeule = new Dictionary<string, string[]>
        {
            { "products", new[] { "quantity", "manufacturer_name" } },
            { "categories", new[] { "level_depth", "nb_products_recursive" } },
            { "manufacturers", new[] { "link_rewrite" } },
        };

        /// <summary>
        /// Les champs de chaque ressource (ceux que le pont envoie ou lit), que la boutique garde et rend même quand on ne les lui donne pas :
        /// « champ » vide, « champ=valeur » cette valeur, « champ=* » traduit (une valeur vide par langue), « champ=@ » la date de création.
        /// </summary>
        static readonly Dictionary<string, string> Champs = new Dictionary<string, string>
        {
            { "addresses", "id_customer=0,id_country=0,alias,company,lastname,firstname,address1,address2,postcode,city,phone,phone_mobile,deleted=0,date_upd=@" },
            { "categories", "id_parent=0,active=0,id_shop_default=1,name=*,link_rewrite=*,meta_title=*,meta_description=*,description=*" },
            { "combinations", "id_product=0,reference,supplier_reference,ean13,quantity=0,minimal_quantity=0,wholesale_price=0.000000,price=0.000000,default_on=0" },
            { "configurations", "name,value" },
            { "countries", "id_zone=0,iso_code,name=*" },
            { "currencies", "name,iso_code,iso_code_num,sign,active=0" },
            { "customers", "id_shop=1,id_gender=0,id_default_group=0,lastname,firstname,email,passwd,birthday=0000-00-00,active=0,newsletter=0,optin=0,date_upd=@" },
            { "languages", "name,iso_code,active=0" },
            { "manufacturers", "name,active=0,meta_title=*,meta_description=*,description=*" },
            { "order_details", "id_order=0,product_id=0,product_attribute_id=0,product_ean13,product_reference,product_supplier_reference,product_quantity=0," +
                "product_quantity_refunded=0,product_price=0.000000,unit_price_tax_excl=0.000000,unit_price_tax_incl=0.000000,total_price_tax_excl=0.000000," +
                "total_price_tax_incl=0.000000,reduction_amount=0.000000,reduction_percent=0.000000,tax_rate=0.000000" },
            { "order_histories", "id_order=0,id_order_state=0,date_add=@" },
            { "order_states", "logable=0,invoice=0,delivery=0,hidden=0,send_email=0,name=*" },
            { "orders", "id_shop=1,id_customer=0,current_state=0,valid=0,payment,total_paid=0.000000,total_shipping=0.000000,total_wrapping=0.000000," +
                "total_discounts=0.000000,carrier_tax_rate=0.000000,invoice_date=0000-00-00 00:00:00,delivery_date=0000-00-00 00:00:00,date_add=@,date_upd=@" },
            { "product_option_values", "id_attribute_group=0,name=*" },
            { "product_options", "group_type,name=*,public_name=*" },
            { "product_suppliers", "id_product=0,id_product_attribute=0,id_supplier=0,id_currency=0,product_supplier_reference,product_supplier_price_te=0.000000" },
            { "products", "id_manufacturer=0,id_supplier=0,id_category_default=0,id_default_combination,id_tax_rules_group=0,id_shop_default=1,id_default_image=0," +
                "reference,supplier_reference,ean13,price=0.000000,wholesale_price=0.000000,minimal_quantity=0,out_of_stock=0,active=0,available_for_order=0," +
                "show_price=0,advanced_stock_management=0,width=0.000000,height=0.000000,depth=0.000000,weight=0.000000,name=*,link_rewrite=*,meta_title=*," +
                "meta_description=*,description=*" },
            { "specific_prices", "id_shop=0,id_cart=0,id_product=0,id_product_attribute=0,id_currency=0,id_country=0,id_group=0,id_customer=0," +
                "id_specific_price_rule=0,price=0.000000,from_quantity=0,reduction=0.000000,reduction_tax=0,reduction_type,from=0000-00-00 00:00:00,to=0000-00-00 00:00:00" },
            { "stock_availables", "id_product=0,id_product_attribute=0,id_shop=0,id_shop_group=0,quantity=0,depends_on_stock=0" },
            { "stock_movement_reasons", "name=*" },
            { "stock_movements", "id_product=0,id_product_attribute=0,id_stock_mvt_reason=0,quantity=0" },
            { "suppliers", "name,active=0,link_rewrite,meta_title=*,meta_description=*,description=*" },
            { "tags", "id_lang=0,name" },
            { "tax_rule_groups", "name,active=0" },
            { "taxes", "rate=0.000000,name=*" },
        };

        /// <summary>Ajoute à un objet créé les champs de sa ressource qu'on ne lui a pas donnés, à leur valeur par défaut.</summary>
        void Completer(string ressource, XElement objet)
        {
            string champs;
            if (!Champs.TryGetValue(ressource, out champs)) return;
            foreach (string[] c in champs.Split(',').Select(c => c.Split(new[] { '=' }, 2)))
                if (objet.Element(c[0]) == null)
                    objet.Add(new XElement(c[0], c.Length == 1 ? "" : c[1] == "*" ? (object)_Donnees["languages"].Keys.Select(l => new XElement("language", new XAttribute("id", l), ""))
                        : c[1] == "@" ? Maintenant() : c[1]));
        }

        /// <summary>L'heure de la boutique, au format de ses dates (date_add, date_upd).</summary>
        static string Maintenant()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        static void Nettoyer(string ressource, XElement objet)
        {
            objet.Elements("id").Remove();
            string[] champs;
            if (LectureSeule.TryGetValue(ressource, out champs))
                foreach (string c in champs) objet.Elements(c).Remove();
            if (ressource == "products")
            {
                XElement a = objet.Element("associations");
                if (a != null) { a.Elements("combinations").Remove(); a.Elements("images").Remove(); }
            }
        }

        static string Champ(XElement objet, string nom)
        {
            XElement e = objet.Element(nom);
            if (e == null) return null;
            XElement l = e.Elements("language").FirstOrDefault();
            return l != null ? l.Value : e.Value;
        }

        static long Numero(string texte)
        {
            long n;
            return long.TryParse((texte ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
        }

        IEnumerable<KeyValuePair<long, XElement>> Ou(string ressource, Func<XElement, bool> condition)
        {
            return _Donnees[ressource].Where(kv => condition(kv.Value)).ToList();
        }

        /// <summary>Vérifie un objet envoyé ; rend le message d'erreur ou null.</summary>
        string Verifier(string ressource, XElement objet)
        {
            // Only the product or parent reference is checked here, and any missing field takes
            // its default from Champs. PrestaShop also validates every field against its
            // definition and refuses a missing required field, or a value of the wrong form, with
            // a validation error.
            if (ressource == "combinations" || ressource == "stock_availables" || ressource == "product_suppliers" || ressource == "specific_prices")
            {
                long produit = Numero(Champ(objet, "id_product"));
                if (produit != 0 && !_Donnees["products"].ContainsKey(produit) || produit == 0 && ressource != "specific_prices")
                    return string.Format("id_product {0} invalide : ce produit n'existe pas", Champ(objet, "id_product"));
            }
            if (ressource == "categories")
            {
                long parent = Numero(Champ(objet, "id_parent"));
                if (parent != 0 && !_Donnees["categories"].ContainsKey(parent))
                    return string.Format("id_parent {0} invalide : cette catégorie n'existe pas", parent);
            }
            return null;
        }

        long Creer(string ressource, XElement objet)
        {
            Nettoyer(ressource, objet);
            Completer(ressource, objet);
            long id = ++_Derniers[ressource];
            objet.AddFirst(new XElement("id", id));
            _Donnees[ressource][id] = objet;
            if (ressource == "products")
                Creer("stock_availables", new XElement("stock_available", new XElement("id_product", id), new XElement("id_product_attribute", 0),
                    new XElement("id_shop", 1), new XElement("id_shop_group", 0), new XElement("quantity", 0), new XElement("depends_on_stock", 0), new XElement("out_of_stock", 2)));
            if (ressource == "combinations")
                Creer("stock_availables", new XElement("stock_available", new XElement("id_product", Champ(objet, "id_product")), new XElement("id_product_attribute", id),
                    new XElement("id_shop", 1), new XElement("id_shop_group", 0), new XElement("quantity", 0), new XElement("depends_on_stock", 0), new XElement("out_of_stock", 2)));
            Ecrire(ressource);
            return id;
        }

        void Fusionner(string ressource, long id, XElement objet)
        {
            Nettoyer(ressource, objet);
            XElement garde = _Donnees[ressource][id];
            foreach (XElement champ in objet.Elements().ToList())
            {
                if (champ.Name == "associations" && garde.Element("associations") != null)
                {
                    XElement a = garde.Element("associations");
                    foreach (XElement sous in champ.Elements().ToList())
                    {
                        a.Elements(sous.Name).Remove();
                        a.Add(sous);
                    }
                    continue;
                }
                XElement ancien = garde.Element(champ.Name);
                if (ancien != null) ancien.ReplaceWith(champ);
                else garde.Add(champ);
            }
            Ecrire(ressource);
        }

        void Supprimer(string ressource, long id)
        {
            if (!_Donnees[ressource].Remove(id)) return;
            if (ressource == "products")
            {
                foreach (string r in new[] { "combinations", "stock_availables", "product_suppliers", "specific_prices" })
                    foreach (var kv in Ou(r, e => Numero(Champ(e, "id_product")) == id)) _Donnees[r].Remove(kv.Key);
                foreach (string r in new[] { "combinations", "stock_availables", "product_suppliers", "specific_prices" }) Ecrire(r);
                if (_Images["products"].Remove(id)) EcrireImages("products", id);
            }
            if (ressource == "combinations")
            {
                foreach (string r in new[] { "stock_availables", "product_suppliers", "specific_prices" })
                {
                    foreach (var kv in Ou(r, e => Numero(Champ(e, "id_product_attribute")) == id)) _Donnees[r].Remove(kv.Key);
                    Ecrire(r);
                }
                foreach (var kv in Ou("products", e => Numero(Champ(e, "id_default_combination")) == id))
                    kv.Value.SetElementValue("id_default_combination", 0);
                Ecrire("products");
            }
            // A category is deleted alone, so its subcategories keep an id_parent that no longer
            // exists; PrestaShop deletes the whole subtree of a category with it.
            if (ressource == "manufacturers" || ressource == "categories" || ressource == "suppliers")
                if (_Images[ressource].Remove(id)) EcrireImages(ressource, id);
            Ecrire(ressource);
        }

        int Profondeur(long categorie)
        {
            int n = 0;
            XElement e;
            while (n < 100 && _Donnees["categories"].TryGetValue(categorie, out e))
            {
                categorie = Numero(Champ(e, "id_parent"));
                if (categorie == 0) break;
                n++;
            }
            return n;
        }

        static string Lien(string texte)
        {
            string s = (texte ?? "").Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                sb.Append(char.IsLetterOrDigit(c) ? c : '-');
            }
            return string.Join("-", sb.ToString().Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>L'objet tel que la boutique le rend : son numéro en premier et ses champs calculés.</summary>
        XElement Sortie(string ressource, XElement garde)
        {
            XElement e = new XElement(garde);
            long id = Numero(Champ(e, "id"));
            if (ressource == "products")
            {
                List<long> declinaisons = Ou("combinations", c => Numero(Champ(c, "id_product")) == id).Select(kv => kv.Key).ToList();
                List<ImageGardee> images;
                _Images["products"].TryGetValue(id, out images);
                long quantite = Ou("stock_availables", s => Numero(Champ(s, "id_product")) == id
                        && (declinaisons.Count == 0 ? Numero(Champ(s, "id_product_attribute")) == 0 : Numero(Champ(s, "id_product_attribute")) != 0))
                    .Sum(kv => Numero(Champ(kv.Value, "quantity")));
                e.Add(new XElement("quantity", quantite));
                XElement marque;
                e.Add(new XElement("manufacturer_name", _Donnees["manufacturers"].TryGetValue(Numero(Champ(e, "id_manufacturer")), out marque) ? Champ(marque, "name") : ""));
                XElement a = e.Element("associations");
                if (a == null) e.Add(a = new XElement("associations"));
                a.Add(new XElement("combinations", new XAttribute("nodeType", "combination"), new XAttribute("api", "combinations"),
                    declinaisons.Select(d => new XElement("combination", new XAttribute(Xlink + "href", AdresseApi + "combinations/" + d), new XElement("id", d)))));
                a.Add(new XElement("images", new XAttribute("nodeType", "image"), new XAttribute("api", "images"),
                    (images ?? new List<ImageGardee>()).Select(i => new XElement("image", new XAttribute(Xlink + "href", AdresseApi + "images/products/" + id + "/" + i.Id), new XElement("id", i.Id)))));
            }
            if (ressource == "categories")
            {
                e.Add(new XElement("level_depth", Profondeur(id)));
                HashSet<long> branche = new HashSet<long> { id };
                for (bool ajout = true; ajout; )
                {
                    ajout = false;
                    foreach (var kv in _Donnees["categories"])
                        if (!branche.Contains(kv.Key) && branche.Contains(Numero(Champ(kv.Value, "id_parent")))) { branche.Add(kv.Key); ajout = true; }
                }
                e.Add(new XElement("nb_products_recursive", _Donnees["products"].Values.Count(p => p.Element("associations") != null
                    && p.Element("associations").Elements("categories").Elements().Any(c => branche.Contains(Numero(Champ(c, "id")))))));
            }
            if (ressource == "manufacturers") e.Add(new XElement("link_rewrite", Lien(Champ(e, "name"))));
            return e;
        }

        #endregion

        #region Listes : filtres, tris, pages

        static List<string> Valeurs(XElement objet, string champ)
        {
            XElement e = objet.Element(champ);
            if (e == null) return new List<string>();
            List<string> langues = e.Elements("language").Select(l => l.Value).ToList();
            return langues.Count > 0 ? langues : new List<string> { e.Value };
        }

        static bool Egal(string valeur, string motif)
        {
            // Here % is a wildcard inside the plain value. PrestaShop's own LIKE forms ([text]%,
            // %[text]%) reach this with their brackets, which are compared as literal characters,
            // so they match only values that hold the brackets themselves.
            if (motif.Contains("%"))
                return System.Text.RegularExpressions.Regex.IsMatch(valeur, "^" + string.Join(".*", motif.Split('%').Select(System.Text.RegularExpressions.Regex.Escape)) + "$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
            decimal a, b;
            if (decimal.TryParse(valeur, NumberStyles.Number, CultureInfo.InvariantCulture, out a) && decimal.TryParse(motif, NumberStyles.Number, CultureInfo.InvariantCulture, out b))
                return a == b;
            return string.Equals(valeur.Trim(), motif.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        static int Comparer(string x, string y)
        {
            decimal a, b;
            if (decimal.TryParse(x, NumberStyles.Number, CultureInfo.InvariantCulture, out a) && decimal.TryParse(y, NumberStyles.Number, CultureInfo.InvariantCulture, out b))
                return a.CompareTo(b);
            return string.Compare(x ?? "", y ?? "", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Vrai si l'objet passe le filtre filter[champ]=valeur (« [a|b] » l'une des valeurs, « [a,b] » intervalle, sinon égalité ; % joker).</summary>
        static bool Filtre(XElement objet, string champ, string valeur)
        {
            List<string> valeurs = Valeurs(objet, champ);
            if (valeurs.Count == 0) return false;
            if (valeur.StartsWith("[") && valeur.EndsWith("]"))
            {
                string dedans = valeur.Substring(1, valeur.Length - 2);
                if (!dedans.Contains("|") && dedans.Contains(","))
                {
                    string[] bornes = dedans.Split(new[] { ',' }, 2);
                    return valeurs.Any(v => (bornes[0] == "" || Comparer(v, bornes[0]) >= 0) && (bornes[1] == "" || Comparer(v, bornes[1]) <= 0));
                }
                string[] possibles = dedans.Split('|');
                return valeurs.Any(v => possibles.Any(p => Egal(v, p)));
            }
            return valeurs.Any(v => Egal(v, valeur));
        }

        static Dictionary<string, string> Parametres(string requete)
        {
            Dictionary<string, string> p = new Dictionary<string, string>();
            foreach (string morceau in (requete ?? "").Split('&'))
            {
                if (morceau == "") continue;
                int i = morceau.IndexOf('=');
                string nom = Uri.UnescapeDataString(i < 0 ? morceau : morceau.Substring(0, i));
                string valeur = i < 0 ? "" : Uri.UnescapeDataString(morceau.Substring(i + 1));
                p[nom] = valeur;
            }
            return p;
        }

        XElement Liste(string ressource, Dictionary<string, string> p, out string erreur)
        {
            erreur = null;
            IEnumerable<XElement> objets = _Donnees[ressource].Values.Select(e => Sortie(ressource, e)).ToList();
            // Date fields are filtered here without date=1, which PrestaShop requires before it
            // filters on a date. The language parameter is never read, so every translation of a
            // field is returned and matched, where PrestaShop can restrict them with language=.
            foreach (KeyValuePair<string, string> kv in p)
                if (kv.Key.StartsWith("filter[") && kv.Key.EndsWith("]"))
                {
                    string champ = kv.Key.Substring(7, kv.Key.Length - 8);
                    string valeur = kv.Value;
                    objets = objets.Where(o => Filtre(o, champ, valeur)).ToList();
                }
            string tri;
            if (p.TryGetValue("sort", out tri) && tri != "")
            {
                string[] cles = tri.Trim('[', ']').Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                List<XElement> liste = objets.ToList();
                Comparison<XElement> comparaison = (x, y) =>
                {
                    foreach (string cle in cles)
                    {
                        int i = cle.LastIndexOf('_');
                        if (i <= 0) continue;
                        string champ = cle.Substring(0, i);
                        bool desc = cle.Substring(i + 1).ToUpperInvariant() == "DESC";
                        int c = Comparer(Valeurs(x, champ).FirstOrDefault(), Valeurs(y, champ).FirstOrDefault());
                        if (c != 0) return desc ? -c : c;
                    }
                    return 0;
                };
                List<KeyValuePair<int, XElement>> rangs = liste.Select((o, n) => new KeyValuePair<int, XElement>(n, o)).ToList();
                rangs.Sort((x, y) => { int c = comparaison(x.Value, y.Value); return c != 0 ? c : x.Key.CompareTo(y.Key); });
                objets = rangs.Select(x => x.Value).ToList();
            }
            string limite;
            if (p.TryGetValue("limit", out limite) && limite != "")
            {
                string[] l = limite.Trim('[', ']').Split(',');
                int debut = 0, nombre;
                if (l.Length == 2 ? !int.TryParse(l[0], out debut) || !int.TryParse(l[1], out nombre) : !int.TryParse(l[0], out nombre))
                {
                    erreur = "limit invalide : " + limite;
                    return null;
                }
                objets = objets.Skip(debut).Take(nombre).ToList();
            }
            string affichage;
            p.TryGetValue("display", out affichage);
            XElement racine = new XElement(ressource);
            foreach (XElement o in objets)
            {
                if (affichage == "full") racine.Add(o);
                else if (!string.IsNullOrEmpty(affichage))
                {
                    string[] champs = affichage.Trim('[', ']').Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    racine.Add(new XElement(o.Name, champs.Select(c => o.Element(c.Trim())).Where(c => c != null)));
                }
                else racine.Add(new XElement(o.Name, new XAttribute("id", Champ(o, "id")), new XAttribute(Xlink + "href", AdresseApi + ressource + "/" + Champ(o, "id"))));
            }
            return racine;
        }

        #endregion

        #region HTTP

        void Servir()
        {
            while (_Http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _Http.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(o => Traiter((HttpListenerContext)o), ctx);
            }
        }

        void Traiter(HttpListenerContext ctx)
        {
            try
            {
                string brute = ctx.Request.RawUrl;
                int q = brute.IndexOf('?');
                string chemin = q < 0 ? brute : brute.Substring(0, q);
                Dictionary<string, string> p = Parametres(q < 0 ? "" : brute.Substring(q + 1));
                ctx.Response.AddHeader("PSWS-Version", Version);
                if (chemin == "/index.php" || chemin == "/")
                {
                    string module;
                    if (chemin == "/index.php" && p.TryGetValue("module", out module) && module == "prestashoppolarislink") LinkApi(ctx, p);
                    else Repondre(ctx, 404, "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<html><body>Boutique de remplacement : page introuvable</body></html>"));
                    return;
                }
                // Only the /api/ form of the web service is served. PrestaShop also answers the
                // same requests at webservice/dispatcher.php?url=…, which gets a 404 here.
                if (chemin != "/api" && !chemin.StartsWith("/api/"))
                {
                    Repondre(ctx, 404, "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<html><body>Page introuvable</body></html>"));
                    return;
                }
                // The key is read only from the Basic header; PrestaShop also takes it from a
                // ws_key query parameter, which is ignored here and leads to the 401.
                string cle = Identifiant(ctx, false);
                if (cle == null || !_Cles.ContainsKey(cle))
                {
                    ctx.Response.AddHeader("WWW-Authenticate", "Basic realm=\"Welcome to PrestaShop Webservice, please enter the authentication key as the login. No password required.\"");
                    Erreur(ctx, 401, cle == null ? 17 : 18, cle == null ? "Authentication key is empty" : "Invalid authentication key");
                    return;
                }
                lock (_Requetes) _Requetes.Add(ctx.Request.HttpMethod + " " + brute);
                string[] morceaux = chemin.Substring(4).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                lock (_Sync) Api(ctx, cle, morceaux, p);
            }
            catch (Exception ex)
            {
                try { Erreur(ctx, 500, 0, ex.GetType().Name + " : " + ex.Message); } catch { }
            }
        }

        /// <summary>L'utilisateur (service web : la clé) ou le mot de passe (module : la clé, utilisateur linkapi) de l'en-tête Basic.</summary>
        static string Identifiant(HttpListenerContext ctx, bool motDePasse)
        {
            string entete = ctx.Request.Headers["Authorization"];
            if (entete == null || !entete.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
            string texte;
            try { texte = Encoding.UTF8.GetString(Convert.FromBase64String(entete.Substring(6).Trim())); }
            catch (FormatException) { return null; }
            int i = texte.IndexOf(':');
            if (motDePasse) return i < 0 ? null : texte.Substring(0, i) + "\n" + texte.Substring(i + 1);
            return i < 0 ? texte : texte.Substring(0, i);
        }

        static Droits DroitDe(string methode)
        {
            switch (methode)
            {
                case "GET": return Droits.Get;
                case "HEAD": return Droits.Head;
                case "POST": return Droits.Post;
                case "PUT": return Droits.Put;
                case "DELETE": return Droits.Delete;
                default: return Droits.Aucun;
            }
        }

        void Api(HttpListenerContext ctx, string cle, string[] morceaux, Dictionary<string, string> p)
        {
            string methode = ctx.Request.HttpMethod.ToUpperInvariant();
            if (morceaux.Length == 0)
            {
                if (methode != "GET" && methode != "HEAD") { Erreur(ctx, 405, 25, "Method " + methode + " is not valid"); return; }
                XElement api = new XElement("api", new XAttribute("shopName", "Boutique de remplacement"));
                foreach (string r in Ressources.Keys)
                {
                    Droits d = DroitsDe(cle, r);
                    if (d == Droits.Aucun) continue;
                    api.Add(new XElement(r, new XAttribute(Xlink + "href", AdresseApi + r),
                        new XAttribute("get", (d & Droits.Get) != 0 ? "true" : "false"), new XAttribute("put", (d & Droits.Put) != 0 ? "true" : "false"),
                        new XAttribute("post", (d & Droits.Post) != 0 ? "true" : "false"), new XAttribute("delete", (d & Droits.Delete) != 0 ? "true" : "false"),
                        new XAttribute("head", (d & Droits.Head) != 0 ? "true" : "false"),
                        new XElement("description", new XAttribute(Xlink + "href", AdresseApi + r), "The " + r.Replace('_', ' '))));
                }
                Xml(ctx, 200, api);
                return;
            }
            string ressource = morceaux[0];
            if (!Ressources.ContainsKey(ressource))
            {
                Erreur(ctx, 400, 19, string.Format("Resource of type \"{0}\" does not exists", ressource));
                return;
            }
            if ((DroitsDe(cle, ressource) & DroitDe(methode)) == 0)
            {
                Erreur(ctx, 405, 25, string.Format("Pas de droit {0} sur la ressource « {1} » pour cette clé", methode, ressource));
                return;
            }
            if (ressource == "images") { Images(ctx, methode, morceaux); return; }
            long id = 0;
            if (morceaux.Length > 1 && !long.TryParse(morceaux[1], out id))
            {
                Erreur(ctx, 400, 20, "Identifiant invalide : " + morceaux[1]);
                return;
            }
            XElement garde = null;
            if (morceaux.Length > 1 && !_Donnees[ressource].TryGetValue(id, out garde))
            {
                Erreur(ctx, 404, 20, string.Format("Il n'y a pas de {0} n°{1}", Ressources[ressource], id));
                return;
            }
            switch (methode)
            {
                case "GET":
                    if (garde != null) Xml(ctx, 200, Sortie(ressource, garde));
                    else
                    {
                        string erreur;
                        // schema=blank and schema=synopsis are not read, so such a GET returns the
                        // list. PrestaShop answers them with an empty object or with the
                        // description of the resource's fields.
                        XElement liste = Liste(ressource, p, out erreur);
                        if (erreur != null) Erreur(ctx, 400, 21, erreur);
                        else Xml(ctx, 200, liste);
                    }
                    return;
                case "HEAD":
                    Repondre(ctx, 200, "text/xml; charset=utf-8", null);
                    return;
                case "POST":
                case "PUT":
                    {
                        if (methode == "POST" && garde != null) { Erreur(ctx, 405, 25, "POST se fait sur la liste (/api/" + ressource + "/)"); return; }
                        if (methode == "PUT" && garde == null) { Erreur(ctx, 400, 20, "PUT : l'identifiant manque"); return; }
                        string erreur;
                        XElement objet = Envoi(ctx, ressource, out erreur);
                        if (objet != null)
                        {
                            string envoye = Champ(objet, "id");
                            if (methode == "PUT" && envoye != null && Numero(envoye) != id) erreur = "L'identifiant du XML (" + envoye + ") n'est pas celui de l'adresse (" + id + ")";
                            else erreur = Verifier(ressource, objet);
                        }
                        if (erreur != null) { Erreur(ctx, 400, 31, erreur); return; }
                        // la boutique date elle-même, quoi qu'on lui envoie : date_add à la création, date_upd à la création et à chaque changement
                        objet.Elements().Where(c => c.Name == "date_add" || c.Name == "date_upd").Remove();
                        if (garde != null && garde.Element("date_upd") != null) objet.Add(new XElement("date_upd", Maintenant()));
                        if (methode == "POST") id = Creer(ressource, objet);
                        else Fusionner(ressource, id, objet);
                        Xml(ctx, methode == "POST" ? 201 : 200, Sortie(ressource, _Donnees[ressource][id]));
                        return;
                    }
                case "DELETE":
                    if (garde == null) { Erreur(ctx, 400, 20, "DELETE : l'identifiant manque"); return; }
                    Supprimer(ressource, id);
                    Xml(ctx, 200, null);
                    return;
                default:
                    Erreur(ctx, 405, 25, "Method " + methode + " is not valid");
                    return;
            }
        }

        /// <summary>L'objet envoyé (XML brut ou champ de formulaire xml=), ou null avec l'erreur.</summary>
        XElement Envoi(HttpListenerContext ctx, string ressource, out string erreur)
        {
            erreur = null;
            byte[] octets = Corps(ctx);
            string texte = new UTF8Encoding(false).GetString(octets);
            string type = ctx.Request.ContentType ?? "";
            if (type.StartsWith("application/x-www-form-urlencoded") || texte.StartsWith("xml="))
            {
                string xml;
                Parametres(texte.Replace('+', ' ')).TryGetValue("xml", out xml);
                texte = xml ?? "";
            }
            XElement racine;
            try { racine = XElement.Parse(texte.Trim().TrimStart('\uFEFF')); }
            catch (XmlException ex) { erreur = "XML invalide : " + ex.Message; return null; }
            XElement objet = racine.Name == "prestashop" ? racine.Elements().FirstOrDefault() : null;
            if (objet == null || objet.Name.LocalName != Ressources[ressource])
            {
                erreur = string.Format("Le XML doit contenir <prestashop><{0}>…</{0}></prestashop>", Ressources[ressource]);
                return null;
            }
            foreach (XElement e in objet.DescendantsAndSelf()) e.Attributes().Where(a => a.IsNamespaceDeclaration || a.Name.Namespace == Xlink).Remove();
            return objet;
        }

        static byte[] Corps(HttpListenerContext ctx)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                ctx.Request.InputStream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        void Images(HttpListenerContext ctx, string methode, string[] morceaux)
        {
            if (morceaux.Length < 2 || !BasesImages.Contains(morceaux[1]))
            {
                Erreur(ctx, 400, 60, "Type d'image inconnu : " + (morceaux.Length > 1 ? morceaux[1] : "(aucun)"));
                return;
            }
            string b = morceaux[1];
            SortedDictionary<long, List<ImageGardee>> images = _Images[b];
            long objet = 0, image = 0;
            if (morceaux.Length > 2 && !long.TryParse(morceaux[2], out objet) || morceaux.Length > 3 && !long.TryParse(morceaux[3], out image))
            {
                Erreur(ctx, 400, 61, "Identifiant invalide");
                return;
            }
            List<ImageGardee> liste = null;
            if (morceaux.Length > 2) images.TryGetValue(objet, out liste);
            ImageGardee gardee = liste != null && morceaux.Length > 3 ? liste.FirstOrDefault(i => i.Id == image) : null;
            switch (methode)
            {
                case "GET":
                case "HEAD":
                    if (morceaux.Length == 2)
                    {
                        if (methode == "HEAD") { Repondre(ctx, 200, "text/xml; charset=utf-8", null); return; }
                        Xml(ctx, 200, new XElement("images", images.Where(kv => kv.Value.Count > 0).Select(kv =>
                            new XElement("image", new XAttribute("id", kv.Key), new XAttribute(Xlink + "href", AdresseApi + "images/" + b + "/" + kv.Key)))));
                        return;
                    }
                    if (liste == null || liste.Count == 0 || morceaux.Length > 3 && gardee == null)
                    {
                        Erreur(ctx, 404, 66, string.Format("Aucune image {0} pour {1} n°{2}", morceaux.Length > 3 ? "n°" + image : "", b, objet));
                        return;
                    }
                    if (methode == "HEAD") { Repondre(ctx, 200, "image/jpeg", null); return; }
                    if (b == "products" && morceaux.Length == 3)
                        Xml(ctx, 200, new XElement("image", new XAttribute("id", objet), liste.Select(i =>
                            new XElement("declination", new XAttribute("id", i.Id), new XAttribute(Xlink + "href", AdresseApi + "images/products/" + objet + "/" + i.Id)))));
                    else Repondre(ctx, 200, "image/jpeg", (gardee ?? liste[0]).Octets);
                    return;
                case "POST":
                    {
                        if (morceaux.Length != 3) { Erreur(ctx, 400, 62, "POST se fait sur images/" + b + "/<id>/"); return; }
                        if (!_Donnees[b].ContainsKey(objet)) { Erreur(ctx, 404, 63, string.Format("{0} n°{1} n'existe pas", b, objet)); return; }
                        // The bytes are kept as sent, whatever they hold, and are always served
                        // back as image/jpeg. PrestaShop checks that an upload is a real image,
                        // refuses other files, and builds its resized copies from it.
                        byte[] octets = Multipart(ctx);
                        if (octets == null || octets.Length == 0) { Erreur(ctx, 400, 64, "Aucune image reçue (partie « image » d'un multipart/form-data)"); return; }
                        if (b == "products")
                        {
                            if (liste == null) images[objet] = liste = new List<ImageGardee>();
                            ImageGardee nouvelle = new ImageGardee { Id = ++_DerniereImage, Octets = octets };
                            liste.Add(nouvelle);
                            XElement produit = _Donnees["products"][objet];
                            bool couverture = Numero(Champ(produit, "id_default_image")) == 0;
                            if (couverture) { produit.SetElementValue("id_default_image", nouvelle.Id); Ecrire("products"); }
                            EcrireImages(b, objet);
                            Xml(ctx, 200, new XElement("image", new XElement("id", nouvelle.Id), new XElement("id_product", objet),
                                new XElement("position", liste.Count), new XElement("cover", couverture ? 1 : 0)));
                        }
                        else
                        {
                            images[objet] = new List<ImageGardee> { new ImageGardee { Id = objet, Octets = octets } };
                            EcrireImages(b, objet);
                            Xml(ctx, 200, new XElement("image", new XElement("id", objet)));
                        }
                        return;
                    }
                case "DELETE":
                    if (liste == null || morceaux.Length > 3 && gardee == null || morceaux.Length < 3 || b == "products" && morceaux.Length != 4)
                    {
                        Erreur(ctx, 404, 66, "Image introuvable");
                        return;
                    }
                    if (gardee != null) liste.Remove(gardee); else liste.Clear();
                    if (liste.Count == 0) images.Remove(objet);
                    if (b == "products")
                    {
                        XElement produit;
                        if (_Donnees["products"].TryGetValue(objet, out produit) && Numero(Champ(produit, "id_default_image")) == image)
                        {
                            produit.SetElementValue("id_default_image", liste.Count > 0 ? liste[0].Id : 0);
                            Ecrire("products");
                        }
                    }
                    EcrireImages(b, objet);
                    Xml(ctx, 200, null);
                    return;
                default:
                    Erreur(ctx, 405, 25, "Method " + methode + " is not valid");
                    return;
            }
        }

        /// <summary>Le contenu de la partie « image » du corps multipart/form-data (lignes finies par CRLF ou LF).</summary>
        static byte[] Multipart(HttpListenerContext ctx)
        {
            string type = ctx.Request.ContentType ?? "";
            int i = type.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;
            string frontiere = "--" + type.Substring(i + 9).Trim().Trim('"');
            byte[] corps = Corps(ctx);
            byte[] f = Encoding.ASCII.GetBytes(frontiere);
            List<int> positions = new List<int>();
            for (int k = 0; k + f.Length <= corps.Length; k++)
            {
                int j = 0;
                while (j < f.Length && corps[k + j] == f[j]) j++;
                if (j == f.Length) { positions.Add(k); k += f.Length - 1; }
            }
            for (int n = 0; n + 1 < positions.Count; n++)
            {
                int debut = positions[n] + f.Length, fin = positions[n + 1];
                // en-têtes de la partie, jusqu'à la ligne vide
                int finEntetes = -1, corpsDebut = -1;
                for (int k = debut; k < fin - 1; k++)
                {
                    if (corps[k] == '\n' && corps[k + 1] == '\n') { finEntetes = k; corpsDebut = k + 2; break; }
                    if (k < fin - 3 && corps[k] == '\r' && corps[k + 1] == '\n' && corps[k + 2] == '\r' && corps[k + 3] == '\n') { finEntetes = k; corpsDebut = k + 4; break; }
                }
                if (finEntetes < 0) continue;
                string entetes = Encoding.UTF8.GetString(corps, debut, finEntetes - debut);
                if (entetes.IndexOf("name=\"image\"", StringComparison.OrdinalIgnoreCase) < 0) continue;
                int corpsFin = fin;
                if (corpsFin > corpsDebut && corps[corpsFin - 1] == '\n') corpsFin--;
                if (corpsFin > corpsDebut && corps[corpsFin - 1] == '\r') corpsFin--;
                byte[] donnees = new byte[corpsFin - corpsDebut];
                Array.Copy(corps, corpsDebut, donnees, 0, donnees.Length);
                return donnees;
            }
            return null;
        }

        void Xml(HttpListenerContext ctx, int statut, XElement contenu)
        {
            XElement racine = new XElement("prestashop", new XAttribute(XNamespace.Xmlns + "xlink", Xlink.NamespaceName));
            if (contenu != null) racine.Add(contenu);
            XmlWriterSettings reglages = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlWriter w = XmlWriter.Create(ms, reglages)) new XDocument(new XDeclaration("1.0", "UTF-8", null), racine).Save(w);
                Repondre(ctx, statut, "text/xml; charset=utf-8", ctx.Request.HttpMethod == "HEAD" ? null : ms.ToArray());
            }
        }

        void Erreur(HttpListenerContext ctx, int statut, int code, string message)
        {
            Xml(ctx, statut, new XElement("errors", new XElement("error", new XElement("code", new XCData(code.ToString(CultureInfo.InvariantCulture))), new XElement("message", new XCData(message)))));
        }

        static void Repondre(HttpListenerContext ctx, int statut, string type, byte[] octets)
        {
            ctx.Response.StatusCode = statut;
            ctx.Response.ContentType = type;
            if (octets != null)
            {
                ctx.Response.ContentLength64 = octets.Length;
                ctx.Response.OutputStream.Write(octets, 0, octets.Length);
            }
            ctx.Response.Close();
        }

        #endregion

        #region Module PrestashopPolarisLink

        void RelireLinkApi()
        {
            string d = Path.Combine(_Dossier, "linkapi");
            if (!Directory.Exists(d)) return;
            foreach (string f in Directory.GetFiles(d, "photo-*.etag"))
                _EtagsLink[long.Parse(Path.GetFileNameWithoutExtension(f).Substring(6), CultureInfo.InvariantCulture)] = File.ReadAllText(f).Trim();
            foreach (string f in Directory.GetFiles(d, "import-*.xml"))
                _DernierImport = Math.Max(_DernierImport, int.Parse(Path.GetFileNameWithoutExtension(f).Substring(7), CultureInfo.InvariantCulture));
        }

        void Json(HttpListenerContext ctx, int statut, object valeur)
        {
            Repondre(ctx, statut, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(valeur)));
        }

        void LinkApi(HttpListenerContext ctx, Dictionary<string, string> p)
        {
            if (!ModuleLinkApi)
            {
                Repondre(ctx, 404, "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<html><body>Module introuvable</body></html>"));
                return;
            }
            string identite = Identifiant(ctx, true);
            string[] ui = identite == null ? null : identite.Split(new[] { '\n' }, 2);
            if (ui == null || ui[0] != "linkapi" || !_Cles.ContainsKey(ui[1]))
            {
                ctx.Response.AddHeader("WWW-Authenticate", "Basic realm=\"PrestashopPolarisLink\"");
                Json(ctx, 401, new Dictionary<string, object> { { "error", 401 }, { "msg", "identification refusée (utilisateur linkapi, mot de passe : la clé d'API)" } });
                return;
            }
            lock (_Requetes) _Requetes.Add(ctx.Request.HttpMethod + " " + ctx.Request.RawUrl);
            string controleur;
            p.TryGetValue("controller", out controleur);
            string methode = ctx.Request.HttpMethod.ToUpperInvariant();
            byte[] corps = methode == "PUT" || methode == "POST" ? Corps(ctx) : new byte[0];
            if (corps.Length > 4000000) { Json(ctx, 413, new Dictionary<string, object> { { "error", 5 }, { "msg", "envoi trop gros (max_upload 4000000)" } }); return; }
            if ((controleur == "photoInfo" || controleur == "enqueue") && (ctx.Request.ContentType ?? "").StartsWith("application/gzip"))
            {
                try
                {
                    using (GZipStream g = new GZipStream(new MemoryStream(corps), CompressionMode.Decompress))
                    using (MemoryStream ms = new MemoryStream()) { g.CopyTo(ms); corps = ms.ToArray(); }
                }
                catch (InvalidDataException) { Json(ctx, 400, new Dictionary<string, object> { { "error", 4 }, { "msg", "données gzip illisibles" } }); return; }
            }
            lock (_Sync)
            {
                string d = Path.Combine(_Dossier, "linkapi");
                Directory.CreateDirectory(d);
                switch (controleur)
                {
                    case "api_version":
                        Json(ctx, 200, new Dictionary<string, object> { { "api_enabled", true }, { "api_supportzip", true }, { "version", "1.2" }, { "max_upload", 4000000 } });
                        return;
                    case "photoInfo":
                        {
                            List<Dictionary<string, object>> reponse = new List<Dictionary<string, object>>();
                            foreach (string morceau in Encoding.UTF8.GetString(corps).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                long no = Numero(morceau);
                                string etag;
                                if (no != 0 && _EtagsLink.TryGetValue(no, out etag)) reponse.Add(new Dictionary<string, object> { { "id_polaris", no }, { "etag", etag } });
                            }
                            Json(ctx, 200, reponse);
                            return;
                        }
                    case "storePhoto":
                        {
                            string id, etag;
                            p.TryGetValue("id", out id);
                            p.TryGetValue("etag", out etag);
                            long no = Numero(id);
                            if (no == 0 || string.IsNullOrEmpty(etag) || corps.Length == 0)
                            {
                                Json(ctx, 400, new Dictionary<string, object> { { "error", 3 }, { "msg", "storePhoto attend id, etag et la photo" } });
                                return;
                            }
                            File.WriteAllBytes(Path.Combine(d, "photo-" + no + ".jpg"), corps);
                            File.WriteAllText(Path.Combine(d, "photo-" + no + ".etag"), etag);
                            _EtagsLink[no] = etag;
                            Json(ctx, 200, new Dictionary<string, object> { { "error", 0 }, { "msg", "photo " + no + " enregistrée" } });
                            return;
                        }
                    case "enqueue":
                        {
                            XDocument import;
                            try { import = XDocument.Parse(new UTF8Encoding(false).GetString(corps).TrimStart('\uFEFF')); }
                            catch (XmlException ex) { Json(ctx, 400, new Dictionary<string, object> { { "error", 2 }, { "msg", "XML invalide : " + ex.Message } }); return; }
                            if (import.Root.Name != "import") { Json(ctx, 400, new Dictionary<string, object> { { "error", 2 }, { "msg", "<import> attendu" } }); return; }
                            int n = ++_DernierImport;
                            import.Save(Path.Combine(d, "import-" + n + ".xml"));
                            Json(ctx, 200, new Dictionary<string, object> { { "error", 0 }, { "id", n },
                                { "msg", string.Format("import n°{0} en file : {1} élément(s)", n, import.Root.Elements().Count()) } });
                            return;
                        }
                    default:
                        Json(ctx, 404, new Dictionary<string, object> { { "error", 1 }, { "msg", "contrôleur inconnu : " + controleur } });
                        return;
                }
            }
        }

        #endregion

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 7470;
            string dossier = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "ralrifen-prestashop");
            using (ServeurPrestaShop serveur = new ServeurPrestaShop(port, dossier, args.Length > 3 ? args[3] : "1.6.1.24"))
            {
                if (args.Length > 2 && !serveur._Cles.ContainsKey(args[2])) serveur.AjouterCle(args[2]);
                Console.WriteLine("boutique PrestaShop de remplacement sur {0} (service web {1}, version {2}), données dans {3}, {4} clé(s)",
                    serveur.Adresse, serveur.AdresseApi, serveur.Version, dossier, serveur._Cles.Count);
                if (Console.ReadLine() == null)
                    Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
