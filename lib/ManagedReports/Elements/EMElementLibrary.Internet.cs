using RepGestionBase;

namespace ManagedReports.Elements
{
    public partial class EMElementLibrary
    {
        /// <summary>
        /// Les briques de la base (voir CreateFromBdd(ctx)) ; AvecQuarantaine : aussi les briques mises en quarantaine (pour rendre
        /// à l'identique un document ancien) — sinon les seules briques actives.
        /// </summary>
        public static EMElementLibrary CreateFromBdd(ContexteMetier ctx, bool AvecQuarantaine)
        {
            return AvecQuarantaine ? CreateFromBdd(ctx, "category IN ({0}, {1})") : CreateFromBdd(ctx);
        }
    }
}
