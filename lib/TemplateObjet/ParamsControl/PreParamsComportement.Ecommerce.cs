namespace TemplateObjet.ParamsControl
{
    /// <summary>Les réglages que lisent les écrans des sites Internet (005).</summary>
    public partial class PreParamsComportement
    {
        /// <summary>Le site Internet proposé par défaut dans les fiches (no_si_site, en texte) ; vide : aucun.</summary>
        public string NoWebsiteDefaut = "";
    }
}
