using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace logger
{
    /// <summary>Niveau d'une ligne écrite par ULog.Log.</summary>
    public enum LogLevel { Debug, Warning, Error }

    public partial class ULog
    {
        /// <summary>Contexte de l'opération (poste distant, session…), écrit après le nom du journal.</summary>
        string _Contexte = "";

        /// <summary>Ouvre une opération (une requête, un traitement) : un journal enfant, du même nom par défaut, qui garde le contexte.</summary>
        public ULog CreateLogOperation(string nom = null)
        {
            return new ULog(nom ?? Journal) { _Contexte = _Contexte };
        }

        /// <summary>Fixe le contexte de l'opération ; les valeurs nulles (ou 0) laissent le contexte déjà connu.</summary>
        public void SetInformation(string utilisateur, int idUtilisateur, string poste, string session, IPEndPoint distant)
        {
            StringBuilder sb = new StringBuilder(_Contexte);
            if (utilisateur != null) sb.Append(" utilisateur=").Append(utilisateur);
            if (idUtilisateur != 0) sb.Append(" id=").Append(idUtilisateur);
            if (poste != null) sb.Append(" poste=").Append(poste);
            if (session != null) sb.Append(" session=").Append(session);
            if (distant != null) sb.Append(" ").Append(distant);
            _Contexte = sb.ToString();
        }

        public void Log(LogLevel niveau, string format, params object[] args)
        {
            Write(Convertir(niveau), Format(format, args));
        }

        public void Log(LogLevel niveau, string format, Exception ex, params object[] args)
        {
            Write(Convertir(niveau), Format(format, args) + " : " + Describe(ex));
        }

        static Niveau Convertir(LogLevel niveau)
        {
            return niveau == LogLevel.Error ? Niveau.Error : niveau == LogLevel.Warning ? Niveau.Warning : Niveau.Debug;
        }
    }

    public static class ULogSystem
    {
        /// <summary>Empreinte SHA-256 du flux lu jusqu'au bout, en hexadécimal.</summary>
        public static string BuildSHA256(Stream flux, bool majuscules)
        {
            byte[] hash;
            using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(flux);
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash) sb.Append(b.ToString(majuscules ? "X2" : "x2"));
            return sb.ToString();
        }
    }
}
