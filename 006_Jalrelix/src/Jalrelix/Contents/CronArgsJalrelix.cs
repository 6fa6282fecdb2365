using System.Collections.Generic;
using NetworkLayer.Utilitaires;
using TemplateObjet;

namespace galreTo
{
    /// <summary>Les arguments de la tâche « MarketPlace Jalrelix » (TacheJalrelix), enregistrés en XML avec sa planification.</summary>
    public class CronArgsJalrelix : SerializableXml<CronArgsJalrelix>
    {
        /// <summary>Vrai : chaque exécution reprend tout (stock de tous les articles, commandes fournisseurs depuis 1900) ; faux : ce qui a changé depuis l'exécution précédente.</summary>
        public bool SynchroTotal;
        /// <summary>Où déposer le fichier des commandes fournisseurs du mois (FTP ou dossier ; vide : seulement par courriel).</summary>
        public VNWURL URL = new VNWURL();
        /// <summary>Les destinataires du fichier des commandes fournisseurs du mois.</summary>
        public string EmailAddress = "";
        /// <summary>Le sujet du courriel (vide : « Exportation de données Polaris terminée »).</summary>
        public string EmailSubject = "";
        /// <summary>L'adhérent de la place de marché synchronisé par la tâche.</summary>
        public AdherentSync AdherentSync = new AdherentSync();
    }

    /// <summary>Un adhérent de la place de marché Jalrelix : son accès, ses magasins et ce qui est échangé avec elle.</summary>
    public class AdherentSync
    {
        /// <summary>L'adresse du site de la place de marché (l'API est sous URL/module/marketplacegarant/).</summary>
        public string URL = "";
        public string UserName = "";
        public string Password = "";
        /// <summary>Le code de l'adhérent (sa société) sur la place de marché.</summary>
        public string Code_Adherent = "";
        /// <summary>Les magasins de l'adhérent (numéros) : publiés sur la place de marché, leur stock publié, le catalogue importé pour eux.</summary>
        public List<string> Magasins = new List<string>();
        /// <summary>Le magasin qui reçoit les commandes fournisseurs importées.</summary>
        public long No_Magasin;
        /// <summary>La caisse où les commandes de la place de marché sont enregistrées comme ventes.</summary>
        public int Caisse = 1;
        /// <summary>Le vendeur (caissier) des ventes de la place de marché.</summary>
        public long No_Vendeur;
        /// <summary>Le mode de règlement des ventes de la place de marché.</summary>
        public long No_Reglement;
        /// <summary>La sous-famille de la ligne de frais de port (ce que la commande facture en plus de ses articles).</summary>
        public long No_Port;
        /// <summary>Le profil d'importation du Référencier (param_referencier) des fichiers de la place de marché.</summary>
        public string No_Param_Referencier = "";
        /// <summary>Vrai : les commandes fournisseurs sont importées de la place de marché (et non le catalogue).</summary>
        public bool ImportationCde;
        /// <summary>Vrai : le catalogue de la place de marché est importé une fois par jour.</summary>
        public bool ImportationRef;
        /// <summary>Vrai : le fichier des commandes fournisseurs du mois est produit et envoyé une fois par jour.</summary>
        public bool ExportationCde;
    }
}
