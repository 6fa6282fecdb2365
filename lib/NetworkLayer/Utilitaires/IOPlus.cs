using System.IO;

namespace NetworkLayer.Utilitaires
{
    /// <summary>Opérations sur les dossiers de travail des échanges de fichiers.</summary>
    public static class IOPlus
    {
        /// <summary>
        /// Supprime le dossier avec tout ce qu'il contient (fichiers en lecture seule compris) ; un dossier absent n'est pas une erreur.
        /// </summary>
        public static void DeleteDossier(string Dossier)
        {
            DirectoryInfo Info = new DirectoryInfo(Dossier);
            if (!Info.Exists) return;
            foreach (FileInfo Fichier in Info.GetFiles("*", SearchOption.AllDirectories))
                Fichier.Attributes = FileAttributes.Normal;
            Info.Delete(true);
        }
    }
}
