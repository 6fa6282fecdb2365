/*
 * Requests a shipping label from the Colissimo REST service and turns the reply into a
 * ReponseEtiquette holding the parcel number, the label PDF and an optional CN23 document.
 * GenerationEtiquette serializes the command to JSON through NullPropertiesConverter and posts it,
 * blocking until the reply arrives. It then reads either a plain body or a multipart body, whose
 * first part is JSON and whose other parts carry the documents. An unsuccessful status is turned
 * into an exception through WSColissimoException. Outside test mode, a reply lacking the parcel
 * number or the PDF also throws.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Reflection;
using LoadResources;
using logger;

namespace sydaZo.TransportIntegration.WebserviceColissimo
{
    public class ColissimoService
    {
        #region Classes de donnees

        public class MsgStructure
        {
            public string id;
            public string type;
            public string messageContent;
        }

        public class LabelStructure
        {
            public string parcelNumber;
        }

        public class ResponseStructure
        {
            public LabelStructure labelResponse;
            public MsgStructure[] messages;
        }

        /// <summary>
        /// Writes objects as their public fields only, leaving out fields marked ScriptIgnore and
        /// fields holding null, and writes enum fields as their names. It is registered only on the
        /// serializer that builds the request.
        /// </summary>
        private class NullPropertiesConverter : JavaScriptConverter
        {
            public override object Deserialize(IDictionary<string, object> dictionary, Type type,
                                               JavaScriptSerializer serializer)
            {
                throw new NotImplementedException();
            }

            public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
            {
                Dictionary<string, object> result = new Dictionary<string, object>();
                FieldInfo[] fields = obj.GetType().GetFields();

                foreach (FieldInfo prop in fields)
                {
                    if (!prop.IsDefined(typeof(ScriptIgnoreAttribute), true))
                    {
                        object val = prop.GetValue(obj);
                        if (val != null)
                        {
                            if (prop.FieldType.IsEnum)
                                result.Add(prop.Name, val.ToString());
                            else
                                result.Add(prop.Name, val);
                        }
                    }
                }

                return result;
            }

            public override IEnumerable<Type> SupportedTypes
            {
                // Claims every type declared in the assembly containing this converter, so every
                // request class in it is written through Serialize.
                get { return GetType().Assembly.GetTypes(); }
            }
        }

        #endregion

        bool _TestMode;
        public bool TestMode
        {
            get
            {
                return _TestMode;
                }
            set
            {
                _TestMode = value;
            }
        }

        /// <summary>
        /// The RALRIFEN_COLISSIMO environment variable overrides the endpoint base; when it is
        /// unset, the built-in service address is used.
        /// </summary>
        private static string URL { get { return Environment.GetEnvironmentVariable("RALRIFEN_COLISSIMO") ?? "https://ws.colissimo.fr/sls-ws/SlsServiceWSRest"; } }

        public ColissimoService()
        {
        }
        public ReponseEtiquette GenerationEtiquette(CmdGenerateLabel args)
        {

            JavaScriptSerializer jsonstr = new JavaScriptSerializer();
            jsonstr.RegisterConverters(new JavaScriptConverter[] { new NullPropertiesConverter() });
            HttpClient client = new HttpClient();
            // Test mode posts to checkGenerateLabel instead of generateLabel; Result blocks the
            // calling thread until the response is received.
            var response = client.PostAsync(URL + (TestMode?"/checkGenerateLabel":"/generateLabel"), new StringContent(jsonstr.Serialize(args), Encoding.UTF8, "application/json")).Result;
            string json_data = "";
            ReponseEtiquette resp = new ReponseEtiquette();

            var content = response.Content;
            if (content.IsMimeMultipartContent())
            {
                var contents = content.ReadAsMultipartAsync().Result;
                if (contents.Contents.Count > 0)
                {
                    // The first part of a multipart reply is always read as the JSON payload, even
                    // when later parts also match a document id.
                    json_data = contents.Contents[0].ReadAsStringAsync().Result;
                    if (contents.Contents.Count > 1)
                    {
                        HttpContent label = null;
                        HttpContent cn23 = null;
                        // Documents are located by their Content-ID header, compared
                        // case-insensitively with <label> and <cn23>. If several parts share an
                        // id, the last one is kept.
                        foreach (var cnt in contents.Contents)
                        {
                            if (cnt.Headers != null)
                            {
                                foreach (var header in cnt.Headers)
                                {
                                    if (header.Key.ToLower() == "content-id")
                                    {
                                        foreach (string val in header.Value)
                                        {
                                            switch (val.ToLower())
                                            {
                                                case "<label>":
                                                    label = cnt;
                                                    break;
                                                case "<cn23>":
                                                    cn23 = cnt;
                                                    break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        if (label != null)
                            resp.PDF = label.ReadAsByteArrayAsync().Result;
                        if (cn23 != null)
                            resp.CN23 = cn23.ReadAsByteArrayAsync().Result;
                    }
                }
            }
            else
            {
                json_data = content.ReadAsStringAsync().Result;
            }


            // The body is read before the status check so that the error JSON can be handed on.
            // When that JSON yields no Colissimo message, an LException carrying the numeric
            // status, the reason and the raw body is thrown instead.
            if (!response.IsSuccessStatusCode)
            {
                Exception err = WSColissimoException.CreateColissimoException(json_data);
                if (err != null)
                    throw err;
                throw new LException("le serveur colissimo a renvoyé l'erreur non gérée {0} ({1}) : {2}", (int)response.StatusCode, response.ReasonPhrase, json_data);
            }
            jsonstr = new JavaScriptSerializer();
            ResponseStructure result = jsonstr.Deserialize<ResponseStructure>(json_data);

            // The parcel number is taken only when both the messages array and labelResponse are
            // present in the reply.
            if (result != null && result.messages != null && result.labelResponse != null)
            {
                resp.NoColis = result.labelResponse.parcelNumber;
            }

            // In test mode an empty result is returned as is. Otherwise, a null or empty parcel
            // number or a missing or empty PDF makes the call fail.
            if (!_TestMode && (resp.NoColis == "" || resp.NoColis == null || resp.PDF == null || resp.PDF.Length == 0))
                throw new Exception("le serveur n'a pas communiqué les données attendues ??");
            return resp;
        }

    }
}
