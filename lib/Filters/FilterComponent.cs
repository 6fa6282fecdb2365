using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using LoadResources;
using logger;
using RepCommon;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace Filters
{
    /// <summary>
    /// Un filtre choisi par l'utilisateur (magasins, articles, modèles, variantes, catégories, marques, collections, fournisseurs,
    /// clients…), enregistré en XML (XMLFilter) et traduit en condition SQL (SQLFilter) pour une requête donnée (FilterQuery).
    ///
    /// XML : un critère par filtre ; chaque critère nomme ce qu'il filtre et liste des numéros internes à garder (Inclure) ou à écarter
    /// (Exclure) ; ExclureTout="true" écarte tout ce qui n'est pas inclus (ExcludeAll puis Include) :
    /// <code>
    /// &lt;Filtre&gt;
    ///   &lt;Critere Nom="Magasin" ExclureTout="true"&gt;&lt;Inclure&gt;16385&lt;/Inclure&gt;&lt;/Critere&gt;
    ///   &lt;Critere Nom="Categorie1"&gt;&lt;Exclure&gt;32769&lt;/Exclure&gt;&lt;/Critere&gt;
    /// &lt;/Filtre&gt;
    /// </code>
    /// Un critère de nom X porte sur la colonne no_x (Magasin → no_magasin, Modele → no_modele, Categorie1 → no_categorie1,
    /// collection → no_collection, marque → no_marque, Fournisseur → no_fournisseur, Article → no_article, Critmod → no_critmod,
    /// MagasinD → no_magasind…). Une chaîne vide est un filtre sans critère.
    ///
    /// SQL : FilterQuery reçoit la requête (ou sa clause FROM) à laquelle la condition sera ajoutée ; les tables et vues de sa clause FROM
    /// de premier niveau (hors sous-requêtes) et leurs alias y sont relevés. Chaque critère devient une condition sur l'alias de la
    /// table dont la colonne est la clé (la table magasin pour Magasin), sinon de la première table de la requête qui a la colonne :
    /// « mag.no_magasin IN(16385) AND mod.no_categorie1 NOT IN(32769) » ; « FALSE » pour un critère qui écarte tout sans rien inclure.
    /// Un critère qu'aucune table de la requête ne porte n'y filtre rien (le filtre d'un inventaire restreint la liste des magasins
    /// par son critère Magasin, celle des articles par tous). SQLFilter est "" sans condition ; il se calcule à la lecture, d'après le
    /// dernier FilterQuery et le XMLFilter du moment, dans n'importe quel ordre.
    /// </summary>
    public partial class FilterComponent
    {
        /// <summary>Un critère du filtre.</summary>
        class Critere
        {
            public string Nom;
            public bool ExclureTout;
            public readonly List<long> Inclure = new List<long>();
            public readonly List<long> Exclure = new List<long>();

            /// <summary>
            /// Example: "Categorie1" gives "no_categorie1" and "A.b" gives "no_a_b".
            /// </summary>
            public string Colonne { get { return "no_" + Nom.ToLowerInvariant().Replace('.', '_'); } }
        }

        /// <summary>Une table (ou vue) de la clause FROM et son alias.</summary>
        class Relation
        {
            public string Table;
            public string Alias;
        }

        static readonly HashSet<string> MotsCles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "on", "using", "where", "left", "right", "inner", "outer", "full", "cross", "natural", "join", "group", "order", "having",
            "limit", "offset", "union", "except", "intersect", "window", "for", "lateral", "as", "select", "from", "and", "or", "not",
            "fetch", "returning", "tablesample", "only",
        };

        readonly ISqlConnectionsPool _Pool;
        readonly List<Critere> _Criteres = new List<Critere>();
        readonly Dictionary<string, HashSet<string>> _Colonnes = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        List<Relation> _Relations = new List<Relation>();

        /// <param name="Pool">la base dont les tables sont filtrées (leurs colonnes y sont lues).</param>
        /// <param name="ParamsValues">les paramètres du profil pour qui le filtre est fait (le SQL produit n'en dépend pas).</param>
        /// <param name="XMLFilter">le filtre de départ ("" : aucun critère).</param>
        protected FilterComponent(ISqlConnectionsPool Pool, IParamsValues ParamsValues, string XMLFilter)
        {
            _Pool = Pool;
            // Assigning through the property makes the starting XML go through the same reading
            // and checks.
            this.XMLFilter = XMLFilter;
        }

        /// <summary>Le filtre en XML ; lu à l'affectation (un XML illisible ou un numéro qui n'en est pas est une erreur).</summary>
        public string XMLFilter
        {
            get { return Ecrire(); }
            set { Lire(value); }
        }

        void Lire(string Xml)
        {
            // Criteria are built in a local list and replace _Criteres only at the end, so an XML
            // that fails to read leaves the previous filter in place.
            List<Critere> Criteres = new List<Critere>();
            if (!string.IsNullOrWhiteSpace(Xml))
            {
                XmlDocument Doc = new XmlDocument();
                try
                {
                    Doc.LoadXml(Xml);
                }
                catch (XmlException ex)
                {
                    throw new UEG_Exception(ex, (int)ErrorType.UserBAD, LoadPack.StringFormat("Filtre illisible : {0}", ex.Message));
                }
                if (Doc.DocumentElement == null || Doc.DocumentElement.Name != "Filtre")
                    throw new UEG_Exception((int)ErrorType.UserBAD, LoadPack.StringFormat("Filtre illisible : l'élément racine doit être Filtre, pas {0}", Doc.DocumentElement == null ? "" : Doc.DocumentElement.Name));
                foreach (XmlElement E in Doc.DocumentElement.GetElementsByTagName("Critere"))
                {
                    string Nom = E.GetAttribute("Nom").Trim();
                    // The name becomes part of a SQL column name (no_ + name), so only letters,
                    // digits, underscores and dots are accepted.
                    if (!Regex.IsMatch(Nom, @"^[A-Za-z_][A-Za-z0-9_.]*$"))
                        throw new UEG_Exception((int)ErrorType.UserBAD, LoadPack.StringFormat("Filtre illisible : critère « {0} »", Nom));
                    // Criteria with the same name, in any case, merge into one. ExclureTout stays
                    // set once any of them sets it, and the lists take the union.
                    Critere C = Criteres.Find(c => string.Equals(c.Nom, Nom, StringComparison.OrdinalIgnoreCase));
                    if (C == null) Criteres.Add(C = new Critere { Nom = Nom });
                    // Any value other than "true", in any case, leaves ExclureTout unchanged.
                    C.ExclureTout |= string.Equals(E.GetAttribute("ExclureTout"), "true", StringComparison.OrdinalIgnoreCase);
                    foreach (XmlNode N in E.ChildNodes)
                    {
                        // Text, whitespace and comment nodes inside a criterion are ignored.
                        if (!(N is XmlElement)) continue;
                        if (N.Name != "Inclure" && N.Name != "Exclure")
                            throw new UEG_Exception((int)ErrorType.UserBAD, LoadPack.StringFormat("Filtre illisible : élément {0} du critère {1}", N.Name, Nom));
                        long Valeur;
                        if (!long.TryParse(N.InnerText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out Valeur))
                            throw new UEG_Exception((int)ErrorType.UserBAD, LoadPack.StringFormat("Filtre illisible : « {0} » n'est pas un numéro ({1})", N.InnerText, Nom));
                        List<long> Liste = N.Name == "Inclure" ? C.Inclure : C.Exclure;
                        if (!Liste.Contains(Valeur)) Liste.Add(Valeur);
                    }
                }
            }
            _Criteres.Clear();
            _Criteres.AddRange(Criteres);
        }

        string Ecrire()
        {
            // No criteria gives "", the same string that reads back as an empty filter. A
            // criterion with empty lists is still written with its name.
            if (_Criteres.Count == 0) return "";
            XmlDocument Doc = new XmlDocument();
            XmlElement Racine = Doc.CreateElement("Filtre");
            Doc.AppendChild(Racine);
            foreach (Critere C in _Criteres)
            {
                XmlElement E = Doc.CreateElement("Critere");
                E.SetAttribute("Nom", C.Nom);
                if (C.ExclureTout) E.SetAttribute("ExclureTout", "true");
                foreach (long V in C.Inclure) E.AppendChild(Doc.CreateElement("Inclure")).InnerText = V.ToString(CultureInfo.InvariantCulture);
                foreach (long V in C.Exclure) E.AppendChild(Doc.CreateElement("Exclure")).InnerText = V.ToString(CultureInfo.InvariantCulture);
                Racine.AppendChild(E);
            }
            return Doc.OuterXml;
        }

        Critere Trouver(string Nom)
        {
            Critere C = _Criteres.Find(c => string.Equals(c.Nom, Nom, StringComparison.OrdinalIgnoreCase));
            if (C == null)
            {
                if (!Regex.IsMatch(Nom ?? "", @"^[A-Za-z_][A-Za-z0-9_.]*$"))
                    throw new ArgumentException(LoadPack.StringFormat("Critère de filtre « {0} » invalide", Nom));
                _Criteres.Add(C = new Critere { Nom = Nom });
            }
            return C;
        }

        /// <summary>Le critère écarte tout : seuls les numéros inclus ensuite (Include) restent.</summary>
        public void ExcludeAll(string Critere)
        {
            Critere C = Trouver(Critere);
            // Numbers included or excluded earlier are cleared, so Include calls must come after
            // this one.
            C.ExclureTout = true;
            C.Inclure.Clear();
            C.Exclure.Clear();
        }

        /// <summary>Garde le numéro pour le critère (et ne l'écarte plus).</summary>
        public void Include(string Critere, string No)
        {
            long Valeur;
            if (!long.TryParse((No ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out Valeur))
                throw new ArgumentException(LoadPack.StringFormat("« {0} » n'est pas un numéro ({1})", No, Critere));
            Critere C = Trouver(Critere);
            // A number that is included is no longer excluded, so it is never in both lists.
            C.Exclure.Remove(Valeur);
            if (!C.Inclure.Contains(Valeur)) C.Inclure.Add(Valeur);
        }

        /// <summary>Relève les tables et alias de la clause FROM de premier niveau de la requête à laquelle le filtre s'ajoutera.</summary>
        public void FilterQuery(string Query)
        {
            // A null query counts as empty, which gives no relations and an empty SQLFilter.
            _Relations = Relations(Query ?? "");
        }

        /// <summary>La condition SQL du filtre pour la dernière requête donnée à FilterQuery, "" s'il n'y en a pas.</summary>
        public string SQLFilter
        {
            get
            {
                List<Critere> Actifs = _Criteres.Where(c => c.ExclureTout || c.Inclure.Count > 0 || c.Exclure.Count > 0).ToList();
                // With no active criterion or no table, the result is "" and the database is not
                // read.
                if (Actifs.Count == 0 || _Relations.Count == 0) return "";
                LireColonnes(_Relations.Select(r => r.Table));
                List<string> Conditions = new List<string>();
                foreach (Critere C in Actifs)
                {
                    string Colonne = C.Colonne;
                    // The table whose own name gives the key column comes first, so Magasin uses
                    // magasin's alias even when a joined table also has no_magasin. Otherwise the
                    // first table in FROM order that has the column is used.
                    Relation R = _Relations.Find(r => "no_" + r.Table.ToLowerInvariant() == Colonne && Colonnes(r.Table).Contains(Colonne))
                                 ?? _Relations.Find(r => Colonnes(r.Table).Contains(Colonne));
                    // A criterion whose column no table of the query has adds no condition.
                    if (R == null) continue;
                    string Champ = R.Alias + "." + Colonne;
                    // Included numbers take precedence over ExclureTout. FALSE is emitted only
                    // when everything is excluded and nothing is included. Excluded numbers add
                    // their own NOT IN either way.
                    if (C.Inclure.Count > 0) Conditions.Add(Champ + " IN(" + StringSQL.GenerationIN(C.Inclure) + ")");
                    else if (C.ExclureTout) Conditions.Add("FALSE");
                    if (C.Exclure.Count > 0) Conditions.Add(Champ + " NOT IN(" + StringSQL.GenerationIN(C.Exclure) + ")");
                }
                return string.Join(" AND ", Conditions);
            }
        }

        HashSet<string> Colonnes(string Table)
        {
            HashSet<string> Result;
            // An unknown table gives an empty set, so no column matches on it.
            return _Colonnes.TryGetValue(Table, out Result) ? Result : new HashSet<string>();
        }

        /// <summary>Lit dans information_schema les colonnes des tables et vues pas encore connues.</summary>
        void LireColonnes(IEnumerable<string> Tables)
        {
            List<string> Inconnues = Tables.Where(t => !_Colonnes.ContainsKey(t)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (Inconnues.Count == 0) return;
            // Tables are registered before the read, with empty sets, so a name with no columns in
            // the schema is not queried again. On failure they are removed below so that the next
            // SQLFilter retries.
            foreach (string T in Inconnues) _Colonnes[T] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            SQLDirectReader Lecteur = new SQLDirectReader(_Pool, string.Format("SELECT table_name, column_name FROM information_schema.columns WHERE table_schema = current_schema() AND lower(table_name) IN({0})",
                StringSQL.GenerationINCote(Inconnues.Select(t => t.ToLowerInvariant()))));
            Lecteur.DatasTraitment += (Reader, Resultat) =>
            {
                while (Resultat.DataReader.Read())
                {
                    // Maps the name returned by information_schema back to the spelling used in
                    // the query, which is the key of _Colonnes.
                    string Table = Inconnues.Find(t => string.Equals(t, Resultat.DataReader.GetString(0), StringComparison.OrdinalIgnoreCase));
                    if (Table != null) _Colonnes[Table].Add(Resultat.DataReader.GetString(1));
                }
            };
            try
            {
                Lecteur.Execute(new ProgressTraitment());
            }
            catch
            {
                foreach (string T in Inconnues) _Colonnes.Remove(T);
                throw;
            }
        }

        /// <summary>Les tables (et alias) des clauses FROM / JOIN de premier niveau de la requête, dans l'ordre.</summary>
        static List<Relation> Relations(string Query)
        {
            List<string> Jetons = new List<string>();
            List<int> Niveaux = new List<int>();
            int Niveau = 0;
            // Les textes entre apostrophes et les commentaires ne comptent pas ; les parenthèses donnent le niveau.
            foreach (Match M in Regex.Matches(Query, @"'(?:[^']|'')*'|--[^\n]*|/\*.*?\*/|""[^""]*""|[A-Za-z_][A-Za-z0-9_$.]*|\(|\)|,|;", RegexOptions.Singleline))
            {
                string J = M.Value;
                // String literals and comments are dropped. Quoted identifiers are kept as tokens.
                if (J.StartsWith("'") || J.StartsWith("--") || J.StartsWith("/*")) continue;
                // A closing parenthesis takes the level of the text around it, and an opening one
                // gets that level before the count goes up. The parentheses of a subquery
                // therefore stay at the outer level while everything between them is one level
                // deeper.
                if (J == ")") Niveau--;
                Jetons.Add(J);
                Niveaux.Add(Niveau);
                if (J == "(") Niveau++;
            }
            List<Relation> Result = new List<Relation>();
            for (int i = 0; i < Jetons.Count; i++)
            {
                if (Niveaux[i] != 0) continue;
                string J = Jetons[i].ToLowerInvariant();
                if (J != "from" && J != "join") continue;
                int k = i + 1;
                while (true)
                {
                    if (k < Jetons.Count && Jetons[k].Equals("only", StringComparison.OrdinalIgnoreCase)) k++;
                    // The list stops at a subquery, a keyword, or a token that is not an
                    // identifier, such as a comma or a semicolon.
                    if (k >= Jetons.Count || Jetons[k] == "(" || MotsCles.Contains(Jetons[k]) || !Regex.IsMatch(Jetons[k], @"^[A-Za-z_""]")) break;
                    string Table = Jetons[k].Trim('"');
                    // The schema prefix is dropped, so "public.magasin" gives table magasin, which
                    // matches the current_schema() lookup.
                    if (Table.Contains(".")) Table = Table.Substring(Table.LastIndexOf('.') + 1);
                    string Alias = Table;
                    k++;
                    if (k < Jetons.Count && Jetons[k].Equals("as", StringComparison.OrdinalIgnoreCase)) k++;
                    // A following identifier at level 0 that is not a keyword is the alias. "FROM
                    // magasin mag" gives alias mag, and "FROM magasin WHERE" keeps magasin as its
                    // own alias.
                    if (k < Jetons.Count && Niveaux[k] == 0 && !MotsCles.Contains(Jetons[k]) && Regex.IsMatch(Jetons[k], @"^[A-Za-z_""][A-Za-z0-9_""]*$"))
                    {
                        Alias = Jetons[k].Trim('"');
                        k++;
                    }
                    Result.Add(new Relation { Table = Table, Alias = Alias });
                    // Only FROM takes a comma-separated list of tables. After JOIN a single table
                    // is read.
                    if (J == "from" && k < Jetons.Count && Jetons[k] == ",") { k++; continue; }
                    break;
                }
            }
            return Result;
        }
    }

    /// <summary>Le filtre d'un utilisateur (ContexteMetier.CreateFilter), sur la base et avec les paramètres de son profil.</summary>
    public class UserFilterComponent : FilterComponent
    {
        public UserFilterComponent(ISqlConnectionsPool Pool, IParamsValues ParamsValues, string XMLFilter) : base(Pool, ParamsValues, XMLFilter) { }
    }
}
