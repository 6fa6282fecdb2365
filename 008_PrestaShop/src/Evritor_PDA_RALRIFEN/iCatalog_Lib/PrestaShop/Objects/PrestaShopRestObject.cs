/*
 * Provides the REST plumbing shared by the PrestaShop business objects. It builds resource URLs
 * from the configured base URL, the collection name and the current ID, and runs list, read,
 * create, update, exists and delete requests through the web client supplied by the owning
 * service. Request bodies come from the abstract OnStoring, single responses go to OnLoading, and
 * listings go to OnForEach, so subclasses only deal with serialization. The ID and the loaded flag
 * are the shared state, and Update refuses to run until Load, Store or an iteration has set that
 * flag. Every caught WebException, except a 404 in Load and Exists, is rethrown wrapped in a
 * PrestaShopException.
 */
using LoadResources;
using NetworkLayer.Utilitaires;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using TemplateObjet;

namespace sydaZo.PrestaShop.Objects
{
    /// <summary>
    /// Représente un Objet métier de prestashop.
    /// </summary>
    public abstract class PrestaShopRestObject
    {
		/// <summary>
		/// Service PrestaShop ayant permis de récupérer cet objet.
		/// </summary>
        public readonly PrestaShopWebService WebService;

        /// <summary>
        /// Récupère l'ID de l'objet PrestaShop.
        /// </summary>
        public string ID
        {
            get { return _PrestaShopID; }
        }
        /// <summary>
        /// Null or empty means the record does not exist on the server yet; it is set by Load, by
        /// XML import through __SetPrestaShopID, or by Store after Create.
        /// </summary>
        private string _PrestaShopID;

        /// <summary>
        /// Nom de ressource de cet objet REST (exemple = categories)
        /// </summary>
        public abstract string OutsideType
        {
            get;
        }

        /// <summary>
        /// Indique si l'objet a été chargé ou si il est en création.
        /// </summary>
        public bool IsOnCreation
        {
            // Both null and empty count as not created, so Store chooses Create and Delete does
            // nothing for either.
            get { return _PrestaShopID == null || _PrestaShopID == ""; }
        }

        public PrestaShopRestObject(PrestaShopWebService webService)
        {
            WebService = webService;
        }
        
        /// <summary>
        /// Evite les soucis d'implémentation NVI (pour disponible que dans la même assembly)...
        /// </summary>
        /// <param name="id"></param>
        internal void __SetPrestaShopID(string id)
        {
            // Lets code in this assembly, such as the XML import, set the ID without a public
            // setter; PrepareForEach and OnForEach pass null here so that URLs point at the
            // collection.
            _PrestaShopID = id;
        }

        #region REST Query request !
        
        /// <summary>
        /// Builds the URL by plain concatenation: the configured URL, then the collection name and
        /// "/", then the ID and "/" unless rootURL is set or no ID is known. For example, with
        /// OutsideType "taxes" and ID "7" the result is the configured URL followed by "taxes/7/",
        /// and with rootURL true it is the configured URL followed by "taxes/". No separator is
        /// inserted after the configured URL.
        /// </summary>
        protected virtual string GetResourceURL(string prestaShopID = null, bool rootURL = false)
        {
            // A null argument falls back to the object's own ID, so passing null targets this
            // object while passing an ID targets another record of the same type.
            prestaShopID = prestaShopID ?? this._PrestaShopID;
            
            var strBldr = new StringBuilder();
            strBldr.Append(this.WebService.Configuration._SpecificConfig.URL);
            strBldr.Append(OutsideType);
            strBldr.Append("/");
            if (!rootURL && prestaShopID != null)
            {
                strBldr.Append(prestaShopID);
                strBldr.Append("/");
            }
            return strBldr.ToString();
        }

        #endregion

        #region QueryID

