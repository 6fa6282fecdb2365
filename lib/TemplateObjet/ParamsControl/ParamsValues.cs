/*
 * Reads and writes the parameter values of one profile in one store, with the declarations in the
 * ParamsSet deciding each parameter's scope, default value and type. Each scope's table is read in
 * full the first time that scope is needed and then kept in `_Valeurs`, so later reads do not go
 * back to the database. `GetValue` checks the dependencies, walks the chain of scopes and converts
 * the stored text back to the type of the default value. The typed getters build on `GetValue`.
 * `SetValue` upserts the row and updates the cache if that scope has already been loaded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using LoadResources;
using logger;

namespace TemplateObjet.ParamsControl
{
    /// <summary>
    /// Les valeurs des paramètres d'un profil dans un magasin, gardées dans la base selon la ParamLocation de leur
    /// déclaration (params_base, params_magasin, params_profil, params_magasin_profil, clé params_key en minuscules).
    /// Un paramètre sans valeur à sa portée prend celle du magasin, puis celle de la base ; sans valeur enregistrée,
    /// ou si une dépendance n'est pas remplie, il vaut sa valeur par défaut. Un paramètre non déclaré est gardé par profil :
    /// sans valeur du profil, il prend celle du magasin, puis celle de la base (sinon null).
    /// </summary>
    public class ParamsValues : IParamsValues
    {
        /// <summary>
        /// The scopes index `_Valeurs` by their int value, Base 0 to MagasinProfil 3, so the array
        /// length of 4 must match this enum.
        /// </summary>
        enum Portee { Base, Magasin, Profil, MagasinProfil }

        readonly ParamsSet _Set;
        readonly Func<IDbConnection> _Obtenir;
        readonly Action<IDbConnection> _Liberer;
        /// <summary>
        /// One cache per scope, null until first read. It uses the default case-sensitive comparer,
        /// which is why every lookup and write lowercases the name.
        /// </summary>
        readonly Dictionary<string, string>[] _Valeurs = new Dictionary<string, string>[4];
        readonly PreParamsComportement _Comportement = new PreParamsComportement();

        public string No_Profil { get; private set; }
        public string No_Magasin { get; private set; }
        public string Username { get; private set; }

        public PreParamsComportement Comportement { get { return _Comportement; } }
        /// <summary>
        /// Both properties return the same instance.
        /// </summary>
        public PreParamsComportement LocalComportement { get { return _Comportement; } }

        /// <param name="set">Les paramètres déclarés.</param>
        /// <param name="obtenir">Donne une connexion à la base (rendue par <paramref name="liberer"/>).</param>
        public ParamsValues(ParamsSet set, Func<IDbConnection> obtenir, Action<IDbConnection> liberer, string noProfil, string noMagasin, string username)
        {
            _Set = set;
            _Obtenir = obtenir;
            _Liberer = liberer;
            No_Profil = noProfil ?? "";
            No_Magasin = noMagasin ?? "";
            Username = username ?? "";
        }

        /// <summary>
        /// onlyhim and MAGASIN map to the store scope, userandhim and Local to store plus profile,
        /// UserLoginOnly to profile, and any other location to base.
        /// </summary>
        static Portee PorteeDe(ParamLocation location)
        {
            switch (location)
            {
                case ParamLocation.onlyhim:
                case ParamLocation.MAGASIN: return Portee.Magasin;
                case ParamLocation.userandhim:
                case ParamLocation.Local: return Portee.MagasinProfil;
                case ParamLocation.UserLoginOnly: return Portee.Profil;
                default: return Portee.Base;
            }
        }

        /// <summary>La table de la portée et sa condition sur le magasin et le profil ; null si la portée n'a pas de magasin ou de profil.</summary>
        string Table(Portee portee, out string condition)
        {
            condition = "";
            bool magasin = portee == Portee.Magasin || portee == Portee.MagasinProfil;
            bool profil = portee == Portee.Profil || portee == Portee.MagasinProfil;
            long no;
            // A store or profile number is appended to the SQL only when it parses as a long. When
            // No_Magasin is "", the store scopes have no table and so never have values.
            if (magasin && !long.TryParse(No_Magasin, out no)) return null;
            if (profil && !long.TryParse(No_Profil, out no)) return null;
            // Store rows with a nonzero quarantaine are not read.
            if (magasin) condition += " AND no_magasin = " + No_Magasin + " AND quarantaine = 0";
            if (profil) condition += " AND no_profil = " + No_Profil;
            switch (portee)
            {
                case Portee.Magasin: return "params_magasin";
                case Portee.Profil: return "params_profil";
                case Portee.MagasinProfil: return "params_magasin_profil";
                default: return "params_base";
            }
        }

        bool Lire(Portee portee, string name, out string texte)
        {
            texte = null;
            Dictionary<string, string> valeurs = _Valeurs[(int)portee];
            // A scope without a table still caches an empty dictionary, so the missing query is
            // not retried on each read.
            if (valeurs == null)
            {
                valeurs = new Dictionary<string, string>();
                string condition, table = Table(portee, out condition);
                if (table != null)
                    Executer(cmd =>
                    {
                        cmd.CommandText = "SELECT params_key, params_value FROM " + table + " WHERE true" + condition;
                        using (IDataReader reader = cmd.ExecuteReader())
                            while (reader.Read())
                                valeurs[reader.GetString(0)] = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    });
                _Valeurs[(int)portee] = valeurs;
            }
            // Keys come from the database as stored, so only lowercase keys, which `SetValue`
            // writes, can match.
            return valeurs.TryGetValue(name.ToLowerInvariant(), out texte);
        }

        void Executer(Action<IDbCommand> action)
        {
            // A connection is taken for each command and always handed back to `_Liberer`, even if
            // the action throws; the command is disposed first.
            IDbConnection connexion = _Obtenir();
            try
            {
                using (IDbCommand cmd = connexion.CreateCommand())
                    action(cmd);
            }
            finally
            {
                _Liberer(connexion);
            }
        }

        public object GetValue(string name)
        {
            string texte;
            Param param = _Set.GetParam(name);
            // An undeclared name is looked up in the profile, then the store, then the base, and
            // is returned as raw text or null.
            if (param == null)
                return Lire(Portee.Profil, name, out texte) || Lire(Portee.Magasin, name, out texte) || Lire(Portee.Base, name, out texte) ? texte : null;
            // Each `DependsOn` is resolved through `GetValue` and compared with `Equals`, so the
            // expected value must have the type that call returns. For example, a declared bool
            // stored as "true" gives `true`, but an undeclared one gives the string "true".
            foreach (ParamDependency dependance in _Set.GetDependencies(param.Name))
                if (!Equals(GetValue(dependance.DependsOn), dependance.Value))
                    return param.DefaultValue;
            // MagasinProfil tries its own table, then the store, then the base. Magasin and Profil
            // try their own table, then the base. Base tries only itself. For example, a Local
            // parameter with only a params_magasin row gets that store value.
            Portee portee = PorteeDe(param.Location);
            // Sans valeur à sa portée (ou sans magasin ni profil, comme le serveur), la valeur du magasin, puis celle de la base.
            if (!Lire(portee, name, out texte)
                && !(portee == Portee.MagasinProfil && Lire(Portee.Magasin, name, out texte))
                && !(portee != Portee.Base && Lire(Portee.Base, name, out texte)))
                return param.DefaultValue;
            try
            {
                // Text that cannot be converted is logged as a warning and falls back to the
                // default value.
                return DepuisTexte(texte, param.DefaultValue);
            }
            catch (Exception ex)
            {
                ULog.AppLog.Warning(ex, LoadPack.StringFormat("Valeur illisible pour le paramètre {0} : {1}", name, texte));
                return param.DefaultValue;
            }
        }

        public string GetString(string name)
        {
            return Convert.ToString(GetValue(name) ?? "", CultureInfo.InvariantCulture);
        }

        public int GetInt32(string name)
        {
            object valeur = GetValue(name);
            // A null or "" value gives 0. Any other string must parse with the invariant culture,
            // or Convert throws.
            return valeur == null || "".Equals(valeur) ? 0 : Convert.ToInt32(valeur, CultureInfo.InvariantCulture);
        }

        public bool GetBool(string name)
        {
            object valeur = GetValue(name);
            return valeur == null || "".Equals(valeur) ? false : Convert.ToBoolean(valeur, CultureInfo.InvariantCulture);
        }

        public decimal GetDecimal(string name)
        {
            object valeur = GetValue(name);
            return valeur == null || "".Equals(valeur) ? 0M : Convert.ToDecimal(valeur, CultureInfo.InvariantCulture);
        }

        public DateTime GetDateTime(string name)
        {
            object valeur = GetValue(name);
            return valeur == null || "".Equals(valeur) ? new DateTime() : Convert.ToDateTime(valeur, CultureInfo.InvariantCulture);
        }

        public void SetValue(string name, object value)
        {
            Param param = _Set.GetParam(name);
            // Undeclared names are saved per profile, which is the first scope `GetValue` reads
            // for them.
            Portee portee = param == null ? Portee.Profil : PorteeDe(param.Location);
            string condition, table = Table(portee, out condition);
            // Scopes that need a store or a profile throw when that number is missing or not
            // numeric.
            if (table == null)
                throw new InvalidOperationException(LoadPack.StringFormat("Le paramètre {0} est gardé par magasin ou par profil : il faut un magasin et un profil", name));
            string cle = name.ToLowerInvariant(), texte = VersTexte(value);
            Executer(cmd =>
            {
                // For store 12 and profile 3 in the MagasinProfil scope, the statement inserts
                // columns "params_key, params_value, no_magasin, no_profil" with values "@cle,
                // @valeur, 12, 3". On a conflict over the same three keys it updates the value.
                string colonnes = "params_key, params_value", valeurs = "@cle, @valeur", conflit = "params_key";
                if (portee == Portee.Magasin || portee == Portee.MagasinProfil) { colonnes += ", no_magasin"; valeurs += ", " + No_Magasin; conflit += ", no_magasin"; }
                if (portee == Portee.Profil || portee == Portee.MagasinProfil) { colonnes += ", no_profil"; valeurs += ", " + No_Profil; conflit += ", no_profil"; }
                // On update, store scopes reset quarantaine to 0, so the row passes the filter in
                // `Table` again.
                cmd.CommandText = string.Format("INSERT INTO {0} ({1}) VALUES ({2}) ON CONFLICT ({3}) DO UPDATE SET params_value = EXCLUDED.params_value{4}",
                    table, colonnes, valeurs, conflit, portee == Portee.Magasin || portee == Portee.MagasinProfil ? ", quarantaine = 0" : "");
                Parametre(cmd, "cle", cle);
                Parametre(cmd, "valeur", texte);
                cmd.ExecuteNonQuery();
            });
            // An unloaded cache is left null; the next read loads the table, including this row.
            if (_Valeurs[(int)portee] != null)
                _Valeurs[(int)portee][cle] = texte;
        }

        static void Parametre(IDbCommand cmd, string nom, string valeur)
        {
            IDbDataParameter p = cmd.CreateParameter();
            p.ParameterName = nom;
            p.DbType = DbType.String;
            p.Value = valeur;
            cmd.Parameters.Add(p);
        }

        /// <summary>Le texte enregistré d'une valeur : invariant pour les nombres et les dates, le nom pour une énumération, le XML pour un objet.</summary>
        static string VersTexte(object valeur)
        {
            if (valeur == null) return "";
            if (valeur is string) return (string)valeur;
            if (valeur is bool) return (bool)valeur ? "true" : "false";
            // The fixed format is read back by `DateTime.Parse` with the invariant culture in
            // `DepuisTexte`.
            if (valeur is DateTime) return ((DateTime)valeur).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // An enum gives its name, which `Enum.Parse` reads back ignoring case.
            if (valeur is Enum || valeur is IConvertible) return Convert.ToString(valeur, CultureInfo.InvariantCulture);
            using (StringWriter sw = new StringWriter())
            {
                // The runtime type is serialized, but `DepuisTexte` deserializes with the default
                // value's type, so the two types must agree for the value to be read back.
                new XmlSerializer(valeur.GetType()).Serialize(sw, valeur);
                return sw.ToString();
            }
        }

        /// <summary>Relit un texte enregistré au type de la valeur par défaut.</summary>
        static object DepuisTexte(string texte, object modele)
        {
            // With a null or string default, the stored text is returned unchanged.
            if (modele == null || modele is string) return texte;
            Type type = modele.GetType();
            if (type.IsEnum) return Enum.Parse(type, texte, true);
            if (modele is DateTime) return DateTime.Parse(texte, CultureInfo.InvariantCulture);
            // For example, "true" becomes a bool and "12.5" becomes a decimal, both read with the
            // invariant culture.
            if (modele is IConvertible) return Convert.ChangeType(texte, type, CultureInfo.InvariantCulture);
            using (StringReader sr = new StringReader(texte))
                return new XmlSerializer(type).Deserialize(sr);
        }
    }
}
