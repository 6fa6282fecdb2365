using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IOLicence
{
    /// <summary>Empreintes MD5 en hexadécimal.</summary>
    public static class Md5Hash
    {
        /// <summary>L'empreinte MD5 du contenu d'un fichier.</summary>
        public static byte[] Hash(string fichier)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream flux = File.OpenRead(fichier))
                return md5.ComputeHash(flux);
        }

        /// <summary>L'empreinte MD5 des données, en hexadécimal minuscule.</summary>
        public static string HexaHash(byte[] donnees)
        {
            using (MD5 md5 = MD5.Create())
                return FormatHash(md5.ComputeHash(donnees), false);
        }

        /// <summary>Une empreinte en hexadécimal, en majuscules si demandé.</summary>
        public static string FormatHash(byte[] empreinte, bool majuscules)
        {
            StringBuilder sb = new StringBuilder(empreinte.Length * 2);
            foreach (byte b in empreinte)
                sb.Append(b.ToString(majuscules ? "X2" : "x2"));
            return sb.ToString();
        }
    }
}
