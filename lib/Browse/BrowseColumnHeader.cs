using System.ComponentModel;
using Listes;

namespace Browse
{
    /// <summary>Une colonne de Browse : le ou les champs SQL qu'elle lit (ChampSQL, séparés par des virgules).</summary>
    [ToolboxItem(false), DesignTimeVisible(false)]
    public class BrowseColumnHeader : BColumnHeader
    {
        /// <summary>Les champs lus pour la colonne ; plusieurs champs donnent aux cases un tableau de valeurs.</summary>
        public string ChampSQL { get; set; } = "";

        /// <summary>Dans un arbre, les nœuds de groupe montrent la somme des lignes de cette colonne (nombres).</summary>
        public bool AutoGt { get; set; }
    }
}
