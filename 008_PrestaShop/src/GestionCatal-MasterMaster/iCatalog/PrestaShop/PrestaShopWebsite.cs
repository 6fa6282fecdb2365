/*
 * Holds the error and filter types used around calls to the PrestaShop web service.
 * PrestaShopError turns a WebException into a code and a readable message, which
 * PrestaShopException then carries as its own message. DateFilterRange and FilterRange each append
 * one filter parameter to a query string being built. PrestaShopReponseNonAttendue builds its
 * message from the last query and the start of the server's response.
 */
namespace sydaZo.PrestaShop
{
    using LoadResources;
    using TemplateObjet.API;
    using RepCommon;
    using sydaZo.PrestaShop.Objects;
    using sydaZo.PrestaShop.Sync;
    using RepGestionBase;
    using RepMetier;
    using NetworkLayer.Utilitaires;
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;

    /// <summary>
    /// Code stays 0 unless the response body parsed as a PrestaShop XML error.
    /// </summary>
    public class PrestaShopError
    {
        public int Code { get { return this._ErrCode; } }

        private string _Message;

        private string _SourceID;

        /// <summary>
        /// Prefixes the object description and its PrestaShop ID when the error came from an XML
        /// REST object.
        /// </summary>
        public string Message
        {
            get
            {
                if (this._SourceID != null)
                {
                    return this._SourceID + " : " + this._Message;
                }
                else
                {
                    return this._Message;
                }
            }
        }

        private int _ErrCode;

        /// <summary>
        /// Tries several sources in order: the exception message when there is no response, then a
        /// status-based text when the body is empty. Next come the code and message from an XML
        /// error body, and finally the text between &lt;body&gt; and &lt;/body&gt; of an HTML page.
        /// The outer catch supplies a generic message if any step throws.
        /// </summary>
        public static PrestaShopError CreateFrom(WebException ex, PrestaShopRestObject source)
        {
            PrestaShopError error = new PrestaShopError();
            try {
                PrestaShopXmlRestObject xmlSrc = source as PrestaShopXmlRestObject;
                if (xmlSrc != null)
                {
                    error._SourceID = xmlSrc.ToString() + " PS #" + xmlSrc.ID;
                }
                // Without a response, as on a failed connection, only the exception's own message
                // is available.
                if (ex.Response == null)
                {
                    error._Message = ex.Message;
                }
                else
                {
                    using (StreamReader sr = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        error._Message = sr.ReadToEnd();
                    }

                    if (error._Message == null || error._Message == "")
                    {
                        HttpWebResponse resp = ((HttpWebResponse)ex.Response);
                        HttpStatusCode code = resp.StatusCode;
                        // 401 and 403 are both reported as an unrecognised key; other statuses
                        // show the code and its description.
                        switch (code)
                        {
                            case HttpStatusCode.Unauthorized:
                            case HttpStatusCode.Forbidden:
                                error._Message = "Clé PrestaShop non reconnue";
                                break;
                            case HttpStatusCode.ServiceUnavailable:
                                error._Message = "Service non disponible pour le moment";
                                break;
                            default:
                                error._Message = code + " : " + resp.StatusDescription;
                                break;
                        }
                    }
                    else
                    {
                        XmlDocument doc = new XmlDocument();
                        // A null XmlResolver keeps LoadXml from fetching external DTDs or
                        // entities.
                        doc.XmlResolver = null;

                        try
                        {
                            doc.LoadXml(error._Message);
                            // Expects the XML declaration as the first child, then the root, its
                            // first child and that child's first child, whose first two children
                            // hold the code and the message; any other shape throws into the HTML
                            // fallback.
                            System.Xml.XmlNode node = doc.ChildNodes[1].ChildNodes[0].ChildNodes[0];
                            error._ErrCode = Convert.ToInt32(node.ChildNodes[0].InnerText);
                            error._Message = node.ChildNodes[1].InnerText;
                        }
                        catch
                        {
                            // The tag must appear after position 0; the 6 skipped characters are
                            // "<body>" itself, and the text is then cut before "</body>" when
                            // present. A body without the tag is kept whole.
                            int html = error._Message.IndexOf("<body>");
                            if (html > 0)
                            {
                                error._Message = error._Message.Substring(html + 6);
                                html = error._Message.IndexOf("</body>");
                                if (html > 0)
                                {
                                    error._Message = error._Message.Substring(0, html);
                                }
                            }
                        }
                    }
                }
            } catch {
                // Reached if reading the response or the HttpWebResponse cast fails; the error is
                // still returned rather than thrown.
                error._Message = "Erreur inconnue !";
            }
            return error;
        }
    }

    public class DateFilterRange : IFilter
    {
        public string PropertyName;
        public DateTime StartRange;
        public DateTime EndRange;

        /// <summary>
        /// Defaults the end of the range to one day after the current UTC time.
        /// </summary>
        public DateFilterRange(string property, DateTime start) : this(property, start, DateTime.UtcNow.AddDays(1))
        {

        }

