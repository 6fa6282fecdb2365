/*
 * Handles images stored under PrestaShop's "images/..." REST paths as raw binary data, not XML.
 * The image bytes are held in _ImageData, which PrepareImage or OnLoading fills and OnStoring
 * writes out. Create posts them as multipart form data and works out the new ID from the response.
 * Update is a Delete followed by a Create, and Exists and GetExistingImages query the server
 * without touching _ImageData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Xml;

namespace sydaZo.PrestaShop.Objects
{
    public class Image : PrestaShopRestObject
    {
        /// <summary>
        /// The stream whose bytes are uploaded. It is null until PrepareImage or OnLoading sets it,
        /// and IsReady reports this.
        /// </summary>
        Stream _ImageData;
        public bool IsReady => _ImageData != null;

        /// <summary>
        /// Example: imageBase "products" with referencedObjectID "12" gives _ImageBase
        /// "products/12", so OutsideType is "images/products/12".
        /// </summary>
        public override string OutsideType => "images/" + _ImageBase;

        string _ImageBase;
        /// <summary>
        /// When true, Create reads the new image's ID from the server response. When false, Create
        /// returns _ReferencedID instead.
        /// </summary>
        bool _Diapo;
        string _ReferencedID;

        public override string ToString()
        {
            return string.Format("Photo de {0}", _ImageBase);
        }

        public Image(PrestaShopWebService webService, string imageBase, string referencedObjectID, bool diapo)
            : base(webService)
        {
            // With _ImageBase still null, += yields imageBase itself. The referenced ID, if given,
            // is then appended as a path segment.
            _ImageBase += imageBase;
            _Diapo = diapo;
            _ReferencedID = referencedObjectID;
            if (referencedObjectID != null)
            {
                _ImageBase = _ImageBase + "/" + referencedObjectID;
            }
        }

        protected override bool OnStoring(Stream outStream)
        {
            // Rewinds first because OnLoading leaves the MemoryStream positioned at its end and a
            // stream passed to PrepareImage may have been read already. The stream must therefore
            // be seekable.
            _ImageData.Seek(0, SeekOrigin.Begin);
            _ImageData.CopyTo(outStream);
            return true;
        }

        protected override void OnLoading(Stream dataStream)
        {
            // Copies into a new MemoryStream so the image bytes stay available after the source
            // stream is closed.
            _ImageData = new MemoryStream();
            dataStream.CopyTo(_ImageData);
        }

        /// <summary>
        /// Lists the IDs that the server reports under this image path. Example: three image
        /// elements with id attributes "3", "5" and "5" give the set {3, 5}. Image elements without
        /// an id attribute are skipped.
        /// </summary>
        public HashSet<string> GetExistingImages()
        {
            var serverImages = new HashSet<string>();
            try
            {
                var client = WebService.GetWebClient();
                using (var inStream = WebService.CopyAndCloseToTmpStream(client.OpenRead(GetResourceURL())))
                {
                    var settings = new XmlReaderSettings()
                    {
                        IgnoreWhitespace = true,
                        IgnoreComments = true
                    };
                    using (var reader = XmlReader.Create(inStream, settings))
                    {
                        WebService.ReadHeader(reader, inStream);

                        // Element names are compared in lowercase. If no "images" element exists,
                        // Read returns false at the end of the document and the loop exits.
                        while (reader.LocalName.ToLower() != "images")
                        {
                            if (!reader.Read())
                                break;
                        }
                        WebService.SkipToNextXmlElement(reader);
                        while (reader.LocalName.ToLower() == "image")
                        {
                            if (reader.HasAttributes)
                            {
                                if (reader.MoveToAttribute("id"))
                                {
                                    var refID = reader.Value;
                                    serverImages.Add(refID);
                                }
                            }

                            // Stops once no further element can be reached, so a trailing
                            // non-image element also ends the loop.
                            if (!WebService.SkipToNextXmlElement(reader))
                                break;
                        }
                    }
                }
            }
            catch (WebException wex)
            {
                // Transport errors are wrapped together with this object so the caller knows which
                // resource failed.
                throw new PrestaShopException(wex, this);
            }

            return serverImages;
        }

        /// <summary>
        /// Issues a HEAD request and disposes the result at once, so no body is read. Any
        /// successful response counts as existing.
        /// </summary>
        public override bool Exists(string ID)
        {
            try
            {
                using (var outStream = WebService.GetWebClient().Head(GetResourceURL(ID)))
                {
                }
                return true;
            }
            catch (WebException wcx)
            {
                var resp = wcx.Response as HttpWebResponse;
                if (resp != null)
                    if (resp.StatusCode == HttpStatusCode.NotFound ||
                        resp.StatusCode == HttpStatusCode.BadRequest || // Parfois ce statut est renvoyé pour un image non trouvée.
                        resp.StatusCode == HttpStatusCode.InternalServerError /*1.4*/)
                        // Mais comme il peut être renvoyé dans d'autres cas, comme l'erreur serveur quand on active le mode debug :(
                        return false;

                // Any other status, or a failure with no HTTP response, is rethrown with its
                // original stack trace.
                throw;
            }
        }

        /// <summary>
        /// The stream is kept as given, not copied. It must stay open and seekable until Create or
        /// Update has run.
        /// </summary>
        public void PrepareImage(Stream ImageSrc)
        {
            _ImageData = ImageSrc;
        }

        /// <summary>
        /// Requires _ImageData to be set first, since its Length is read for the log line.
        /// </summary>
        public override string Create()
        {
            string id = null;

            WebService._Ctx.Logs.Info(string.Format("Création de {0} ({1}O)", ToString(), _ImageData.Length));

            var client = WebService.GetWebClient();

            // The boundary comes from the current UTC tick count, so it changes from one upload to
            // the next.
            var bound = "Bound" + DateTime.UtcNow.Ticks.ToString();;
            var request = client.GetWebRequest(GetResourceURL(null), "post");

            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + bound;
            // Redirects are not followed so that a 302 Found response, together with its location
            // header, reaches the ID parsing below.
            request.AllowAutoRedirect = false;

            try
            {
                using (var outStream = request.GetRequestStream())
                {
                    using (StreamWriter sw = new StreamWriter(outStream))
                    {
                        sw.WriteLine("--{0}", bound);
                        sw.WriteLine("Content-Disposition: form-data; name=\"{0}\"; filename=\"photo{1}.jpg\";",
                            "image", bound);
                        sw.WriteLine("Content-Type: image/jpeg");
                        sw.WriteLine();
                        // Flushes the part headers into the request stream before OnStoring writes
                        // raw image bytes to the same stream. Without this, the bytes would come
                        // ahead of the headers.
                        sw.Flush();
                        OnStoring(outStream);
                        sw.WriteLine();
                        // Closes the multipart body. Disposing the StreamWriter then also closes
                        // the request stream, and only after that is the response requested.
                        sw.WriteLine("--{0}--", bound);
                    }

                    var response = request.GetResponse() as HttpWebResponse;
                    try
                    {
                        if (_Diapo)
                        {
                            if (WebService.Version >= PrestaShopWebService.Version15)
                            {
                                using (var respStream = WebService.CopyAndCloseToTmpStream(response.GetResponseStream()))
                                {
                                    var settings = new XmlReaderSettings()
                                    {
                                        IgnoreComments = true,
                                        IgnoreWhitespace = true
                                    };
                                    using (var reader = XmlReader.Create(respStream, settings))
                                    {
                                        WebService.ReadHeader(reader, respStream);
                                        // Scans every element of the response. Each "id" element
                                        // found overwrites id, so the last one wins.
                                        while(WebService.SkipToNextXmlElement(reader))
                                        {
                                            if ((reader.NodeType == XmlNodeType.Element) && (reader.LocalName.ToLower() == "id"))
                                            {
                                                id = reader.ReadElementContentAsString();
                                            }
                                        }
                                    }
                                }
                            }
                            else if (response.StatusCode == HttpStatusCode.Found)
                            {
                                // The scheme is removed from both URLs before they are compared,
                                // so http and https forms still match. Every occurrence of the
                                // resource URL is removed from the location, and so are any
                                // quotes.
                                string idOfCreatedItem = response.Headers["location"].Replace("http://", "").Replace("https://", "");
                                string actual_url = GetResourceURL().Replace("http://", "").Replace("https://", "");
                                id = idOfCreatedItem.Replace(actual_url, "").Replace("\"", "");
                            }
                        }
                        else
                        {
                            // A non-diapo image takes the ID of the object it is attached to,
                            // which is null if no referenced ID was given.
                            id = _ReferencedID;
                        }
                    }
                    finally
                    {
                        response.Close();
                    }
                }
            }
            catch (WebException wex)
            {
                throw new PrestaShopException(wex, this);
            }

            if (id == null)
            {
                // This covers a non-diapo image without a referenced ID, a response with no "id"
                // element, and a pre-1.5 server that answered without 302 Found. The exception is
                // raised outside the try block, so it is not wrapped in PrestaShopException.
                throw new Exception("Impossible de rétribuer l'ID de la photo générée !");
            }

            return id;
        }

        public override void Delete()
        {
            var client = WebService.GetWebClient();
            try
            {
                WebService._Ctx.Logs.Info(string.Format("Effacement de {0}", ToString()));
                // Sends an HTTP DELETE with an empty body to this image's resource URL.
                client.UploadString(GetResourceURL(), "DELETE", "");
            }
            catch (WebException wex)
            {
                throw new PrestaShopException(wex, this);
            }
        }

        public override void Update()
        {
            // The image is deleted before it is uploaded again. If Create then fails, the server
            // is left without the image, and the new ID that Create returns is not kept.
            this.Delete();
            this.Create();
        }

        protected override int OnForEach(Stream inStream, ThreadStart callback)
        {
            // Images cannot be enumerated through the base class's ForEach path.
            throw new NotSupportedException();
        }
    }
}
