using System;
using System.Data;
using System.IO;
using TemplateObjet;

namespace RepGestionBase
{
    public partial class ContexteReplicateur
    {
        /// <summary>Un nouveau fichier temporaire, vide, dans le dossier temporaire du serveur (à supprimer par qui l'a demandé).</summary>
        public string GetTempFilename()
        {
            Directory.CreateDirectory(Daemon.Config.TmpPath);
            string Fichier = Path.Combine(Daemon.Config.TmpPath, "tmp" + Guid.NewGuid().ToString("N") + ".tmp");
            using (File.Create(Fichier)) { }
            return Fichier;
        }

        /// <summary>
        /// Un contexte sur une autre connexion du pool, pour les mêmes environnement et journal : ce qu'on y écrit est validé tout
        /// de suite, hors de la transaction de ce contexte. La connexion revient au pool au Dispose.
        /// </summary>
        public ContexteReplicateurTemporaire GetNewConnexion()
        {
            return new ContexteReplicateurTemporaire(ProgressTraitment, RepEnvironment, Daemon.SqlPool.GetConnection(ProgressTraitment));
        }
    }

    /// <summary>Un contexte du serveur sur une connexion empruntée au pool (ContexteReplicateur.GetNewConnexion), rendue au Dispose.</summary>
    public class ContexteReplicateurTemporaire : ContexteReplicateur, IDisposable
    {
        bool _Rendue;

        public ContexteReplicateurTemporaire(ProgressTraitment Traitment, RepEnvironment Environment, IDbConnection SqlConnection)
            : base(Traitment, Environment, SqlConnection)
        {
        }

        public void Dispose()
        {
            if (_Rendue) return;
            _Rendue = true;
            if (IsTransaction) RollBack();
            Daemon.SqlPool.Delock(SqlConnection);
        }
    }
}
