/*
 * Turns the JSON error body from the Colissimo service into an exception that carries the
 * service's messages. The constructor is private, so CreateColissimoException is the only way to
 * build one. It returns null when the body holds no messages, which lets the caller fall back to
 * its own error.
 */
using System;
using LoadResources;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Web;
using logger;

namespace sydaZo.TransportIntegration.WebserviceColissimo
{
    public class WSColissimoException : Exception
    {
        #region Classes de donnees

        public class MsgStructure
        {
            public string id;
            public string type;
            public string messageContent;
        }

        public class ResponseStructure
        {
            public MsgStructure[] messages;
        }

        #endregion

        public ResponseStructure Details;

        /// <summary>
        /// The message uses the first entry's content after ChgMessages has rewritten every entry,
        /// so Details also holds the rewritten text.
        /// </summary>
        WSColissimoException(ResponseStructure err) : base(LoadPack.Translate("le serveur colissimo a renvoyé l'erreur suivante : ")+ ChgMessages(err).messages[0].messageContent)
        {
            Details = err;
        }

        static ResponseStructure ChgMessages(ResponseStructure err)
        {
            foreach (MsgStructure msg in err.messages)
            {
                // The match leaves out the leading letter, so both the capitalised and the
                // lower-case forms of the wording are rewritten with COLISSIMO appended.
                msg.messageContent = msg.messageContent.Replace("nterlocuteur commercial", "nterlocuteur commercial COLISSIMO");
            }
            return err;
        }

        public static Exception CreateColissimoException(string json_data)
        {
            JavaScriptSerializer jsonstr = new JavaScriptSerializer();
            ResponseStructure result = jsonstr.Deserialize<ResponseStructure>(json_data);

            if (result == null || result.messages == null || result.messages.Length == 0)
                return null;
            WSColissimoException wsex = new WSColissimoException(result);
            if (wsex.Details != null && wsex.Details.messages != null)
            {
                foreach (MsgStructure msg in wsex.Details.messages)
                {
                    // A message with id 30221 anywhere in the list replaces the whole result with
                    // a dedicated UEG_Exception, even when it is not the first message.
                    switch (msg.id)
                    {
                        case "30221":
                            return new UEG_Exception(0x20000BB, new object[0]);
                    }
                }
            }
            return wsex;
        }

    }
}
