/*
 * Reads database rows into plain objects by pairing two halves that must agree on an alias.
 * GetSqlFields writes each column as alias_column, and CreateFromDataReader reads those same names
 * back through Lecture.Str and Lecture.Int. The CreateFromNo methods build the query from
 * GetSqlFields and pass each number through Lecture.No first. Lecture.Premier then runs it and
 * keeps the first object. Readers that nest others (an address holds a country, a shop holds a
 * country and a currency) pass one optional InfosReaderAntiDoubleInstance down, so a number seen
 * twice in one read yields one shared object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RepCommon;
using RepGestionSQL;
using TemplateObjet;

// Les lecteurs d'informations de la vente à distance (bibliothèque du fournisseur absente du premier commit, utilisée par les
// seules commandes internet de la partie 008) : des vues en lecture seule d'une adresse, d'un pays, d'un client, d'un profil,
// d'un transporteur, d'un produit, d'une taille, d'un magasin. Chacune a son Empty (tout à ""), ses champs SQL préfixés par
// l'alias (GetSqlFields), sa lecture depuis une ligne (CreateFromDataReader) et sa lecture par numéro (CreateFromNo).
namespace InfosReaders
{
    /// <summary>Outils de lecture communs aux lecteurs.</summary>
    internal static class Lecture
    {
        /// <summary>Le texte de la colonne alias_champ ("" pour NULL ou une colonne absente).</summary>
        internal static string Str(IDataReader dr, string alias, string champ)
        {
            int i;
            // Only IndexOutOfRangeException, which GetOrdinal throws for an unknown name, is
            // caught. Any other provider error still propagates.
            try { i = dr.GetOrdinal(alias + "_" + champ); }
            catch (IndexOutOfRangeException) { return ""; }
            if (dr.IsDBNull(i)) return "";
            object v = dr.GetValue(i);
            // Numbers and dates are formatted with the invariant culture, so a decimal 12.5 reads
            // "12.5" on any server locale. They are not trimmed. Other values go through the next
            // line, which trims padding such as that of fixed-width char columns.
            if (v is IFormattable) return ((IFormattable)v).ToString(null, CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
        }

        /// <summary>
        /// Unlike Str, an absent column is not caught here and GetOrdinal's exception propagates.
        /// NULL gives 0. Convert.ToInt32 also accepts numeric text ("12" → 12) and rounds
        /// fractional values to even (2.5 → 2).
        /// </summary>
        internal static int Int(IDataReader dr, string alias, string champ)
        {
            int i = dr.GetOrdinal(alias + "_" + champ);
            return dr.IsDBNull(i) ? 0 : Convert.ToInt32(dr.GetValue(i), CultureInfo.InvariantCulture);
        }

        /// <summary>Un numéro sûr pour une requête (les numéros internes sont des entiers).</summary>
        internal static string No(string no)
        {
            long n;
            // NumberStyles.Integer allows surrounding spaces and a sign, so " 42 " becomes "42"
            // and "+7" becomes "7". Null, "" or "abc" become the SQL literal NULL, and "col =
            // NULL" matches no row, so the lookup returns null or Empty instead of failing.
            return long.TryParse(no, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n.ToString(CultureInfo.InvariantCulture) : "NULL";
        }

        /// <summary>Exécute la requête et rend le premier objet lu par lire, ou null.</summary>
        internal static T Premier<T>(ProgressTraitment Traitment, ISqlConnectionsPool Pool, string Sql, Func<IDataReader, T> lire) where T : class
        {
            // Every row is read and only the first is kept. The query is not limited, so callers
            // rely on a key in their WHERE, or on an ORDER BY, to make "first" meaningful.
            List<T> liste = Tous(Traitment, Pool, Sql, lire);
            return liste.Count > 0 ? liste[0] : null;
        }

        internal static List<T> Tous<T>(ProgressTraitment Traitment, ISqlConnectionsPool Pool, string Sql, Func<IDataReader, T> lire)
        {
            List<T> liste = new List<T>();
            SQLDirectReader reader = new SQLDirectReader(Pool, Sql);
            // The handler must be attached before Execute, because rows are only collected inside
            // this callback. If it never fires, an empty list is returned.
            reader.DatasTraitment += delegate (SQLDirectReader r, SQLReaderResult res)
            {
                while (res.DataReader.Read())
                {
                    // The reader's cancellation is checked before each row is built, so a long
                    // read can stop between rows.
                    r.CancelCheck();
                    liste.Add(lire(res.DataReader));
                }
            };
            reader.Execute(Traitment);
            return liste;
        }
    }

    /// <summary>
    /// Partage, le temps d'une lecture, les objets identiques (même type, même numéro) lus sur plusieurs lignes : une commande
    /// dont l'adresse de livraison est aussi celle de facturation n'en porte qu'une instance.
    /// </summary>
    public class InfosReaderAntiDoubleInstance
    {
        /// <summary>
        /// Keys combine the type name and the number (for example "InfosPays#33"), so a country and
        /// an address sharing number 33 never collide.
        /// </summary>
        private readonly Dictionary<string, object> _Instances = new Dictionary<string, object>();

        public InfosReaderAntiDoubleInstance()
        {
        }

        /// <summary>
        /// The first object registered for a key wins. A later read with the same type and number
        /// gets the earlier instance, and its own freshly read fields are dropped even if they
        /// differ. An empty number bypasses sharing, so the blank objects produced by unmatched
        /// LEFT JOINs stay separate. Example: a delivery and a billing address both numbered 12
        /// resolve to one object.
        /// </summary>
        internal T Unique<T>(string No, T Lu) where T : class
        {
            if (No == null || No == "") return Lu;
            string cle = typeof(T).Name + "#" + No;
            object existant;
            if (_Instances.TryGetValue(cle, out existant)) return (T)existant;
            _Instances.Add(cle, Lu);
            return Lu;
        }
    }

    /// <summary>Un pays (pays) : numéro, nom, code ISO 3166 à deux lettres.</summary>
    public class InfosPays
    {
        public string NoPays = "";
        public string Nom = "";
        public string CodeISO = "";

        /// <summary>
        /// Each access builds a new instance, so a caller that fills in an Empty result never
        /// alters another one.
        /// </summary>
        public static InfosPays Empty { get { return new InfosPays(); } }

        public static string GetSqlFields(string alias)
        {
            // The alias is both the table prefix and the column-name prefix ("p" gives p.pays AS
            // p_pays), which is what CreateFromDataReader looks up.
            return string.Format("{0}.no_pays AS {0}_no_pays, {0}.pays AS {0}_pays, {0}.codeiso AS {0}_codeiso", alias);
        }

        public static InfosPays CreateFromDataReader(string alias, IDataReader DataReader, InfosReaderAntiDoubleInstance adi = null)
        {
            InfosPays p = new InfosPays
            {
                NoPays = Lecture.Str(DataReader, alias, "no_pays"),
                Nom = Lecture.Str(DataReader, alias, "pays"),
                CodeISO = Lecture.Str(DataReader, alias, "codeiso"),
            };
            // Countries are shared by NoPays when an anti-double map is supplied.
            return adi == null ? p : adi.Unique(p.NoPays, p);
        }
    }

    /// <summary>Une adresse (adresses) avec son pays.</summary>
    public class InfosAdresse
    {
        public string NoAdresse = "";
        public string RaisonSociale = "";
        public string Adresse1 = "";
        public string Adresse2 = "";
        public string Adresse3 = "";
        public string CodePostal = "";
        public string Ville = "";
        public string Telephone = "";
        /// <summary>
        /// Defaults to a blank country, so an address never has a null Pays.
        /// </summary>
        public InfosPays Pays = InfosPays.Empty;

        public static InfosAdresse Empty { get { return new InfosAdresse(); } }

        public static string GetSqlFields(string alias, string pays_alias)
        {
            // The trailing ", " joins the address columns to the country columns. pays_alias must
            // name the joined pays table and be passed unchanged to CreateFromDataReader.
            return string.Format("{0}.no_adresses AS {0}_no_adresses, {0}.raisonsociale AS {0}_raisonsociale, {0}.adresse1 AS {0}_adresse1, " +
                "{0}.adresse2 AS {0}_adresse2, {0}.adresse3 AS {0}_adresse3, {0}.code_postal AS {0}_code_postal, {0}.ville AS {0}_ville, " +
                "{0}.tel1 AS {0}_tel1, ", alias) + InfosPays.GetSqlFields(pays_alias);
        }

        public static InfosAdresse CreateFromDataReader(string alias, string pays_alias, IDataReader DataReader, InfosReaderAntiDoubleInstance adi = null)
        {
            InfosAdresse a = new InfosAdresse
            {
                NoAdresse = Lecture.Str(DataReader, alias, "no_adresses"),
                RaisonSociale = Lecture.Str(DataReader, alias, "raisonsociale"),
                Adresse1 = Lecture.Str(DataReader, alias, "adresse1"),
                Adresse2 = Lecture.Str(DataReader, alias, "adresse2"),
                Adresse3 = Lecture.Str(DataReader, alias, "adresse3"),
                CodePostal = Lecture.Str(DataReader, alias, "code_postal"),
                Ville = Lecture.Str(DataReader, alias, "ville"),
                Telephone = Lecture.Str(DataReader, alias, "tel1"),
                Pays = InfosPays.CreateFromDataReader(pays_alias, DataReader, adi),
            };
            // The country was already registered in adi before this line, so it stays shared even
            // when this address turns out to be a duplicate.
            return adi == null ? a : adi.Unique(a.NoAdresse, a);
        }

        private static string Requete(string Condition)
        {
            // The LEFT JOIN keeps addresses that have no country, and their country then reads as
            // all "". The condition is appended verbatim after WHERE, so it may carry an ORDER BY,
            // as the member lookup does.
            return "SELECT " + GetSqlFields("a", "p") + " FROM adresses AS a LEFT JOIN pays AS p ON (p.no_pays = a.no_pays) WHERE " + Condition;
        }

        /// <summary>L'adresse de ce numéro, null si elle n'existe pas.</summary>
        public static InfosAdresse CreateFromNo(ProgressTraitment Traitment, ISqlConnectionsPool Pool, string No)
        {
            // No anti-double map is passed here, so each call returns its own objects.
            return Lecture.Premier(Traitment, Pool, Requete("a.no_adresses = " + Lecture.No(No)), dr => CreateFromDataReader("a", "p", dr));
        }

        /// <summary>
        /// La première adresse active du membre (ou de sa famille) qui porte ce libellé (sans tenir compte de la casse), null si aucune.
        /// </summary>
        public static InfosAdresse CreateFromFirstMembreLibelle(ProgressTraitment Traitment, ISqlConnectionsPool Pool, string No_Membre, string Libelle)
        {
            // The member number is sanitised once and used twice. It selects the member's own
            // addresses and the one address the member's family points to, while quarantined
            // addresses are skipped.
            string no = Lecture.No(No_Membre);
            // A null label is treated as "". It is lowercased and passed through
            // StringSQL.AddSlash before being quoted. ORDER BY no_adresses makes the
            // lowest-numbered match the one returned.
            return Lecture.Premier(Traitment, Pool, Requete(string.Format(
                "a.quarantaine = 0 AND lower(a.libelle) = '{1}' AND (a.no_membre = {0} OR a.no_adresses = (SELECT f.no_adresses FROM membre AS m " +
                "JOIN familleclient AS f ON (f.no_familleclient = m.no_familleclient) WHERE m.no_membre = {0})) ORDER BY a.no_adresses",
                no, StringSQL.AddSlash((Libelle ?? "").ToLower()))), dr => CreateFromDataReader("a", "p", dr));
        }
    }

    /// <summary>Un client (membre).</summary>
    public class InfosClient
    {
        public string NoMembre = "";
        /// <summary>Civilité saisie (membre.ident : m., mme, sa…).</summary>
        public string Titre = "";
        public string Nom = "";
        public string Prenom = "";
        public string Email = "";
        public string Tel1 = "";
        public string Tel2 = "";

        public static InfosClient Empty { get { return new InfosClient(); } }

        public static string GetSqlFields(string alias)
        {
            return string.Format("{0}.no_membre AS {0}_no_membre, {0}.ident AS {0}_ident, {0}.nom AS {0}_nom, {0}.prenom AS {0}_prenom, " +
                "{0}.mail AS {0}_mail, {0}.tel AS {0}_tel, {0}.tel2 AS {0}_tel2", alias);
        }

        public static InfosClient CreateFromDataReader(string alias, IDataReader DataReader)
        {
            // Clients are never shared through an anti-double map.
            return new InfosClient
            {
                NoMembre = Lecture.Str(DataReader, alias, "no_membre"),
                Titre = Lecture.Str(DataReader, alias, "ident"),
                Nom = Lecture.Str(DataReader, alias, "nom"),
                Prenom = Lecture.Str(DataReader, alias, "prenom"),
                Email = Lecture.Str(DataReader, alias, "mail"),
                Tel1 = Lecture.Str(DataReader, alias, "tel"),
                Tel2 = Lecture.Str(DataReader, alias, "tel2"),
            };
        }

        /// <summary>Le client de ce numéro, null s'il n'existe pas.</summary>
        public static InfosClient CreateFromNo(ProgressTraitment Traitment, ISqlConnectionsPool Pool, string No)
        {
            return Lecture.Premier(Traitment, Pool, "SELECT " + GetSqlFields("m") + " FROM membre AS m WHERE m.no_membre = " + Lecture.No(No),
                dr => CreateFromDataReader("m", dr));
        }
    }

    /// <summary>Un profil d'utilisateur (profil) : le préparateur ou l'expéditeur d'une commande.</summary>
    public class InfosProfil
    {
        public string NoProfil = "";
        public string Username = "";

        public static InfosProfil Empty { get { return new InfosProfil(); } }

        public static string GetSqlFields(string alias)
        {
            return string.Format("{0}.no_profil AS {0}_no_profil, {0}.nom AS {0}_nom", alias);
        }

        public static InfosProfil CreateFromDataReader(string alias, IDataReader DataReader)
        {
            return new InfosProfil { NoProfil = Lecture.Str(DataReader, alias, "no_profil"), Username = Lecture.Str(DataReader, alias, "nom") };
        }

        /// <summary>Le profil de ce numéro ; Empty s'il n'existe pas (une commande peut n'être affectée à personne).</summary>
        public static InfosProfil CreateFromNo(ProgressTraitment Traitment, ISqlConnectionsPool Pool, string No)
        {
            // Unlike the address and client lookups, this never returns null. A missing profile,
            // or an unparsable number turned into NULL, yields Empty with NoProfil "".
            return Lecture.Premier(Traitment, Pool, "SELECT " + GetSqlFields("pr") + " FROM profil AS pr WHERE pr.no_profil = " + Lecture.No(No),
                dr => CreateFromDataReader("pr", dr)) ?? Empty;
        }
    }

    /// <summary>Un transporteur d'un site (si_transporteur).</summary>
    public class InfosTransporteur
    {
        public string NoTransporteur = "";
        public string NoSite = "";
        public string Nom = "";
        /// <summary>La sous-famille des frais de port vendus (ligne de la vente d'expédition).</summary>
        public string NoSousFamille = "";
        /// <summary>
        /// Left at its default 0 (Connect) unless a carrier row is read.
        /// </summary>
        public sydaZo.Parametrage.TypeTransporteur TypeTransporteur;
        /// <summary>Les paramètres XML de son service web (TransportIntegrationParams), "" sans intégration.</summary>
        public string WebserviceParams = "";

        public static InfosTransporteur Empty { get { return new InfosTransporteur(); } }

        public static string GetSqlFields(string alias)
        {
            return string.Format("{0}.no_si_transporteur AS {0}_no_si_transporteur, {0}.no_si_site AS {0}_no_si_site, {0}.nom AS {0}_nom, " +
                "{0}.no_sous_famille AS {0}_no_sous_famille, {0}.typetransporteur AS {0}_typetransporteur, {0}.webserviceparams AS {0}_webserviceparams", alias);
        }

        public static InfosTransporteur CreateFromDataReader(string alias, IDataReader DataReader)
        {
            InfosTransporteur t = new InfosTransporteur
            {
                NoTransporteur = Lecture.Str(DataReader, alias, "no_si_transporteur"),
                NoSite = Lecture.Str(DataReader, alias, "no_si_site"),
                Nom = Lecture.Str(DataReader, alias, "nom"),
                NoSousFamille = Lecture.Str(DataReader, alias, "no_sous_famille"),
                WebserviceParams = Lecture.Str(DataReader, alias, "webserviceparams"),
            };
            // When the carrier number is empty (an unmatched join, or an absent column),
            // typetransporteur is not read at all, so the type keeps the default 0.
            if (t.NoTransporteur != "")
                t.TypeTransporteur = (sydaZo.Parametrage.TypeTransporteur)Lecture.Int(DataReader, alias, "typetransporteur");
            return t;
        }

        /// <summary>Le transporteur de ce numéro, null s'il n'existe pas.</summary>
        public static InfosTransporteur CreateFromNo(ProgressTraitment Traitment, ISqlConnectionsPool Pool, string No)
        {
            return Lecture.Premier(Traitment, Pool, "SELECT " + GetSqlFields("trp") + " FROM si_transporteur AS trp WHERE trp.no_si_transporteur = " + Lecture.No(No),
                dr => CreateFromDataReader("trp", dr));
        }

        /// <summary>Les transporteurs actifs qui livrent ces pays (ils y ont une grille de frais de port), par numéro.</summary>
        public static InfosTransporteur[] CreateForPays(ProgressTraitment Traitment, ISqlConnectionsPool Pool, string[] NosPays)
        {
            // Each number is sanitised separately, so {"33", "x"} gives "33,NULL" and the invalid
            // entry matches nothing. A null or empty array gives "" and returns an empty array
            // without querying.
            string nos = string.Join(",", (NosPays ?? new string[0]).Select(Lecture.No));
            if (nos == "") return new InfosTransporteur[0];
            // EXISTS lists a carrier once even when it has several grid rows for the given
            // countries. Results are ordered by carrier number.
            return Lecture.Tous(Traitment, Pool, "SELECT " + GetSqlFields("trp") + " FROM si_transporteur AS trp WHERE trp.quarantaine = 0 AND " +
                "EXISTS (SELECT 1 FROM si_grille_fports AS g WHERE g.no_si_transporteur = trp.no_si_transporteur AND g.no_pays IN (" + nos + ")) " +
                "ORDER BY trp.no_si_transporteur", dr => CreateFromDataReader("trp", dr)).ToArray();
        }
    }

    /// <summary>Un produit (déclinaison critmod de son modèle) tel qu'un site le publie.</summary>
    public class InfosProduit
    {
        public string NoCritmod = "";
        public string CodeModele = "";
        /// <summary>Le libellé publié : celui de la déclinaison sur le site, sinon du modèle sur le site, sinon le modèle et ses critères.</summary>
        public string LibelleInternet = "";
        /// <summary>Encombrement unitaire (frais de port par encombrement).</summary>
        public int Encombrement;

        public static InfosProduit Empty { get { return new InfosProduit(); } }

        public static string GetSqlFields(string critmod_alias, string modele_alias, string niv1_alias, string niv2_alias, string niv3_alias, string niv4_alias,
            string sicrit_alias, string simod_alias)
        {
            // Builds one piece per level: a space plus the label when the label is neither empty,
            // NULL nor 'par défaut', otherwise ''. Example: n1 "Rouge", n2 "par défaut", n3 NULL,
            // n4 "XL" gives " Rouge XL".
            string criteres = string.Join(" || ", new[] { niv1_alias, niv2_alias, niv3_alias, niv4_alias }.Select(n =>
                string.Format("COALESCE(' ' || NULLIF(NULLIF({0}.libelle, ''), 'par défaut'), '')", n)));
            // All columns, including those from other tables, are aliased under critmod_alias. The
            // label takes the first non-empty value among the site's variant label, the site's
            // model label, and the model label plus criteria. If the model label is NULL the last
            // option is NULL too, and Str turns it into "".
            return string.Format("{0}.no_critmod AS {0}_no_critmod, {1}.code_modele AS {0}_code_modele, COALESCE({1}.encombrement, 0) AS {0}_encombrement, " +
                "COALESCE(NULLIF({2}.libelle, ''), NULLIF({3}.libelle, ''), {1}.libelle || {4}) AS {0}_libelleinternet",
                critmod_alias, modele_alias, sicrit_alias, simod_alias, criteres);
        }

        /// <summary>
        /// Only critmod_alias is used for reading. The other aliases mirror GetSqlFields so that
        /// both are called with the same argument list.
        /// </summary>
        public static InfosProduit CreateFromDataReader(string critmod_alias, string modele_alias, string niv1_alias, string niv2_alias, string niv3_alias, string niv4_alias,
            string sicrit_alias, string simod_alias, IDataReader DataReader)
        {
            return new InfosProduit
            {
                NoCritmod = Lecture.Str(DataReader, critmod_alias, "no_critmod"),
                CodeModele = Lecture.Str(DataReader, critmod_alias, "code_modele"),
                LibelleInternet = Lecture.Str(DataReader, critmod_alias, "libelleinternet"),
                Encombrement = Lecture.Int(DataReader, critmod_alias, "encombrement"),
            };
        }

        /// <summary>Le produit de cette déclinaison, tel que ce site le publie ; null s'il n'existe pas.</summary>
        public static InfosProduit CreateFromNo(ProgressTraitment Traitment, ISqlConnectionsPool Pool, string NoSite, string NoCritmod)
        {
            // The site number is sanitised once and used in both site joins, so site-specific
            // labels come only from that site. All joins are LEFT, so a variant with no model or
            // level rows still returns a row.
            string site = Lecture.No(NoSite);
            return Lecture.Premier(Traitment, Pool, "SELECT " + GetSqlFields("c", "m", "n1", "n2", "n3", "n4", "sicrit", "simod") +
                " FROM critmod AS c LEFT JOIN modele AS m ON (m.no_modele = c.no_modele)" +
                " LEFT JOIN niveau1 AS n1 ON (n1.no_niveau1 = c.no_niveau1) LEFT JOIN niveau2 AS n2 ON (n2.no_niveau2 = c.no_niveau2)" +
                " LEFT JOIN niveau3 AS n3 ON (n3.no_niveau3 = c.no_niveau3) LEFT JOIN niveau4 AS n4 ON (n4.no_niveau4 = c.no_niveau4)" +
                " LEFT JOIN si_critmod AS sicrit ON (sicrit.no_critmod = c.no_critmod AND sicrit.no_si_site = " + site + ")" +
                " LEFT JOIN si_modele AS simod ON (simod.no_modele = c.no_modele AND simod.no_si_site = " + site + ")" +
                " WHERE c.no_critmod = " + Lecture.No(NoCritmod),
                dr => CreateFromDataReader("c", "m", "n1", "n2", "n3", "n4", "sicrit", "simod", dr));
        }
    }

    /// <summary>Une taille (libtaille).</summary>
    public class InfosTaille
    {
        public string NoLibTaille = "";
        public string Libelle = "";

        public static InfosTaille Empty { get { return new InfosTaille(); } }

        public static string GetSqlFields(string alias)
        {
            return string.Format("{0}.no_libtaille AS {0}_no_libtaille, {0}.libelle AS {0}_libelle", alias);
        }

        public static InfosTaille CreateFromDataReader(string alias, IDataReader DataReader)
        {
            return new InfosTaille { NoLibTaille = Lecture.Str(DataReader, alias, "no_libtaille"), Libelle = Lecture.Str(DataReader, alias, "libelle") };
        }

        /// <summary>La taille de ce numéro, null si elle n'existe pas.</summary>
        public static InfosTaille CreateFromNo(ProgressTraitment Traitment, ISqlConnectionsPool Pool, string No)
        {
            return Lecture.Premier(Traitment, Pool, "SELECT " + GetSqlFields("lt") + " FROM libtaille AS lt WHERE lt.no_libtaille = " + Lecture.No(No),
                dr => CreateFromDataReader("lt", dr));
        }
    }

    /// <summary>Une monnaie (monnaies) : son code international (ISO 4217, EUR…).</summary>
    public class InfosMonnaie
    {
        public string NoMonnaie = "";
        public string CodeInternationnal = "";
    }

    /// <summary>Un magasin (magasin) : le magasin d'un site ou d'une réservation.</summary>
    public class InfosMagasin
    {
        public string NoMagasin = "";
        public int CodeMagasin;
        public string Libelle = "";
        public string Email = "";
        public string Adresse1 = "";
        public string Adresse2 = "";
        public string Adresse3 = "";
        public string CodePostal = "";
        public string Ville = "";
        public string Telephone = "";
        /// <summary>Le pays du magasin, à défaut celui de sa société.</summary>
        public InfosPays Pays = InfosPays.Empty;
        /// <summary>
        /// Never null: the reader below always builds a currency, blank when the shop has none.
        /// </summary>
        public InfosMonnaie Monnaie = new InfosMonnaie();

        public static InfosMagasin Empty { get { return new InfosMagasin(); } }

        public static string GetSqlFields(string alias, string pays_alias, string monnaie_alias, string soc_alias, string pays_soc_alias)
        {
            // Format slots differ from the parameter order: {1} is monnaie_alias and {2} is
            // pays_alias. The currency columns take the currency alias, and the country columns
            // are written under pays_alias, so InfosPays reads them unchanged. COALESCE works per
            // column: a shop country with a NULL code takes the company country's code.
            return string.Format("{0}.no_magasin AS {0}_no_magasin, {0}.code_magasin AS {0}_code_magasin, {0}.nom AS {0}_nom, {0}.mail1 AS {0}_mail1, " +
                "{0}.adresse1 AS {0}_adresse1, {0}.adresse2 AS {0}_adresse2, {0}.adresse3 AS {0}_adresse3, {0}.code_postal AS {0}_code_postal, " +
                "{0}.ville AS {0}_ville, {0}.tel1 AS {0}_tel1, {1}.no_monnaies AS {1}_no_monnaies, {1}.codeiso AS {1}_codeiso, " +
                "COALESCE({2}.no_pays, {4}.no_pays) AS {2}_no_pays, COALESCE({2}.pays, {4}.pays) AS {2}_pays, COALESCE({2}.codeiso, {4}.codeiso) AS {2}_codeiso, " +
                "{3}.no_societe AS {3}_no_societe",
                alias, monnaie_alias, pays_alias, soc_alias, pays_soc_alias);
        }

        public static InfosMagasin CreateFromDataReader(string alias, string pays_alias, string monnaie_alias, string soc_alias, string pays_soc_alias,
            IDataReader DataReader, InfosReaderAntiDoubleInstance adi = null)
        {
            InfosMagasin m = new InfosMagasin
            {
                NoMagasin = Lecture.Str(DataReader, alias, "no_magasin"),
                CodeMagasin = Lecture.Int(DataReader, alias, "code_magasin"),
                Libelle = Lecture.Str(DataReader, alias, "nom"),
                Email = Lecture.Str(DataReader, alias, "mail1"),
                Adresse1 = Lecture.Str(DataReader, alias, "adresse1"),
                Adresse2 = Lecture.Str(DataReader, alias, "adresse2"),
                Adresse3 = Lecture.Str(DataReader, alias, "adresse3"),
                CodePostal = Lecture.Str(DataReader, alias, "code_postal"),
                Ville = Lecture.Str(DataReader, alias, "ville"),
                Telephone = Lecture.Str(DataReader, alias, "tel1"),
                Pays = InfosPays.CreateFromDataReader(pays_alias, DataReader, adi),
                Monnaie = new InfosMonnaie { NoMonnaie = Lecture.Str(DataReader, monnaie_alias, "no_monnaies"), CodeInternationnal = Lecture.Str(DataReader, monnaie_alias, "codeiso") },
            };
            // Shops are shared by NoMagasin, and their country goes through the same map first.
            return adi == null ? m : adi.Unique(m.NoMagasin, m);
        }

        /// <summary>Le magasin de ce numéro ; Empty s'il n'existe pas.</summary>
        public static InfosMagasin CreateFromNo(ProgressTraitment Traitment, ISqlConnectionsPool Pool, string No)
        {
            // Every join is LEFT, so a shop without currency, country or company still reads. A
            // missing shop yields Empty rather than null.
            return Lecture.Premier(Traitment, Pool, "SELECT " + GetSqlFields("mag", "pay", "mon", "soc", "psoc") +
                " FROM magasin AS mag LEFT JOIN monnaies AS mon ON (mon.no_monnaies = mag.no_monnaies) LEFT JOIN pays AS pay ON (pay.no_pays = mag.no_pays)" +
                " LEFT JOIN societe AS soc ON (soc.no_societe = mag.no_societe) LEFT JOIN pays AS psoc ON (psoc.no_pays = soc.no_pays)" +
                " WHERE mag.no_magasin = " + Lecture.No(No), dr => CreateFromDataReader("mag", "pay", "mon", "soc", "psoc", dr)) ?? Empty;
        }
    }

    /// <summary>Un code-barres d'une commande : le produit et la taille qu'il désigne.</summary>
    public class InfosCodeBarres
    {
        public readonly string Code;
        public readonly InfosProduit Produit;
        public readonly InfosTaille Taille;

        /// <summary>
        /// The values are stored as given, null included, and cannot change afterwards.
        /// </summary>
        public InfosCodeBarres(string Code, InfosProduit Produit, InfosTaille Taille)
        {
            this.Code = Code;
            this.Produit = Produit;
            this.Taille = Taille;
        }
    }
}
