/*
 * Exports rows read by SQL from a local database to matching PrestaShop objects through the web
 * service. Init builds a cached SELECT list once from the subclass aliases, always including "id"
 * and "last_modif", plus an alias-to-column index that the GetData helpers use to read each row's
 * object array. The sync methods build FROM/WHERE/ORDER BY text, and DataReader fills a fixed
 * WorkData buffer. WorkOn then matches each row to an existing object, first by mapped ID and then
 * by alternative reference, and creates the rest when allowed. SyncChanges pages by last_modif and
 * id and stores the highest pair reached in a "_syncinfo" mapping category, so the next run
 * resumes after it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using logger;
using sydaZo.PrestaShop.Objects;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using ralrifen_Systeme.Utilitaire;
using System.IO;

namespace sydaZo.PrestaShop.Exporters
{
    /// <summary>
    /// Subclasses supply the FROM clause, the id expression, the modification columns, the field
    /// aliases, the object factory and the fill step; this base class owns query building, paging
    /// and matching. Init must have run, through autoInit or an explicit call, before any method
    /// that reads _Cache, since those dereference it without a null check.
    /// </summary>
    public abstract class PrestaShopExporter<PrestaShopObjectType> : IPrestaShopExporter where PrestaShopObjectType:PrestaShopRestObject
    {
        #region Prebuilt Fields

        /// <summary>
        /// Pairs a SQL expression (Field) with the alias it is selected as. Init emits each pair as
        /// "(Field) AS Alias", so Alias must be a usable SQL identifier, and it is also the key
        /// that GetData looks up.
        /// </summary>
        public class af
        {
            public readonly string Alias;
            public readonly string Field;

            public af(string alias, string field)
            {
                Alias = alias;
                Field = field;
            }
        }
        #endregion

        #region Cache System

        /// <summary>
        /// Holds the query fragments and the alias order that Init computes once. An alias's
        /// position in SqlAliasList equals its value in DataIndexes and its column position in
        /// every row that DataReader reads.
        /// </summary>
        private class SysCache
        {
            public string SqlQueryFields;
            public string SqlQueryFieldID;
            public string SqlQueryFieldLastModif;
            public string SqlQueryFrom;
            public string SqlQueryWhere;
            public string SqlQueryWherePublished;
            public string SqlQueryOrderBy;

            public List<af> SqlAliasList = new List<af>();
            /// <summary>
            /// Filled in the same order as the SELECT list, so alias indexes and row columns stay
            /// aligned.
            /// </summary>
            public Dictionary<string, int> DataIndexes = new Dictionary<string, int>();
        }

        /// <summary>
        /// PolarisData holds one row's raw column values in SELECT-list order; PrestaShopID is
        /// filled by WorkOn from the mapping category when a link already exists.
        /// </summary>
        protected class WorkData
        {
            #region Fields
            public string PrestaShopID;
            public object[] PolarisData;
            #endregion
        }

        #endregion

        #region Abstract methods

        /// <summary>
        /// Shown in the log messages of the sync methods.
        /// </summary>
        public abstract string ExporterName { get; }

        /// <summary>
        /// MapLocalName is the local name of the map used on PrestaShop Objects
        /// Put null if nothing
        /// </summary>
        public abstract string MapLocalName { get; }

        protected abstract string GetSqlFrom();
        /// <summary>
        /// SQL expression for the row's internal number. It is selected as "id", compared with = or
        /// IN in SyncOnPrestaShop and with &gt; against a number in SyncChanges, so it must yield a
        /// number.
        /// </summary>
        protected abstract string GetSqlQueryFieldID();
        /// <summary>
        /// GREATEST of these columns becomes last_modif. A null or empty array gives a constant
        /// instead, so every row then shares one value and SyncChanges effectively pages by id
        /// alone.
        /// </summary>
        protected abstract string[] GetSqlQueryFieldLastModif();
        /// <summary>
        /// Returns a new object that serves either as the cursor of a ForEach lookup in WorkOn or
        /// as the target of a single creation.
        /// </summary>
        protected abstract PrestaShopObjectType CreatePrestaShopObject();

        /// <summary>
        /// Copies a row into the object. Returning false skips Store and OnExportAfter, but WorkOn
        /// still counts the row toward the sync position.
        /// </summary>
        protected abstract bool OnFillItem(PrestaShopObjectType obj, WorkData data);

        /// <summary>
        /// Extra SELECT aliases. Null entries are ignored, and an alias named "id" or "last_modif"
        /// replaces the default expression for that key.
        /// </summary>
        protected abstract IEnumerable<af> GetSqlFields();
        #endregion

        #region Virtual methods

        /// <summary>
        /// PrestaShop field filtered on in WorkOn's second matching pass; null disables that pass
        /// entirely.
        /// </summary>
        protected virtual string AlternativeRefNameOnPrestaShop { get { return null; } }

        /// <summary>
        /// May return several keys separated by newlines. WorkOn lowercases and trims each one and
        /// skips empty ones.
        /// </summary>
        protected virtual string GetAlternativeRefFor(WorkData data)
        {
            return null;
        }

        /// <summary>
        /// Reads the key back from a fetched object. WorkOn trims and lowercases it before lookup,
        /// so it must match one of the keys produced by GetAlternativeRefFor.
        /// </summary>
        public virtual string GetAlternativeReferenceFor(PrestaShopObjectType obj)
        {
            return null;
        }

        /// <summary>
        /// Final check before an object matched by reference is overwritten. Returning false leaves
        /// the row for the creation pass.
        /// </summary>
        protected virtual bool CheckIfAlternativeIsRight(PrestaShopObjectType obj, WorkData data)
        {
            return true;
        }

        /// <summary>
        /// Fields to order by, without the ORDER BY keyword and without a leading ", "
        /// </summary>
        /// <returns></returns>
        protected virtual string GetSqlOrderBy()
        {
            return null;
        }

        /// <summary>
        /// Condition without a leading WHERE or AND
        /// </summary>
        /// <returns></returns>
        protected virtual string GetSqlWhere()
        {
            return null;
        }
        
        /// <summary>
        /// Extra condition used by SyncChanges only, in the same format as GetSqlWhere; null adds
        /// nothing to the query.
        /// </summary>
        protected virtual string GetSqlWherePublished()
        {
            return null;
        }

        /// <summary>
        /// Size of the WorkData buffer and of each page. SyncChanges uses it as LIMIT, and the
        /// array overload puts at most this many IDs in one IN list.
        /// </summary>
        protected virtual int MAX_POLARIS_RECORDS { get { return 100; } }

        #endregion

        #region PrestaShop ID Management

        /// <summary>
        /// Keys inside the "_syncinfo" mapping category: 1 holds the last_modif text of the saved
        /// position and 2 holds its id.
        /// </summary>
        public const int __INFO_LAST_MODIF = 1;
        public const int __INFO_LAST_NO = 2;

        #endregion

        #region Process part

        public readonly PrestaShopWebService WebService;
        /// <summary>
        /// Passing false defers the cache build to a later Init call, which must happen before any
        /// query or data access.
        /// </summary>
        public PrestaShopExporter(PrestaShopWebService webService, bool autoInit = true)
        {
            WebService = webService;
            if (autoInit) Init();
        }

        SysCache _Cache = null;

        protected void Init()
        {
            // Runs only once, so later calls keep the first cache and the Get* overrides are read
            // at the first Init only.
            if (_Cache == null)
            {

                int dN = 0;
                SysCache newCache = new SysCache();
                //
                // Préparation des alias connus par défaut
                Dictionary<string, af> dicAlias = new Dictionary<string, af>();
                // "id" doit prendre en compte la référence
                newCache.SqlQueryFieldID = GetSqlQueryFieldID();
                // Seeds the default "id" alias from the subclass id expression.
                dicAlias.Add("id", new af("id", newCache.SqlQueryFieldID));
                // "last_modif", c'est un GREATEST je gère toujours
                string[] lstFieldsLastModif = GetSqlQueryFieldLastModif();
                // With one or more columns, last_modif is their GREATEST; with none, a fixed
                // literal is used so the paging condition in SyncChanges still has something to
                // compare.
                if (lstFieldsLastModif!=null && lstFieldsLastModif.Length>0)
                {
                    StringBuilder sbFieldLastModif = new StringBuilder();
                    sbFieldLastModif.Append("GREATEST(");
                    sbFieldLastModif.Append(StringSQL.GenerationIN(GetSqlQueryFieldLastModif()));
                    sbFieldLastModif.Append(")");
                    newCache.SqlQueryFieldLastModif = sbFieldLastModif.ToString();
                }
                else
                {
                    newCache.SqlQueryFieldLastModif = "'2001-01-01'::VARCHAR";
                }
                // The SELECT copy is cast to VARCHAR so the value arrives as text, which
                // RegisterItem splits at the dot. The stored SqlQueryFieldLastModif keeps no extra
                // cast and is what WHERE and ORDER BY use.
                dicAlias.Add("last_modif", new af("last_modif", newCache.SqlQueryFieldLastModif + "::VARCHAR"));
                // On complète avec les alias spécifiques à la requête
                foreach (af curAlias in GetSqlFields())
                    if (curAlias != null)
                    {
                        // A repeated alias replaces the earlier entry instead of throwing, so the
                        // last definition wins. Each alias containing "no_sequencephoto" also gets
                        // a companion "<alias>_list_photos" column, unless one is already defined:
                        // a subquery giving that sequence's distinct photo numbers. For example,
                        // "no_sequencephoto_for_logo" gains
                        // "no_sequencephoto_for_logo_list_photos", which OnExportAfter reads.
                        if (dicAlias.ContainsKey(curAlias.Alias))
                            dicAlias[curAlias.Alias] = curAlias;
                        else
                            dicAlias.Add(curAlias.Alias, curAlias);
                        // Gestion des logo automatique
                        if (curAlias.Alias.Contains("no_sequencephoto") && !curAlias.Alias.EndsWith("_list_photos") && !dicAlias.ContainsKey(curAlias.Alias + "_list_photos")) // Cela correspond à un group d'image put in products
                            dicAlias.Add(curAlias.Alias + "_list_photos", new af(curAlias.Alias + "_list_photos", string.Format("SELECT ARRAY_ACCUM(DISTINCT lspph.no_photo) FROM (SELECT lsp.no_photo FROM listesequencephoto AS lsp WHERE lsp.no_sequencephoto IN ({0}) ORDER BY lsp.index ASC) AS lspph", curAlias.Field)));
                    }
                // On complète "SqlQueryFields", "DataIndexes" et "SqlAliasList"
                foreach (af curAlias in dicAlias.Values)
                {
                    // Indexes follow dicAlias enumeration, and the SELECT list below walks
                    // SqlAliasList in the same order, so DataIndexes[alias] is that alias's column
                    // position in each row.
                    newCache.SqlAliasList.Add(curAlias);
                    newCache.DataIndexes.Add(curAlias.Alias, dN);
                    dN++;
                }
                // Wraps each expression in parentheses so subqueries and operators bind before AS.
                // For example, the fallback last_modif becomes "('2001-01-01'::VARCHAR::VARCHAR)
                // AS last_modif", and entries are joined by ", ".
                StringBuilder sbFields = new StringBuilder();
                foreach (af curAlias in newCache.SqlAliasList)
                {
                    if (sbFields.Length != 0)
                        sbFields.Append(", ");
                    sbFields.Append("(");
                    sbFields.Append(curAlias.Field);
                    sbFields.Append(") AS ");
                    sbFields.Append(curAlias.Alias);
                }
                newCache.SqlQueryFields = sbFields.ToString();
                // "Seconds Strings"
                newCache.SqlQueryFrom = GetSqlFrom();
                newCache.SqlQueryWhere = GetSqlWhere();
                newCache.SqlQueryWherePublished = GetSqlWherePublished();
                newCache.SqlQueryOrderBy = GetSqlOrderBy();
                //
                // Mise en cache
                _Cache = newCache;
            }
        }

        /// <summary>
        /// An SQL NULL or absent value becomes 0. An unknown alias throws, because GetData is
        /// called with throwError set to true.
        /// </summary>
        protected long GetNoData(WorkData data, string key)
        {
            object oRaw = GetData(data, key, true);
            if (oRaw == null || oRaw is DBNull)
                return 0;
            return Convert.ToInt64(oRaw);
        }

        /// <summary>
        /// Accepts a long[] as is and wraps any other scalar in a one-element array; NULL gives an
        /// empty array, and an unknown alias throws.
        /// </summary>
        protected long[] GetListNoData(WorkData data, string key)
        {
            object oRaw = GetData(data, key, true);
            if (oRaw == null || oRaw is DBNull)
                return new long[] { };
            var l = oRaw as long[];
            if (l == null) return new[] { Convert.ToInt64(oRaw) };
            return l;
        }

        /// <summary>
        /// Same rules as GetNoData but converted to int, so a value outside the Int32 range makes
        /// Convert throw.
        /// </summary>
        protected int GetIntData(WorkData data, string key)
        {
            object oRaw = GetData(data, key, true);
            if (oRaw == null || oRaw is DBNull)
                return 0;
            return Convert.ToInt32(oRaw);
        }

        /// <summary>
        /// Same rules as GetNoData, converted to decimal.
        /// </summary>
        protected decimal GetDecimalData(WorkData data, string key)
        {
            object oRaw = GetData(data, key, true);
            if (oRaw == null || oRaw is DBNull)
                return 0;
            return Convert.ToDecimal(oRaw);
        }

        /// <summary>
        /// Unlike the numeric getters, an unknown alias returns "" unless throwError is set;
        /// non-string values go through Convert.ToString.
        /// </summary>
        protected string GetStringData(WorkData data, string key, bool throwError = false)
        {
            object oRaw = GetData(data, key, throwError);
            if (oRaw == null || oRaw is DBNull)
                return "";
            var s = oRaw as string;
            if (s == null) return Convert.ToString(oRaw);
            return s;
        }

        /// <summary>
        /// Keeps only digits, A–Z and - _ . # in the result. It trims and uppercases the text, then
        /// strips accents through FormD decomposition, so É becomes E. Only the first
        /// MaxReferenceLength input characters are examined before filtering, so with a limit of 5,
        /// "AB CDE" gives "ABCD": the space uses a position but is dropped.
        /// </summary>
        string CleanReference(string reference)
        {
            // Enlève les accents
            string r2 = reference.Trim().ToUpper();
            r2 = r2.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < r2.Length; i++)
                if (CharUnicodeInfo.GetUnicodeCategory(r2[i]) != UnicodeCategory.NonSpacingMark)
                    sb.Append(r2[i]);
            string result = sb.ToString().Normalize(NormalizationForm.FormC);

            // Enlève les caractères non autorisés
            sb = new StringBuilder();
            int maxLimit = WebService.Configuration._SpecificConfig.MaxReferenceLength;
            for (int i = 0; i < (result.Length > maxLimit ? maxLimit : result.Length); i++)
            {
                char curChar = result[i];
                if (curChar >= '0' && curChar <= '9')
                    sb.Append(curChar);
                else if (curChar >= 'A' && curChar <= 'Z')
                    sb.Append(curChar);
                else
                {
                    // Any other character, spaces included, is dropped.
                    switch (curChar)
                    {
                        // '.' et '#' pour la compatibilité avec les exports CEGID 
                        case '-':
                        case '_':
                        case '.':
                        case '#':
                            sb.Append(curChar);
                            break;
                        // Ne garde pas
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Clamps negative values to 0.
        /// </summary>
        protected int OnlyPositive(int source)
        {
            if (source >= 0)
                return source;
            return 0;
        }

        /// <summary>
        /// Each entry of GetCodageReference is one part of the reference, listed as keys in
        /// priority order, and the first non-empty result wins. A one-character key is taken
        /// literally; a longer key is an alias read with GetStringData, so an unknown alias counts
        /// as empty. For example, parts ["ref","code"], ["-"], ["size"] with ref empty, code "ab"
        /// and size "m" give "ab-m", which is cleaned to "AB-M".
        /// </summary>
        protected string ComputeReference(WorkData data)
        {
            StringBuilder reference = new StringBuilder();
            foreach (string[] keysPriorityPerPart in WebService.Configuration.GetCodageReference())
            {
                string currentBestPart = "";
                foreach (string curKey in keysPriorityPerPart)
                {
                    if (curKey.Length == 1) currentBestPart=curKey;
                    else currentBestPart = GetStringData(data, curKey);
                    if (currentBestPart.Length > 0) break;
                }
                reference.Append(currentBestPart);
            }
            return CleanReference(reference.ToString());
        }

        /// <summary>
        /// Lets subclasses test for optional aliases before calling the getters that throw on
        /// unknown keys.
        /// </summary>
        protected bool DataKeyExists(string key)
        {
            return _Cache.DataIndexes.ContainsKey(key);
        }

        /// <summary>
        /// True only when every key is present; an empty argument list gives true.
        /// </summary>
        protected bool DataKeyExists(params string[] keys)
        {
            foreach (var key in keys)
                if (!_Cache.DataIndexes.ContainsKey(key))
                    return false;
            return true;
        }

        /// <summary>
        /// A null key returns null whatever throwError says. The value is read by the alias's
        /// column index, so data must come from DataReader under this same cache.
        /// </summary>
        protected object GetData(WorkData data, string key, bool throwError=true)
        {
            if (key == null) return null;
            if (!_Cache.DataIndexes.ContainsKey(key))
            {
                if (throwError) throw new Exception("clé de donnée non trouvée");
                return null;
            }
            // On retourne le résultat
            return data.PolarisData[_Cache.DataIndexes[key]];
        }

        /// <summary>
        /// Returns the first argument that is neither null nor empty, or "" when there is none or
        /// the array is null.
        /// </summary>
        protected string FirstNotNull(params string[] str)
        {
            if (str == null) return "";
            foreach (string s in str)
                if (s != null && s != "")
                    return s;
            return "";
        }

        /// <summary>
        /// Transforme une données metier en URL valide
        /// </summary>
        /// <param name="strBase">Donnée de type string non peuplée</param>
        /// <returns>URL correspondante</returns>
        protected string URLForm(string strBase)
        {
            // Lowercases the text and keeps ASCII letters, digits, '-' and '_'; any Unicode
            // separator becomes '-', and everything else, accented letters included, is dropped.
            // For example, " Café Crème " gives "caf-crme", and "--" gives "" because it holds no
            // letter or digit.
            if (strBase == null) return "";
            strBase = strBase.Trim().ToLowerInvariant();
            if (strBase.Length == 0)
                return "";
            StringBuilder url = new StringBuilder();
            int nbLettre = 0;
            for (int i = 0; i < strBase.Length; i++)
            {
                int curChar = strBase[i];
                if ((curChar >= 97 && curChar <= 122) || (curChar >= 48 && curChar <= 57))
                {
                    nbLettre++;
                    url.Append(strBase[i]);
                }
                else if (curChar == '-' || curChar == '_')
                    url.Append(strBase[i]);
                else if (char.IsSeparator(strBase[i]))
                    url.Append("-");
            }
            if (nbLettre == 0)
                return "";
            return url.ToString().Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Returns the first proposition whose URLForm is non-empty, or "" when none has one.
        /// </summary>
        protected string SmartURLFrom(params string[] propositions)
        {
            foreach (string curProposition in propositions)
            {
                string tmp = URLForm(curProposition);
                if (tmp != "") return tmp;
            }
            return "";
        }

        /// <summary>
        /// Appends a space after each line, then turns line feeds into spaces and removes carriage
        /// returns, so ["a\r\nb", "c"] gives "a b c ".
        /// </summary>
        protected string LinesToTxt(string[] lines)
        {
            if (lines == null || lines.Length == 0) return "";
            StringBuilder sbT = new StringBuilder();
            foreach (string s in lines)
            {
                sbT.Append(s);
                sbT.Append(" ");
            }
            return sbT.ToString().Replace("\n", " ").Replace("\r", "");
        }

        /// <summary>
        /// Inserts &lt;br/&gt; between lines without escaping the text. The separator is added only
        /// once the builder is non-empty, so ["", "x"] gives "x".
        /// </summary>
        protected string LinesToHtml(string[] lines)
        {
            if (lines == null || lines.Length == 0) return "";
            StringBuilder sbT = new StringBuilder();
            foreach (string s in lines)
            {
                if (sbT.Length > 0)
                    sbT.Append("<br/>");
                sbT.Append(s);
            }
            return sbT.ToString();
        }

        /// <summary>
        /// Replaces '#' with "n°" and '=' with ':', then cuts to maxSize when it is positive. The
        /// cut happens after replacement, so "n°" counts toward the limit.
        /// </summary>
        protected string ConvertToGenericName(string originalName, int maxSize = 0)
        {
            if (originalName == null) return "";
            if (originalName.Contains("#")) originalName = originalName.Replace("#", "n°");
            if (originalName.Contains("=")) originalName = originalName.Replace("=", ":");
            if (maxSize > 0 && originalName.Length > maxSize) originalName = originalName.Substring(0, maxSize);
            return originalName;
        }

        protected string FilterMeta(string originalName, int maxSize = 0)
        {
            return ConvertToGenericName(originalName, maxSize).Replace("=", " ");
        }

        /// <summary>
        /// Trims the text and passes null through unchanged.
        /// </summary>
        protected string Sanitize(string str2sanitize)
        {
            if (str2sanitize == null) return null;
            return str2sanitize.Trim();
        }

        /// <summary>
        /// Hook for subclasses to add filters to both PrestaShop lookups in WorkOn; the base adds
        /// its own id or reference filter after this call.
        /// </summary>
        protected virtual void OnRequestAdditionalFilters(ICollection<IFilter> filters)
        {
        }

        /// <summary>
        /// Counts the rows matching the given FROM/WHERE text by prefixing it with SELECT COUNT(*).
        /// It returns 0 if the reader yields no row and sizes the progress figures in SyncChanges.
        /// </summary>
        private int GetTotalToDo(ContexteMetier ctx, StringBuilder queryBase)
        {
            using (ctx.Logs.Do("Comptage références Polaris"))
            {
                int todo = 0;
                StringBuilder sb = new StringBuilder();
                sb.Append("SELECT COUNT(*) ");
                sb.Append(queryBase);
                ctx.SQLReader(sb.ToString(), (result) =>
                {
                    todo = result.DataReader.GetInt32(0);
                });
                return todo;
            }
        }

        /// <summary>
        /// Permet de prendre des actions supplémentaires après export.
        /// A l'héritier de gérer le cas de l'export vers une autre structure.
        /// </summary>
        /// <param name="obj">Object sur PrestaShop</param>
        /// <param name="data">Object sur Polaris</param>
        /// <param name="hasBeenCreated">Permet à l'implemantation de savoir si le <paramref name="obj"/> a été crée
        /// ou modifié (utile dant le cas d'export imgae).</param>
        /// <remarks>
        /// On ne sait jamais si on va devoir dépeupler <paramref name="data"/> passez le en paramètre.
        /// </remarks>
        protected virtual void OnExportAfter(PrestaShopObjectType obj, WorkData data, bool hasBeenCreated)
        {
            // By default this sends one logo: when the exporter selects
            // "no_sequencephoto_for_logo", the first photo number in its companion list is the
            // logo.
            long lgNoPhoto = 0;

            if (DataKeyExists("no_sequencephoto_for_logo"))
            {
                var nos = GetListNoData(data, "no_sequencephoto_for_logo_list_photos");
                if (nos.Length > 0)
                    lgNoPhoto = nos[0];
            }

            if (lgNoPhoto != 0)
            {
                // The "logo" category maps each sequence number to the last pair sent, written as
                // "<photo>/<object id>"; for example, photo 42 on object 7 is stored as "42/7".
                MegaMappageCategory cphoto = WebService.Mappage.GetCategory(WebService._Ctx, "logo");

                string cachedNoImg = cphoto.Interne2Externe(WebService._Ctx, Convert.ToInt64(GetData(data, "no_sequencephoto_for_logo")));

                if (lgNoPhoto != 0)
                {
                    string no_img_ext = lgNoPhoto.ToString() + "/" + obj.ID;

                    // Détermine si l'image existe, doit être mise à jour ou créée
                    bool bExistsPrestaShop;
                    bool bUpdate;
                    // A newly created object has no image yet, so its logo is always uploaded with
                    // Create.
                    if (hasBeenCreated)
                    {
                        // L'objet a été crée, on le considère comme n'ayant pas l'image
                        bExistsPrestaShop = false;
                        bUpdate = true;
                    }
                    else
                    {
                        // For an existing object, upload when the stored pair differs from the
                        // current one or when PrestaShop has no image for the object.
                        bUpdate = (cachedNoImg != no_img_ext);
                        // The set of object IDs that have images is fetched on first need and then
                        // reused for the lifetime of this exporter instance.
                        if (_QuickCacheLogos == null)
                        {
                            Image tmpImg = new Image(WebService, obj.OutsideType, null, false);
                            _QuickCacheLogos = tmpImg.GetExistingImages();
                        }
                        bExistsPrestaShop = _QuickCacheLogos.Contains(obj.ID);
                        bUpdate |= !bExistsPrestaShop; // Si on ne l'a pas trouvé dans PrestaShop, c'est qu'il faudra tout refaire
                    }

                    if (bUpdate)
                    {
                        Image img = new Image(WebService, obj.OutsideType, obj.ID, false);
                        // The photo is stored as base64 text in the photo table and is decoded
                        // into a stream for PrepareImage.
                        WebService._Ctx.SQLReader(string.Format("SELECT p.data FROM photo AS p WHERE p.no_photo = {0}", lgNoPhoto), (result) =>
                        {
                            img.PrepareImage(new MemoryStream(Convert.FromBase64String(result.DataReader.GetString(0))));
                        });
                        // Update when PrestaShop already has the image, Create otherwise. The
                        // mapping pair is written only after this call returns.
                        if (bExistsPrestaShop)
                            img.Update();
                        else
                            img.Create();
                        cphoto.Set(WebService._Ctx, Convert.ToInt64(GetData(data, "no_sequencephoto_for_logo")), no_img_ext);
                    }
                }
            }
        }

        /// <summary>
        /// Object IDs that already have an image on PrestaShop; null until OnExportAfter first
        /// needs it.
        /// </summary>
        HashSet<string> _QuickCacheLogos = null;

        /// <summary>
        /// A sync position made of the last_modif text and the id. It orders first by the text
        /// before the first '.', compared with string.CompareTo, then by the integer after it, then
        /// by id. For example, "abc.5" and "abc.25" share the prefix "abc", and 5 &lt; 25, so the
        /// first sorts lower.
        /// </summary>
        class RegisterItem
        {
            private long _Id;
            private string _TLastModif;

            private string _DateLastModif;
            private int _TicksLastModif;

            public string TLastModif { get { return _TLastModif; } }
            public long Id { get { return _Id; } }
            /// <summary>
            /// An item built with the empty constructor has no text and counts as Empty until its
            /// first Set.
            /// </summary>
            public bool Empty { get { return _TLastModif == null; } }

            public RegisterItem() { }

            public RegisterItem(string dateModif, long id)
            {
                Set(dateModif, id);
            }

            public void Set(string dateModif, long id)
            {
                _Id = id;
                _TLastModif = dateModif;
                // On découpe la chaine en date et fraction, d'après le format de "GetSqlQueryFieldLastModif"
                int iIndiceDot = dateModif.IndexOf('.');
                if (iIndiceDot > 0)
                {
                    _DateLastModif = dateModif.Substring(0, iIndiceDot);
                    // The part after the dot must parse as an Int32, or Convert throws.
                    _TicksLastModif = Convert.ToInt32(dateModif.Substring(iIndiceDot + 1));
                }
                else
                {
                    _DateLastModif = dateModif;
                    _TicksLastModif = 0;
                }
            }

            public void ReplaceWith(RegisterItem item)
            {
                Set(item.TLastModif, item.Id);
            }

            public int Compare(RegisterItem item)
            {
                int iRes = _DateLastModif.CompareTo(item._DateLastModif);
                if (iRes != 0) return iRes;
                iRes = _TicksLastModif.CompareTo(item._TicksLastModif);
                if (iRes != 0) return iRes;
                return _Id.CompareTo(item.Id);
            }
        }

        /// <summary>
        /// Keeps in item the greatest (last_modif, id) seen so far in the batch. Every row WorkOn
        /// processes passes through here, whether it was matched or not.
        /// </summary>
        private void RegisterDone(RegisterItem item, WorkData workData)
        {
            RegisterItem rii = new RegisterItem(GetStringData(workData, "last_modif"), GetNoData(workData, "id"));
            if (item.Empty || (item.Compare(rii) < 0))
                item.ReplaceWith(rii);
        }

        /// <summary>
        /// Matches a batch in three passes, each nulling the slots it handles so later passes skip
        /// them. The first pass uses stored PrestaShop IDs and needs MapLocalName; the second uses
        /// the alternative reference and needs AlternativeRefNameOnPrestaShop; the third creates
        /// new objects when exportNew is true. It returns the highest sync position over all rows,
        /// including rows left unmatched, so SyncChanges moves past them.
        /// </summary>
        private RegisterItem WorkOn(WorkData[] workDataSet, int workDataSetLength, bool exportNew)
        {
            RegisterItem riLastModif = new RegisterItem();
            MegaMappageCategory mapCateg = null;

            if (MapLocalName != null)
            {
                // Maps each PrestaShop ID to the first row index that carries it; a later row with
                // the same ID is not sent in this pass.
                Dictionary<string, int> dPrestaId2Index = new Dictionary<string, int>();

                // Process a collection of data
                mapCateg = WebService.Mappage.GetCategory(WebService._Ctx, MapLocalName);
                using (WebService._Ctx.Logs.Do("Recherche PrestaShop ID"))
                {
                    for (int i = 0; i < workDataSetLength; i++)
                    {
                        // Progress is the share of rows scanned; for example, i = 25 of 100 logs
                        // 25%.
                        WebService._Ctx.Logs.DoStep("({0}% - {1}/{2})", workDataSetLength == 0 ? 100 : i * 100 / workDataSetLength, i, workDataSetLength);
                        WorkData cValue = workDataSet[i];
                        if (cValue != null)
                        {
                            // Rows without a stored ID, null or "", stay for the next passes.
                            cValue.PrestaShopID = mapCateg.Interne2Externe(WebService._Ctx, Convert.ToString(GetData(cValue, "id")));
                            if (cValue.PrestaShopID != null && cValue.PrestaShopID != "")
                            {
                                if (!dPrestaId2Index.ContainsKey(cValue.PrestaShopID))
                                    dPrestaId2Index.Add(cValue.PrestaShopID, i);
                            }
                        }
                    }
                }
                // Send by PrestaShop ID
                if (dPrestaId2Index.Count > 0)
                {
                    using (WebService._Ctx.Logs.Do("Envoi données -> PrestaShop par ID"))
                    {
                        List<IFilter> lstFltrs = new List<IFilter>();
                        OnRequestAdditionalFilters(lstFltrs);
                        // Sends all known IDs in one filtered request; the callback reads each
                        // returned object through Xop.
                        lstFltrs.Add((IFilter)new FilterValues("id", dPrestaId2Index.Keys));
                        PrestaShopObjectType Xop = CreatePrestaShopObject();
                        Xop.ForEach(() =>
                        {
                            // Returned objects whose ID is not in the dictionary are ignored.
                            if (dPrestaId2Index.ContainsKey(Xop.ID))
                            {
                                int iKeyDic = dPrestaId2Index[Xop.ID];
                                WorkData workData = workDataSet[iKeyDic];
                                if (OnFillItem(Xop, workData))
                                {
                                    Xop.Store();
                                    OnExportAfter(Xop, workData, false);
                                }
                                // Registered even when OnFillItem declines, so the row still
                                // advances the sync position.
                                RegisterDone(riLastModif, workData);
                                workDataSet[iKeyDic] = null; // Done and won't be processed later
                            }
                        }, lstFltrs);
                    }
                }
            }
            // Then by alternate reference, if any
            if (AlternativeRefNameOnPrestaShop != null)
            {
                // Keys are lowercased and trimmed; a key shared by two rows goes to the first row
                // only.
                Dictionary<string, int> dPrestaAterNativeKey2Index = new Dictionary<string, int>();
                using (WebService._Ctx.Logs.Do("Envoi données -> PrestaShop par Map"))
                {
                    for (int i = 0; i < workDataSetLength; i++)
                    {
                        WorkData cValue = workDataSet[i];
                        if (cValue != null)
                        {
                            string strKeyAlternateReference = GetAlternativeRefFor(cValue);
                            if (strKeyAlternateReference != null)
                                foreach (string curKey in strKeyAlternateReference.ToLower().Split('\n'))
                                {
                                    string candidateKey = curKey.Trim();
                                    if (candidateKey != "" && !dPrestaAterNativeKey2Index.ContainsKey(candidateKey))
                                        dPrestaAterNativeKey2Index.Add(candidateKey, i);
                                }
                        }
                    }
                }
                // Send by PrestaShop Alternative Key
                if (dPrestaAterNativeKey2Index.Count > 0)
                {
                    List<IFilter> lstFltrs = new List<IFilter>();
                    OnRequestAdditionalFilters(lstFltrs);
                    lstFltrs.Add((IFilter)new FilterValues(AlternativeRefNameOnPrestaShop, dPrestaAterNativeKey2Index.Keys));
                    PrestaShopObjectType Xop = CreatePrestaShopObject();
                    Xop.ForEach(() =>
                    {
                        // The key read from each returned object is normalised the same way before
                        // the lookup.
                        string strKeyAlternateReference = GetAlternativeReferenceFor(Xop);
                        if (strKeyAlternateReference != null)
                        {
                            strKeyAlternateReference = strKeyAlternateReference.Trim().ToLower();
                            if (dPrestaAterNativeKey2Index.ContainsKey(strKeyAlternateReference))
                            {
                                int iKey = dPrestaAterNativeKey2Index[strKeyAlternateReference];
                                WorkData workData = workDataSet[iKey];
                                // A slot nulled earlier in this pass is skipped, so when two
                                // returned objects carry the same key, only the first is written.
                                if (workData != null && CheckIfAlternativeIsRight(Xop, workData))
                                {
                                    if (OnFillItem(Xop, workData))
                                    {
                                        Xop.Store();
                                        // After a match by reference, the link is saved in the ID
                                        // map so the next sync finds the object in the first pass.
                                        // Setting the volatile flag to true makes
                                        // FindPrestaShopIDFor skip its existence check.
                                        if (mapCateg != null)
                                        {
                                            long lg = Convert.ToInt64(GetData(workData, "id"));
                                            mapCateg.Set(WebService._Ctx, lg, Xop.ID);
                                            mapCateg.SetCustomVolatilePropertyForNoInterne(WebService._Ctx, lg, true);
                                        }
                                        OnExportAfter(Xop, workData, false);
                                    }
                                    RegisterDone(riLastModif, workData);
                                    workDataSet[iKey] = null; // Done and won't be processed later
                                }
                            }
                        }
                    }, lstFltrs);
                }
            }
            // Les données restantes doivent être créées une par une.
            if (exportNew)
            {
                using (WebService._Ctx.Logs.Do("Création références restantes sous PrestaShop"))
                {
                    for (int i = 0; i < workDataSetLength; i++)
                    {
                        WorkData workData = workDataSet[i];
                        if (workData != null)
                        {
                            PrestaShopObjectType Xop = CreatePrestaShopObject();
                            if (OnFillItem(Xop, workData))
                            {
                                // A null or empty result from Store leaves the row in its slot and
                                // unmapped; only the final loop then registers it.
                                string strStoreResult = null;
                                strStoreResult = Xop.Store();
                                if (strStoreResult != null && strStoreResult != "")
                                {
                                    long lg = GetNoData(workData, "id");
                                    if (mapCateg != null)
                                    {
                                        mapCateg.Set(WebService._Ctx, lg, Xop.ID);
                                        mapCateg.SetCustomVolatilePropertyForNoInterne(WebService._Ctx, lg, true);
                                    }
                                    OnExportAfter(Xop, workData, true);
                                    RegisterDone(riLastModif, workData);
                                    workDataSet[i] = null; // Done and won't be processed later
                                }
                            }
                        }
                    }
                }
            }
            // Rows still present here, neither found nor created, still count toward the sync
            // position.
            for (int i = 0; i < workDataSetLength; i++)
            {
                WorkData workData = workDataSet[i];
                if (workData != null)
                {
                    RegisterDone(riLastModif, workData);
                }
            }
            return riLastModif;
        }

        /// <summary>
        /// Prefixes SELECT and the cached field list to the given FROM/WHERE/ORDER text and copies
        /// each result row, in read order, into a new WorkData in the buffer. It returns the number
        /// of rows stored; slots beyond that count keep their earlier contents, and callers use
        /// only the count. More rows than buffer slots throws.
        /// </summary>
        protected int DataReader(StringBuilder queryBase, WorkData[] workDataSet)
        {
            //
            // La requête
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT ");
            sb.Append(_Cache.SqlQueryFields);
            sb.Append(" ");
            sb.Append(queryBase.ToString());

            // Getting the data
            int nbWorkToDo = 0;
            WebService._Ctx.SQLReader(sb.ToString(), (result) =>
            {
                if (nbWorkToDo<workDataSet.Length)
                {
                    WorkData workData = new WorkData();
                    // FieldCount equals the alias count, so column positions line up with
                    // DataIndexes.
                    workData.PolarisData = new object[result.DataReader.FieldCount];
                    result.DataReader.GetValues(workData.PolarisData);
                    workDataSet[nbWorkToDo++] = workData;
                }
                else throw new Exception("plus de données à lire qu'attendues");
            });
            return nbWorkToDo;
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Synchronise un objet prototype sur PrestaShop à partir des données PolarisPrestaShopManager Id associées aux objets prototypes
        /// </summary>
        /// <param name="no_interne_polaris"></param>
        public void SyncOnPrestaShop(long no_interne_polaris)
        {
            // Loads just this row, with the exporter's usual WHERE still applied, into a one-slot
            // buffer and runs WorkOn with creation enabled; when no row comes back, nothing is
            // sent. The query takes the shape "FROM <from> WHERE <where> AND <id expr>  = 123
            // ORDER BY <order>".
            using (WebService._Ctx.Logs.Do("Synchronisation {0} n°{1}", ExporterName ,no_interne_polaris))
            {
                // initialisation variables
                int nbPreload = 0;
                WorkData[] pPSData = new WorkData[1];

                // Récupération des données
                using (WebService._Ctx.Logs.Do("Chargement données Polaris"))
                {
                    StringBuilder sb = new StringBuilder();

                    sb.Append("FROM ");
                    sb.Append(_Cache.SqlQueryFrom);

                    // Filtrage des données 
                    sb.Append(" WHERE ");
                    if (_Cache.SqlQueryWhere != null)
                    {
                        sb.Append(_Cache.SqlQueryWhere);
                        sb.Append(" AND ");
                    }
                    sb.Append(_Cache.SqlQueryFieldID);
                    sb.Append(" ");
                    sb.Append(" = ");
                    sb.Append(no_interne_polaris);

                    // ORDER BY
                    string orderBy = _Cache.SqlQueryOrderBy;
                    if (orderBy != null)
                    {
                        sb.Append(" ORDER BY ");
                        sb.Append(orderBy);
                    }

                    nbPreload = DataReader(sb, pPSData);
                }

                // Process a collection of data
                if (nbPreload > 0)
                    WorkOn(pPSData, nbPreload, true);
            }
        }

        /// <summary>
        /// Synchronise un objet prototype sur PrestaShop à partir des données PolarisPrestaShopManager Id associées aux objets prototypes
        /// </summary>
        /// <param name="no_interne_polaris"></param>
        public void SyncOnPrestaShop(params long[] no_interne_polaris)
        {
            // IDs are taken from a queue in chunks of at most MAX_POLARIS_RECORDS, each chunk
            // becoming one IN list; for example, 250 IDs with the default size give queries of
            // 100, 100 and 50.
            Queue<long> queueIDs = new Queue<long>();
            foreach (var v in no_interne_polaris) queueIDs.Enqueue(v);

            using (WebService._Ctx.Logs.Do("Synchronisation de certains {0}", ExporterName, StringSQL.GenerationIN(no_interne_polaris)))
            {
                // initialisation variables
                WorkData[] pPSData = new WorkData[MAX_POLARIS_RECORDS];
                int nbToDo = no_interne_polaris.Length;
                int nbDone = 0, nbPreload = nbToDo;

                while (queueIDs.Count > 0)
                {
                    nbPreload = 0;
                    WebService._Ctx.Logs.DoStep("({0}% - {1}/{2})", nbToDo == 0 ? 100 : nbDone * 100 / nbToDo, nbDone, nbToDo);

                    // Demande les données
                    using (WebService._Ctx.Logs.Do("Chargement données Polaris"))
                    {
                        StringBuilder sb = new StringBuilder();

                        sb.Append("FROM ");
                        sb.Append(_Cache.SqlQueryFrom);

                        // Filtrage des données 
                        sb.Append(" WHERE ");
                        if (_Cache.SqlQueryWhere != null)
                        {
                            sb.Append(_Cache.SqlQueryWhere);
                            sb.Append(" AND ");
                        }
                        sb.Append(_Cache.SqlQueryFieldID);
                        sb.Append(" ");
                        sb.Append(" IN (");
                        int i;
                        for (i = 0; (queueIDs.Count > 0) && (i < MAX_POLARIS_RECORDS); i++)
                        {
                            if (i != 0) sb.Append(", ");
                            sb.Append(queueIDs.Dequeue());
                        }
                        sb.Append(") ");

                        // ORDER BY
                        string orderBy = _Cache.SqlQueryOrderBy;
                        if (orderBy != null)
                        {
                            sb.Append(" ORDER BY ");
                            sb.Append(orderBy);
                        }

                        // WorkOn then runs even when a chunk returns no rows; with a count of 0 it
                        // sends nothing and creates nothing.
                        nbPreload = DataReader(sb, pPSData);
                    }

                    // Process a collection of data
                    WorkOn(pPSData, nbPreload, true);
                }
            }
        }

        /// <summary>
        /// Force une synchronisation en réinitialisant le mécanisme de synchronisation des exports.
        /// La prochaine synchronisation des modifications enverra tous les objets.
        /// </summary>
        public void MarkForResyncAll()
        {
            // Clears both position values in the category SyncChanges reads: MapLocalName, or the
            // class name when that is null or empty, plus "_syncinfo". SyncChanges then falls back
            // to its start values.
            string smappName = MapLocalName;
            if (smappName == null || smappName == "")
                smappName = GetType().Name;

            MegaMappageCategory cteInfo = WebService.Mappage.GetCategory(WebService._Ctx, smappName + "_syncinfo");
            cteInfo.Set(WebService._Ctx, __INFO_LAST_MODIF, "");
            cteInfo.Set(WebService._Ctx, __INFO_LAST_NO, "");
        }

        /// <summary>
        /// Pages through rows whose (last_modif, id) comes after the saved position, in ascending
        /// order, MAX_POLARIS_RECORDS at a time. After each page it saves the highest position
        /// reached, so a run stopped midway resumes after the last finished page. It returns the
        /// exportNew argument, not whether anything was sent.
        /// </summary>
        public bool SyncChanges(bool exportNew = false)
        {
            //
            // quick check before sync change for this entry
            //
            // On sort si pas de trigger sur la valeur pour le moment
            if (_Cache.SqlQueryFieldLastModif == null)
                return false;

            //
            // Debut de la syncronisation pour cet export
            //
            string lastModificationProperty = MapLocalName;
            if (lastModificationProperty == null || lastModificationProperty == "")
                lastModificationProperty = GetType().Name;

            MegaMappageCategory cteInfo = WebService.Mappage.GetCategory(WebService._Ctx, lastModificationProperty + "_syncinfo");

            using (WebService._Ctx.Logs.Do("Synchronisation des {0}", this.ExporterName))
            {
                //
                // Parcourt les objets modifiés depuis la derniere synchronisation
                //
                WorkData[] pPSData = new WorkData[MAX_POLARIS_RECORDS];
                //
                int nbDone;
                int nbPreload;
                // nbToDo and nbPreload start at 1 so the loop runs at least once; the real total
                // is fetched once a page holds more rows than nbToDo - nbDone.
                int nbToDo = nbPreload = 1;
                nbDone = 0;

                while (nbPreload > 0)
                {
                    //
                    // Demande les données
                    //
                    nbPreload = 0;
                    using (WebService._Ctx.Logs.Do("Chargement données Polaris"))
                    {
                        string sTLastModif = cteInfo.Interne2Externe(WebService._Ctx, __INFO_LAST_MODIF);
                        string sLastNoImported = cteInfo.Interne2Externe(WebService._Ctx, __INFO_LAST_NO);
                        long lNoImported = 0;
                        // With no saved date, a fixed start literal is used, and an id that is
                        // missing, "0" or unparsable falls back to "0".
                        if (sTLastModif == null || sTLastModif == "")
                            sTLastModif = "2000-01-01";
                        // Single quotes are doubled because the saved text is inlined as a SQL
                        // string literal.
                        sTLastModif = sTLastModif.Replace("'", "''");
                        if (sLastNoImported == null || sLastNoImported == "" || sLastNoImported == "0"
                            || !Int64.TryParse(sLastNoImported, out lNoImported))
                            sLastNoImported = "0";
                        StringBuilder sb = new StringBuilder();
                        sb.Append("FROM ");
                        sb.Append(_Cache.SqlQueryFrom);

                        // Filtrage des données par date
                        sb.Append(" WHERE ");
                        if (_Cache.SqlQueryWhere != null)
                        {
                            sb.Append(_Cache.SqlQueryWhere);
                            sb.Append(" AND ");
                        }
                        // Filtrage spécial pour les objets non publiés
                        if (_Cache.SqlQueryWherePublished != null)
                        {
                            sb.Append(_Cache.SqlQueryWherePublished);
                            sb.Append(" AND ");
                        }
                        // Keyset condition: last_modif after the saved value, or equal to it with
                        // a higher id. For example, a saved (T, 40) admits (T, 41) and anything
                        // after T, but not (T, 40) again.
                        sb.Append("(");
                        sb.Append(_Cache.SqlQueryFieldLastModif);
                        sb.Append(" > '");
                        sb.Append(sTLastModif);
                        sb.Append("' OR (");
                        sb.Append(_Cache.SqlQueryFieldLastModif);
                        sb.Append(" = '");
                        sb.Append(sTLastModif);
                        sb.Append("' AND ");
                        sb.Append(_Cache.SqlQueryFieldID);
                        sb.Append(" > ");
                        sb.Append(sLastNoImported);
                        sb.Append(")");
                        sb.Append(")");

                        // ORDER BY
                        StringBuilder sbOrderBy = new StringBuilder();
                        // Ordonné suivant la date puis suivant l'identifiant
                        sbOrderBy.Append(sb);
                        // Orders by the same pair as the condition so each page continues exactly
                        // where the saved position stops; the subclass order is appended after it.
                        sbOrderBy.Append(" ORDER BY ");
                        sbOrderBy.Append(_Cache.SqlQueryFieldLastModif);
                        sbOrderBy.Append(" ASC, ");
                        sbOrderBy.Append(_Cache.SqlQueryFieldID);
                        sbOrderBy.Append(" ASC");

                        // Potentiellement ordonné selon les entrées de la sous-classe
                        string orderBy = _Cache.SqlQueryOrderBy;
                        if (orderBy != null)
                        {
                            sbOrderBy.Append(", ");
                            sbOrderBy.Append(orderBy);
                        }

                        // LIMIT keeps each page within the buffer size, so DataReader does not run
                        // out of slots.
                        sbOrderBy.AppendFormat(" LIMIT {0}", MAX_POLARIS_RECORDS);

                        nbPreload = DataReader(sbOrderBy, pPSData);
                        // When a page holds more rows than the remaining estimate, the total is
                        // recounted from sb, which has no ORDER BY or LIMIT. nbDone restarts at 0
                        // because the new count covers only rows after the saved position.
                        if (nbPreload > nbToDo - nbDone)
                        {
                            nbToDo = GetTotalToDo(WebService._Ctx, sb);
                            nbDone = 0;
                        }
                    }

                    // Process a collection of data
                    if (nbPreload > 0)
                    {
                        WebService._Ctx.Logs.DoStep("({0}% - {1}/{2})", nbToDo == 0 ? 100 : nbDone * 100 / nbToDo, nbDone, nbToDo);
                        // Creation of unmatched rows happens only when exportNew is true.
                        RegisterItem riLastModif = WorkOn(pPSData, nbPreload, exportNew);
                        nbDone += nbPreload;
                        // Mettre à jour l'ensemble des informations de synchronisation 
                        if (!riLastModif.Empty)
                        {
                            // Enregistrement du numéro le plus gros
                            cteInfo.Set(WebService._Ctx, __INFO_LAST_MODIF, riLastModif.TLastModif);
                            // Both values come from one RegisterItem, the greatest pair by
                            // RegisterItem.Compare, and the next query starts just after it.
                            cteInfo.Set(WebService._Ctx, __INFO_LAST_NO, riLastModif.Id.ToString());
                        }
                    }
                }
            }

            return exportNew;
        }

        /// <summary>
        /// Returns null when MapLocalName is null. While the volatile property is null, it checks
        /// that the mapped object still exists: if it does, the property is set to true; if not,
        /// the mapping is deleted and null is returned.
        /// </summary>
        public string FindPrestaShopIDFor(long no_interne_polaris)
        {
            if (MapLocalName == null) return null;
            MegaMappageCategory mapCateg = WebService.Mappage.GetCategory(WebService._Ctx, MapLocalName);
            string strPrestaShopID = mapCateg.Interne2Externe(WebService._Ctx, no_interne_polaris);
            if (strPrestaShopID != null && mapCateg.GetCustomVolatilePropertyForNoInterne(WebService._Ctx, no_interne_polaris) == null)
            {
                // Il faut checker que le produit existe bien sur PrestaShop
                if (CreatePrestaShopObject().Exists(strPrestaShopID))
                    mapCateg.SetCustomVolatilePropertyForNoInterne(WebService._Ctx, no_interne_polaris, true);
                else
                {
                    // Le produit n'existe plus sur PrestaShop
                    mapCateg.Delete(WebService._Ctx, no_interne_polaris);
                    strPrestaShopID = null;
                }
            }
            return strPrestaShopID;
        }

        /// <summary>
        /// When no mapping is found, syncs the row, creating it if needed, then looks the ID up
        /// again. It can still return null if the row is filtered out or creation yields no ID.
        /// </summary>
        public string AssureExistsOnPrestashopFor(long no_interne_polaris)
        {
            string result = FindPrestaShopIDFor(no_interne_polaris);
            if (result == null)
            {
                SyncOnPrestaShop(no_interne_polaris);
                result = FindPrestaShopIDFor(no_interne_polaris);
            }
            return result;
        }

        #endregion
    }
}
