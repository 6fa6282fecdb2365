using System.Text;

namespace EmbeddedHttpServer.Core
{
    /// <summary>Cookie envoyé au client par l'en-tête Set-Cookie d'une réponse.</summary>
    public class HttpCookie
    {
        readonly string _Name, _Value, _Path;
        readonly bool _IsSecure;
        readonly int _MaxAge;

        public HttpCookie(string name, string value, bool isSecure, int maxAge, string path)
        {
            _Name = name;
            _Value = value;
            _IsSecure = isSecure;
            _MaxAge = maxAge;
            _Path = path;
        }

        /// <summary>Ajoute la ligne Set-Cookie (une durée de 0 donne un cookie de session).</summary>
        public void RenderCookie(StringBuilder headers)
        {
            headers.Append("Set-Cookie: ").Append(_Name).Append('=').Append(_Value);
            if (!string.IsNullOrEmpty(_Path)) headers.Append("; Path=").Append(_Path);
            if (_MaxAge > 0) headers.Append("; Max-Age=").Append(_MaxAge);
            if (_IsSecure) headers.Append("; Secure");
            headers.Append("\r\n");
        }
    }
}
