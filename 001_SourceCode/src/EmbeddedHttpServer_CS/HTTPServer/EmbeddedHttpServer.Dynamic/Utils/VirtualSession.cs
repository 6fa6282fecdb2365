using System;
using System.Security.Cryptography;
using logger;

namespace EmbeddedHttpServer.Utils
{
    /// <summary>
    /// Session d'un client, retrouvée par le cookie SESSION_ID ou le paramètre sessionId.
    /// Les applications la dérivent pour y garder leurs données.
    /// </summary>
    public class VirtualSession : IDisposable
    {
        /// <summary>Identifiant aléatoire (128 bits en hexadécimal).</summary>
        public readonly string ID;
        internal DateTime _LastUsed = DateTime.UtcNow;

        public VirtualSession()
        {
            byte[] alea = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(alea);
            ID = BitConverter.ToString(alea).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Écrit la session dans le contexte du journal de la requête.</summary>
        public virtual void SetLogInformation(ULog logs)
        {
            logs.SetInformation(null, 0, null, ID, null);
        }

        /// <summary>Libère les données de la session (détruite par le gestionnaire) : rien pour la session de base.</summary>
        public virtual void Dispose()
        {
        }
    }
}
