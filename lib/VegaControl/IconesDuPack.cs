using System.Drawing;
using LoadResources;
using logger;

namespace VegaControl
{
    /// <summary>Les images du pack d'icônes (LoadPack) à la taille d'un contrôle ; un nom inconnu du pack ne donne pas d'image.</summary>
    internal static class IconesDuPack
    {
        public static Image Charger(string Nom, int Taille)
        {
            if (string.IsNullOrEmpty(Nom)) return null;
            try
            {
                return LoadPack.Images(Nom, Taille <= 0 ? 16 : Taille);
            }
            catch (System.Exception ex)
            {
                ULog.AppLog.Warning(ex, LoadPack.StringFormat("Image « {0} » absente du pack d'icônes", Nom));
                return null;
            }
        }
    }
}
