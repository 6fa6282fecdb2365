/*
 * Exception with a fixed French message saying that response headers can no longer be changed
 * because they were already sent.
 */
using System;

namespace EmbeddedHttpServer.Exceptions
{
    public class HttpHeaderAlreadySentException : Exception
    {
        public HttpHeaderAlreadySentException()
            : base("il n'est plus possible de modifier les entêtes : elles ont déjà été envoyées")
        { }
    }
}
