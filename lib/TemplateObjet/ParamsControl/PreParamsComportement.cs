using System;

namespace TemplateObjet.ParamsControl
{
    /// <summary>
    /// Réglages tirés des paramètres par les modules (Plugin.ApplyParams), lus par tous les modules.
    /// Chaque module ajoute les siens dans un autre fichier de cette classe partielle.
    /// </summary>
    public partial class PreParamsComportement
    {
        public int TailleDecimal = 2;
        public string PaysDefaut = "";
        public string CollectionDefaut = "";
        public string EtiquetteDefault = "";
        public string TaxeDefault = "";
        public bool ForceEtiquette;
        public bool ForceTaxe;
        public int UCategorie1;
        public int UCategorie2;
        public int UCategorie3;
        public int UCategorie4;
        public int USous_Famille;
        public string EvtClient1 = "";
        public string EvtClient2 = "";
        public DateTime DateDActivation;
        public bool RbRemise;
    }
}
