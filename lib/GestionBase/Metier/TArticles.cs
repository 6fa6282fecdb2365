using RepMetier;

namespace RepGestionBase
{
    /// <summary>
    /// (Espace de noms RepGestionBase, comme ses appelants l'importent ; l'assemblage GestionBase le porte car il dépend de RepMetier.)
    /// Les articles (table article : le stock et les prix d'une variante et d'une taille dans un magasin) d'un objet métier : les
    /// lignes qu'on y ajoute (AddNewClassTable, no_critmod / no_libtaille / no_magasin / prix) sont insérées à la sauvegarde de l'objet,
    /// avant les tables qui suivent dans ses ClassTables (les lignes de documents qui pointent sur elles).
    /// </summary>
    public class TArticles : TClassTables
    {
        class Ref_Article : TRefTable
        {
            public Ref_Article() : base("article") { }
        }

        public TArticles(CMetier.ContexteCMetier ContexteCMetier) : base(new Ref_Article(), ContexteCMetier) { }
    }
}
