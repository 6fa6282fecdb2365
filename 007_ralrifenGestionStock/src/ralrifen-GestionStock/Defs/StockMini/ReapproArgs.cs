using System;
using logger;
namespace norteRo.StockMini
{
    /// <summary>
    /// Paramètre du réapprovisionnement automatique de stock
    /// </summary>
    [Serializable]
    public class ReapproArgs : TemplateObjet.SerializableXml<ReapproArgs>
    {
        //Type de stock de sécurité
        public ManageReappro.StockSecu StockSecuType;

        //valeur du stock de secu ou %
        public int StockSecuValue;

        //Methode de calcul du réappro
        public ManageReappro.MethReappro MethodeReappro;

        //Force le stock mini même si le prix d'achat est à 0
        public bool ForceStockMiniWhen0;

        public int ModeCalculPrioReappro;

        //Date de prévison de livraison
        public DateTime DatePrevLivraison = DateTime.Now;

        //Filtre des codes à commander
        public string XMLFilter = "";

        public string PrioritesFournisseurXml = "";
        //Liste des priorites fournisseurs
        public ManagePrioFourn PrioritesFournisseur = new ManagePrioFourn();

        public string PrioritesMagasinXML = "";
        //Liste des priorites des magasins
        public ManagePrioMag PrioritesMagasin = new ManagePrioMag();

        //force le stock mini à une valeur connue
        public int ForcedStockMini = -1;

        //force le stock mini à une valeur connue inférieur ou égale
        public int ForceStockMiniInfA = -1;

        //Type de priorité pour le réapprovisionnement automatique
        public int TypePriorite = 2;
        /// <summary>
        /// Identifie le type de mouvement universel utilisé pour le réapprovisionnement
        /// </summary>
        public norteRo.Metier.Mouvement.MetierMvt.TypeUniversalMvt TypeUniversalMvt = Metier.Mouvement.MetierMvt.TypeUniversalMvt.ReceptionTra;

        //date des entrées de ref pour les calculs de stock mini
        public DateTime DateRefVte = DateTime.Now.AddMonths(-3);
        /// <summary>
        /// Both dates default to three months before the object is created. Values read from XML
        /// replace them.
        /// </summary>
        public DateTime DateRefMvt = DateTime.Now.AddMonths(-3);
        //date min de passage de commande
        public DateTime DateVte = DateTime.MinValue;

        //Nombre de ref
        public int NbVente = 1;

        public bool ClotureAuto = true;

        //Franco
        public bool Franco;
        public bool Vente;
        public bool DepotSpecial;
        public bool Lissage;
        //Seulement les articles sans mouvements
        public bool SansMouvement;
        //Seulement les articles qui ont eu des mouvements
        public bool MvtVenteUnique;
        public bool LissageStockMini;
        /// <summary>
        /// A public parameterless constructor lets the XML serializer create the object.
        /// </summary>
        public ReapproArgs()
        {
        }
    }
}