        public DateFilterRange(string property, DateTime start, DateTime end)
        {
            PropertyName = property;
            StartRange = start;
            EndRange = end;
        }

        /// <summary>
        /// Appends &amp;filter[name]=[start,end]&amp;date=1, with both bounds in yyyy-MM-dd
        /// HH:mm:ss form and the DateTime values used as given, with no time zone conversion.
        /// </summary>
        public void CompleteQuery(StringBuilder str)
        {
            str.Append("&");
            str.Append("filter[");
            str.Append(PropertyName);
            str.Append("]=");
            str.Append("[");
            str.Append(StartRange.ToString("yyyy-MM-dd HH:mm:ss"));
            str.Append(",");
            str.Append(EndRange.ToString("yyyy-MM-dd HH:mm:ss"));
            str.Append("]");
            str.Append("&date=1");
        }
    }

    public class FilterRange : IFilter
    {
        public string PropertyName;
        public string StartRange;
        public string EndRange;

        public FilterRange(string property, string start, string end = null)
        {
            PropertyName = property;
            StartRange = start;
            EndRange = end;
        }

        /// <summary>
        /// With no end the filter is an exact value, &amp;filter[name]=value; otherwise it is a
        /// bracketed range [start,end]. Values go through Uri.EscapeDataString; the property name
        /// does not.
        /// </summary>
        public void CompleteQuery(StringBuilder str)
        {
            str.Append("&");
            str.Append("filter[");
            str.Append(PropertyName);
            str.Append("]=");
            if (EndRange == null)
            {
                str.Append(Uri.EscapeDataString(StartRange));
            }
            else
            {
                str.Append("[");
                str.Append(Uri.EscapeDataString(StartRange));
                str.Append(",");
                str.Append(Uri.EscapeDataString(EndRange));
                str.Append("]");
            }
        }
    }

    public class PrestaShopProductIDBug : LException
    {
        public PrestaShopProductIDBug(string combinationID) : base("Une version défectueuse de PrestaShop ou une base de données endommagée a été détectée : l'id_product de la combinaison est vide, il faut réparer la table product_attribute_shop ou supprimer la combinaison n°{0}!", combinationID)
        {

        }
    }

    public class PrestaShopException : Exception
    {
        public readonly Exception BaseException;
        public readonly PrestaShopError PrestaShopError;

        /// <summary>
        /// Converts the web exception through PrestaShopError.CreateFrom before the base
        /// constructor runs, so Message is the parsed PrestaShop text, and keeps the original
        /// exception in BaseException.
        /// </summary>
        internal PrestaShopException(WebException baseException, PrestaShopRestObject source) : this(PrestaShopError.CreateFrom(baseException, source))
        {
            this.BaseException = baseException;
        }

        private PrestaShopException(PrestaShopError error) : base(error.Message)
        {
            this.PrestaShopError = error;
        }
    }

    public class PrestaShopReponseNonAttendue : Exception
    {
        public PrestaShopReponseNonAttendue(string titreException, HttpClient httpClient = null, Stream sourceStream = null) : base(CalculMessage(titreException, httpClient, sourceStream))
        {

        }

        /// <summary>
        /// Static because it runs inside the base constructor call, before the instance exists.
        /// </summary>
        private static string CalculMessage(string titreException, HttpClient httpClient = null, Stream sourceStream = null)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(titreException);
            
            if(httpClient != null)
            {
                // The query is mentioned only when LastQuery is non-empty.
                if (httpClient.LastQuery != "" && httpClient.LastQuery != null)
                {
                    sb.Append(" ");
                    sb.Append(LoadPack.StringFormat("lors de l'appel à {0}", httpClient.LastQuery));
                }
            }
            
            if(sourceStream != null)
            {
                // Non-seekable streams add nothing, because the text is read from the start.
                if (sourceStream.CanSeek)
                {
                    // Rewinds the caller's stream, so its position has changed once the message is
                    // built.
                    sourceStream.Seek(0, SeekOrigin.Begin);
                    sb.AppendLine();
                    sb.Append(LoadPack.Translate("La réponse du serveur était : "));
                    using (StreamReader sr = new StreamReader(new NonClosingStream(sourceStream)))
                    {
                        char[] chrs = new char[2000];
                        // A single read of at most 2000 characters. An ellipsis is added when the
                        // buffer came back full, even if the response was exactly that long, and
                        // the total stream length in bytes follows.
                        int chrsRead = sr.Read(chrs, 0, chrs.Length);
                        sb.Append(chrs, 0, chrsRead);
                        if(chrsRead >= chrs.Length)
                        {
                            sb.Append("…");
                        }
                    }
                    sb.Append(" (");
                    sb.Append(sourceStream.Length);
                    sb.Append("o)");
                }
            }

            return sb.ToString();
        }
    }
}
