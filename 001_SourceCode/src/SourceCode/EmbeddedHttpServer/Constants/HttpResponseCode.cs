/*
 * Lists HTTP status codes; the status line prints each member's integer value followed by its
 * member name.
 */
namespace EmbeddedHttpServer.Constants
{
	public enum HttpResponseCode
	{
		OK = 200,

		PartialContent = 206,

		PermanentRedirect = 301,

		Redirect = 302,

		NotModified = 304,

		Unauthorized = 401,

		Forbidden = 403,

		NotFound = 404,

		PartialContentError = 416,

		QuotaExceeded = 509,

		InternalServerError = 500,

		NotImplemented = 501,

		ServiceUnavailable = 503
	}
}
