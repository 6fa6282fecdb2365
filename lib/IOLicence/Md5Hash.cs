using System.Security.Cryptography;
using System.Text;

namespace IOLicence
{
    public static class Md5Hash
    {
        /// <summary>L'empreinte MD5 des octets, en hexadécimal minuscule (32 caractères).</summary>
        public static string HexaHash(byte[] Donnees)
        {
            byte[] hash;
            using (MD5 md5 = MD5.Create()) hash = md5.ComputeHash(Donnees ?? new byte[0]);
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
