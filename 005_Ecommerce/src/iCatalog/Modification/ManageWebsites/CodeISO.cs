using System.ComponentModel;

namespace iCatalog.ManageWebsites
{
    /// <summary>
    /// La langue d'un site Internet : son code ISO 639-1, tel qu'il est rangé dans si_site.code_iso (le nom de chaque valeur est le
    /// code lui-même, en minuscules : WebsiteModif le relit par Enum.Parse).
    /// </summary>
    public enum CodeISO
    {
        [Description("Français")]
        fr,
        [Description("Anglais")]
        en,
        [Description("Allemand")]
        de,
        [Description("Espagnol")]
        es,
        [Description("Italien")]
        it,
        [Description("Néerlandais")]
        nl,
        [Description("Portugais")]
        pt,
    }
}
