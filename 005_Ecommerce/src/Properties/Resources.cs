using System.Drawing;
using System.IO;

namespace iCatalog.Properties
{
    /// <summary>
    /// Les images de l'assemblage iCatalog : les logos des deux sortes de site que propose ChoixSite (des images vides de la taille
    /// des cases qui les montrent, 165 × 74, à la place de celles de l'éditeur), rangées dans l'assemblage
    /// (iCatalog.Properties.&lt;nom&gt;.png).
    /// </summary>
    internal static class Resources
    {
        /// <summary>Le logo de PrestaShop.</summary>
        internal static Bitmap prestashop_logo
        {
            get { return Image("prestashop_logo"); }
        }

        /// <summary>Le logo d'iPolarisStore (les sites iCatalog).</summary>
        internal static Bitmap iPolarisStore
        {
            get { return Image("iPolarisStore"); }
        }

        static Bitmap Image(string nom)
        {
            using (Stream flux = typeof(Resources).Assembly.GetManifestResourceStream("iCatalog.Properties." + nom + ".png"))
            {
                if (flux == null) throw new FileNotFoundException(LoadResources.LoadPack.StringFormat("L'image {0} manque dans l'assemblage iCatalog", nom));
                using (Image image = System.Drawing.Image.FromStream(flux))
                    return new Bitmap(image);
            }
        }
    }
}