        /// <summary>
        /// Interroge prestashop, les filtres peuvent être utilisé pour récupérer seulement certains éléments
        /// Exemple : query("name[DIRECTION]", "id_parent[145]");
        /// </summary>
        /// <param name="filters"></param>
        /// <returns></returns>
        public System.Collections.Generic.List<string> QueryID(params IFilter[] filters)
        {
            // Collects only the IDs of matching records, in response order, without loading them;
            // elements with no id attribute or an empty one are skipped.
            var result = new System.Collections.Generic.List<string>();
            
            var wbClt = WebService.GetWebClient();
            var strBldr = new StringBuilder();
            // The collection root is queried even when this object has an ID; each non-null filter
            // appends its own part after the "?", and a null filter array sends the bare list
            // request.
            strBldr.Append(GetResourceURL(null, true));
            strBldr.Append("?");
            
            if (filters != null)
                foreach (IFilter filter in filters)
                    if (filter != null) filter.CompleteQuery(strBldr);

            try
            {
                using (Stream webStream = WebService.CopyAndCloseToTmpStream(wbClt.OpenRead(strBldr.ToString())))
                {
                    var xmlSettings = new XmlReaderSettings();
                    xmlSettings.IgnoreWhitespace = true;
                    xmlSettings.IgnoreComments = true;

                    using (XmlReader strReader = XmlReader.Create(webStream, xmlSettings))
                    {
                        WebService.ReadHeader(strReader, webStream);
                        WebService.SkipToNextXmlElement(strReader, null);
                        // After the header, the reader walks the document: on each element it
                        // takes the id attribute if present and skips to the next element,
                        // otherwise it reads on until the document ends.
                        while (strReader.NodeType != XmlNodeType.None)
                        {
                            if (strReader.NodeType == XmlNodeType.Element)
                            {
                                if (strReader.MoveToAttribute("id"))
                                {
                                    var prestaShopId = strReader.Value;
                                    if (prestaShopId != null && prestaShopId != "")
                                        result.Add(prestaShopId);
                                }
                                WebService.SkipToNextXmlElement(strReader, null);
                            }
                            else if (!strReader.Read()) break;
                        }
                    }
                }
            }
            catch (System.Net.WebException e)
            {
                // Network and HTTP errors are wrapped with this object for context; other
                // exceptions, such as XML parsing errors, pass through unchanged.
                throw new PrestaShopException(e, this);
            }

            return result;
        }

        #endregion

        #region CRUD calls...

