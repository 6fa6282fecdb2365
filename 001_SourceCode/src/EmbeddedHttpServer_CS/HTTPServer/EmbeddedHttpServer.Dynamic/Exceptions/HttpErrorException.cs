/*
 * Attaches an HTTP status code to an exception raised while serving a request. When no message is
 * given, the constructor takes the exception's Message from GetMsgFor. GetMsgFor maps five codes
 * to French texts and falls back to the enum member's name for any other code. APIError is a flag
 * stored exactly as passed.
 */
using System;
using EmbeddedHttpServer.Constants;

namespace EmbeddedHttpServer.Exceptions
{
    public class HttpErrorException : Exception
    {
        public readonly HttpResponseCode ErrorCode;
        public readonly bool APIError = false;

        public static string GetMsgFor(HttpResponseCode code)
        {
            switch (code)
            {
                case HttpResponseCode.NotFound:
                    return "Fichier non trouvé";
                case HttpResponseCode.Forbidden:
                    return "Accès interdit";
                case HttpResponseCode.Unauthorized:
                    return "Accès non autorisé";
                case HttpResponseCode.QuotaExceeded:
                    return "Server plein, dépassement de quota";
                case HttpResponseCode.ServiceUnavailable:
                    return "Service momentanément indisponible";
                default:
                    return code.ToString();
            }
        }

        /// <summary>
        /// Only a null msg selects the GetMsgFor text; any other value, even an empty string,
        /// becomes the message as it is.
        /// </summary>
        public HttpErrorException(HttpResponseCode errorCode, string msg=null, bool apiError=false)
            :base(msg == null ? GetMsgFor(errorCode) : msg)
        {
            ErrorCode = errorCode;
            APIError = apiError;
        }
    }
}
