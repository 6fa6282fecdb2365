namespace TemplateObjet.ParamsControl
{
    /// <summary>
    /// Réglages tirés des paramètres par les modules (Plugin.ApplyParams), lus par tous les modules.
    /// Chaque module ajoute les siens dans un autre fichier de cette classe partielle.
    /// </summary>
    public partial class PreParamsComportement
    {
        public int TailleDecimal = 2;
    }
}
