using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IOLicence
{
    public static class Md5Hash
    {
        /// <summary>L'empreinte MD5 (16 octets) du contenu du fichier : deux fichiers de même contenu ont la même, quel que soit leur nom.</summary>
        public static byte[] Hash(string Fichier)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream Flux = File.OpenRead(Fichier))
                return md5.ComputeHash(Flux);
        }

        /// <summary>L'empreinte MD5 des octets, en hexadécimal minuscule (32 caractères).</summary>
        public static string HexaHash(byte[] Donnees)
        {
            byte[] hash;
            using (MD5 md5 = MD5.Create()) hash = md5.ComputeHash(Donnees ?? new byte[0]);
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>Une empreinte déjà calculée écrite en hexadécimal (majuscules ou minuscules).</summary>
        public static string FormatHash(byte[] Hash, bool Majuscules)
        {
            StringBuilder sb = new StringBuilder(Hash.Length * 2);
            foreach (byte b in Hash) sb.Append(b.ToString(Majuscules ? "X2" : "x2"));
            return sb.ToString();
        }
    }
}
