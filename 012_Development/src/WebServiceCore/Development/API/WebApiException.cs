using EmbeddedHttpServer.Constants;
using EmbeddedHttpServer.Exceptions;

namespace WebServiceCore.API
{
    /// <summary>
    /// utilisé pour remonter une erreur traitée en interne pour la remonter au client
    /// </summary>
    public class WebApiException : HttpErrorException
    {
        /// <summary>
        /// Always reported to the client as HTTP 500, whatever the internal cause.
        /// </summary>
        public WebApiException(string msg) : base(HttpResponseCode.InternalServerError, msg, true) { }
    }
}