        /// <summary>
        /// Charge l'objet d'après son prestashop id...
        /// </summary>
        /// <param name="prestaShopID"></param>
        /// <returns></returns>
        public bool Load(string prestaShopID)
        {
            // The ID is stored before the request because GetResourceURL(null) builds the URL from
            // it, and it stays set even if the request fails; the loaded flag is cleared first so
            // that an earlier success cannot survive a failed load.
            _PrestaShopID = prestaShopID;
            _Loaded = false;

            var wbClt = WebService.GetWebClient();

            try
            {
                // The copied response body is handed to OnLoading, which imports the fields, and
                // only after parsing succeeds is the object marked loaded.
                var req = wbClt.GetWebRequest(GetResourceURL(null), null);
                using (WebResponse response = req.GetResponse())
                    using (Stream loadStream = WebService.CopyAndCloseToTmpStream(response.GetResponseStream()))
                        OnLoading(loadStream);
                _Loaded = true;
            }
            catch (System.Net.WebException e)
            {
                var webResponse = e.Response as System.Net.HttpWebResponse;
                // A 404 means the record does not exist and is reported as false; any other HTTP
                // status or network failure is wrapped and thrown.
                if (webResponse != null && webResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return false;
                
                throw new PrestaShopException(e, this);
            }

            return _Loaded;
        }

        /// <summary>
        /// Création un nouvelle entitée depuis l'objet !
        /// </summary>
        public virtual string Create()
        {
            if (WebService.Version >= new Version("1.6.0.6"))
            {
                using (var ms = new MemoryStream())
                {
                    // OnStoring's modified flag is ignored here, so a new object is always sent
                    // even when none of its fields changed.
                    OnStoring(ms);
                    ms.Flush();
                    // The size is logged in whole kilobytes by integer division, so a 1500-byte
                    // body is logged as 1ko.
                    WebService._Ctx.Logs.Info(String.Format("Création de {0} ({1}ko)", this.ToString(), ms.Length / 1024), null);

                    // The stream must be rewound after writing, otherwise CopyTo would start at
                    // the end and send an empty body.
                    ms.Seek(0, SeekOrigin.Begin);
                    var wbClt = WebService.GetWebClient();

                    try
                    {
                        var req = wbClt.GetWebRequest(GetResourceURL(null), "post");
                        req.Method = WebRequestMethods.Http.Post;

                        using (var s = req.GetRequestStream())
                            ms.CopyTo(s);

                        using (var response = req.GetResponse())
                            using (Stream createdStream = WebService.CopyAndCloseToTmpStream(response.GetResponseStream()))
                                OnLoading(createdStream);
                    }
                    catch (System.Net.WebException e)
                    {
                        throw new PrestaShopException(e, this);
                    }
                }
            }
            else
            {
                var nameValueCollection = new NameValueCollection();
                long outStreamTotalLength = 0;

                using (var ms = new MemoryStream())
                {
                    OnStoring(ms);
                    ms.Flush();
                    outStreamTotalLength += ms.Length;
                    // The form field holds the generated XML decoded as UTF-8 text;
                    // outStreamTotalLength only feeds the log line.
                    nameValueCollection.Add("xml", (Encoding.UTF8.GetString(ms.ToArray())));
                }

                WebService._Ctx.Logs.Info(String.Format("Création de {0} ({1}ko)", this.ToString(), outStreamTotalLength / 1024), null);

                var wbClt = WebService.GetWebClient();
                
                try
                {
                    var respData = wbClt.UploadValues(GetResourceURL(null), nameValueCollection);
                    using (var ms = new MemoryStream(respData))
                        OnLoading(ms);
                }
                catch (System.Net.WebException e)
                {
                    throw new PrestaShopException(e, this);
                }
            }

            WebService._Ctx.Logs.Info(String.Format("  => ID prestashop PS#{0}", _PrestaShopID), null);

            // This is the ID read from the server's reply; if the reply has no id element, the ID
            // keeps its previous value.
            return _PrestaShopID;
        }

        /// <summary>
        /// Test l'existance de l'ID !
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public virtual bool Exists(string ID)
        {
            // Checks a record of the same type by sending HEAD to its URL: any successful response
            // means it exists, a 404 means it does not, and other failures are thrown. Passing
            // null checks this object's own ID, and this object's state is not changed.
            var wbClt = WebService.GetWebClient();

            try
            {
                using (wbClt.Head(GetResourceURL(ID)))
                    return true;
            }
            catch(System.Net.WebException e)
            {
                if (e.Response is System.Net.HttpWebResponse && ((System.Net.HttpWebResponse)e.Response).StatusCode == HttpStatusCode.NotFound)
                    return false;

                throw new PrestaShopException(e, this);
            }
        }

        /// <summary>
        /// Mise à jour d'une entité depuis son contenu...
        /// </summary>
        /// <returns></returns>
        public virtual void Update()
        {
            // The loaded flag is set only by Load, Store or ForEach, so an object never read from
            // or written to the server is refused.
            if (!_Loaded)
                throw new LException("Vous devez charger la ressource avant de la modifier !");

            using (var ms = new MemoryStream())
            {
                // When OnStoring reports that no field changed, nothing is sent and the object
                // keeps its current values.
                if (!OnStoring(ms))
                    return;

                ms.Flush();
                WebService._Ctx.Logs.Info(String.Format("Mise à jour de {0} / PS#{1} ({2}ko)", this.ToString(), this.ID, ms.Length / 1024), null);

                ms.Seek(0, SeekOrigin.Begin);
                
                var wbClt = WebService.GetWebClient();
                try
                {
                    // Sends the XML with PUT to the object's own URL, then reloads the fields from
                    // the reply so the local copy matches what the server stored.
                    var req = wbClt.GetWebRequest(GetResourceURL(null), "put");
                    req.Method = WebRequestMethods.Http.Put;

                    using (var s = req.GetRequestStream())
                        ms.CopyTo(s);

                    using (var response = req.GetResponse())
                        using (Stream loadStream = WebService.CopyAndCloseToTmpStream(response.GetResponseStream()))
                            OnLoading(loadStream);
                }
                catch (System.Net.WebException e)
                {
                    throw new PrestaShopException(e, this);
                }
            }
        }

        /// <summary>
        /// Sauvegarde les informations dans prestashop... Si l'ID est vide alors création de l'object sinon update !
        /// </summary>
        public virtual string Store()
        {
            // An object without an ID is created and marked loaded so that later Store calls
            // update it; otherwise Update runs, which throws if the object was never loaded.
            if (IsOnCreation)
            {
                _PrestaShopID = Create();
                _Loaded = true;
            }
            else Update();

            return this._PrestaShopID;
        }

        /// <summary>
        /// Supprime l'entitée PrestaShop (ne supprime pas l'objet lui-même)
        /// </summary>
        public virtual void Delete()
        {
            // Objects that were never created are skipped without any request.
            if (IsOnCreation)
                return;

            var wbClt = WebService.GetWebClient();

            try
            {
                WebService._Ctx.Logs.Info(String.Format("Effacement de {0}", ToString()), null);
                // UploadString with the DELETE method and an empty body removes the record; the
                // local ID and fields are left as they were, so IsOnCreation stays false
                // afterwards.
                wbClt.UploadString(GetResourceURL(null), "DELETE", "");
            }
            catch (System.Net.WebException e)
            {
                throw new PrestaShopException(e, this);
            }
        }

        #endregion

        #region ForEach in service !

        /// <summary>
        /// Obtient un stream avec la liste des objets a procéssé par forEach... (utilisé généralement en interne)
        /// </summary>
        /// <param name="filters"></param>
        /// <param name="sorts"></param>
        /// <param name="stepLoading"></param>
        /// <param name="limitStart"></param>
        /// <param name="countMax"></param>
        /// <returns></returns>
        public Stream PrepareForEach(System.Collections.Generic.IEnumerable<IFilter> filters = null, string sorts = null, 
                bool stepLoading = false, int limitStart = 0, int countMax = 0)
        {
            // The whole download runs inside a logging scope, and with stepLoading each chunk read
            // adds a progress step.
            using (WebService._Ctx.Logs.Do("Téléchargement «{0}» depuis PrestaShop", this.ToString()))
            {
                if (stepLoading)
                    WebService._Ctx.Logs.DoStep("Attente prestashop");

                // Clearing the ID makes GetResourceURL(null) return the collection URL; the object
                // then counts as new until parsed records set an ID again.
                __SetPrestaShopID(null);

                var wbClt = WebService.GetWebClient();
                var strBldr = new StringBuilder();
                strBldr.Append(GetResourceURL(null));
                // display=full requests complete records, which OnForEach then imports field by
                // field.
                strBldr.Append("?display=full&");
                if (filters != null)
                    foreach (IFilter filter in filters)
                        if (filter != null) filter.CompleteQuery(strBldr);
                if (sorts != null)
                {
                    // The sort text is wrapped in brackets here, so callers pass it without them;
                    // for example "name_ASC" becomes "&sort=[name_ASC]".
                    strBldr.Append("&sort=[");
                    strBldr.Append(sorts);
                    strBldr.Append("]");
                }
                // Paging is added only when the count is positive: limitStart 2000 and countMax
                // 1000 give "&limit=2000,1000", while countMax 0 fetches every matching record in
                // one response.
                if (limitStart >= 0 && countMax > 0)
                    strBldr.AppendFormat("&limit={0},{1}", limitStart, countMax);

                // The whole response is buffered before parsing; the caller owns the returned
                // stream, which is rewound to the start, and must dispose it.
                var ms = TemplateObjet.TmpStream.CreateWithMb(10);
                
                try
                {
                    using (var s = wbClt.OpenRead(strBldr.ToString()))
                    {
                        if (stepLoading)
                        {
                            // Progress mode reads in 64 KB chunks and logs the running total in
                            // kilobytes after each chunk; for example, 200000 bytes read so far
                            // logs "195ko".
                            byte[] buffer = new byte[64 * 1024];
                            int r = 1;
                            long totalBytes = 0;
                            while (r > 0)
                            {
                                r = s.Read(buffer, 0, buffer.Length);
                                if (r > 0)
                                {
                                    totalBytes += r;
                                    WebService._Ctx.Logs.DoStep("{0}ko", totalBytes / 1024);
                                    ms.Write(buffer, 0, r);
                                }
                            }
                        }
                        else s.CopyTo(ms);
                    }
                }
                catch (System.Net.WebException e)
                {
                    throw new PrestaShopException(e, this);
                }

                ms.Flush(); ms.Seek(0, SeekOrigin.Begin);
                return ms;
            }
        }

        /// <summary>
        /// The callback takes no argument: each record is imported into this same instance just
        /// before the call, so the callback reads the current field values and must copy anything
        /// it wants to keep.
        /// </summary>
        public void ForEach(ThreadStart callback, System.Collections.Generic.IEnumerable<IFilter> filters = null, string sorts = null,
                bool stepLoading = false, int limitStart = 0, int countMax = 0)
        {
            // A positive countMax fetches that single range. Otherwise records are fetched in
            // pages of 1000 from limitStart until a page holds fewer than 1000; for example, 2500
            // records give pages of 1000, 1000 and 500, and exactly 2000 records need a third
            // request that returns 0.
            if (countMax > 0) 
            {
                using (var ms = PrepareForEach(filters, sorts, stepLoading, limitStart, countMax))
                    ForEach(ms, callback);
            }
            else
            {
                const int iteratorCount = 1000;
                int cntMax = iteratorCount;
                var limStart = limitStart;
                    
                // Offset paging needs a stable order, so id_ASC is used when no sort is given; a
                // given sort gets "id_ASC" inserted before each "]" it contains.
                if (sorts == null) sorts = "id_ASC";
                else sorts = sorts.Replace("]", "id_ASC]");

                while (cntMax == iteratorCount)
                {
                    using (var ms = PrepareForEach(filters, sorts, stepLoading, limStart, iteratorCount))
                    {
                        cntMax = ForEach(ms, callback);
                        // The offset advances by the number of records actually parsed, not by the
                        // page size.
                        limStart += cntMax;
                    }
                }
            }
        }

        /// <summary>
        /// Obtient un stream avec la liste des objets indiqué par prestashop (filtres / trie / etc.). La liste d'objet est décryptée xml par xml et un callback est déclenché pour chaque objet décrypté. 
        /// </summary>
        /// <param name="workOnStream"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public int ForEach(Stream workOnStream, ThreadStart callback)
        {
            // Marking the object loaded lets the callback call Update on each record while it is
            // being visited.
            this._Loaded = true;
            return this.OnForEach(workOnStream, callback);
        }

        #endregion

        #region EVENT

        /// <summary>
        /// Subclass hooks: OnLoading imports one record from a response body, OnStoring writes the
        /// request body and returns whether anything changed, and OnForEach parses a listing, calls
        /// the callback once per record and returns the count.
        /// </summary>
        protected abstract void OnLoading(Stream dataStream);
        protected abstract bool OnStoring(Stream outStream);
        protected abstract int OnForEach(Stream inStream, ThreadStart callback);

        #endregion

        /// <summary>
        /// Set only after a successful Load, a Store or a ForEach, and cleared at the start of
        /// Load; Update depends on it.
        /// </summary>
        private bool _Loaded;
    }
}
