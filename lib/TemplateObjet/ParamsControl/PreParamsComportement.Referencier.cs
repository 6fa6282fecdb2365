namespace TemplateObjet.ParamsControl
{
    /// <summary>Les réglages que lisent les importations du Référencier (009) : taille des photos, client créé par une importation de ventes.</summary>
    public partial class PreParamsComportement
    {
        /// <summary>La création des clients.</summary>
        public class TOptionClient
        {
            /// <summary>Le type de carte (no_typecarte) donné aux clients créés ; vide : le client créé n'a pas de type de carte.</summary>
            public string CarteDefaut = "";
        }

        public TOptionClient OptionClient = new TOptionClient();

        /// <summary>Le plus grand côté, en pixels, des photos des modèles rangées dans la base (les plus grandes sont retaillées).</summary>
        public int DiaporamaInsertPhotoMaxSize = 1024;

        /// <summary>Le plus grand côté, en pixels, des photos importées avec les modèles (catalogues des fournisseurs).</summary>
        public int DiaporamaInsertClientPhotoMaxSize = 1024;
    }
}
