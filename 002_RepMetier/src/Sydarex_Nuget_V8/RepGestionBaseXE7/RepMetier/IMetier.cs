/*
 * Defines the contract of a business object: loading, saving, starting afresh, detecting changes
 * and naming its principal table. IPluginMetier exposes an object's plugin list.
 */
using RepGestionBase;

namespace RepMetier
{
    public interface IMetier 
    {
        void Load(ContexteMetier ContexteMetier, params ChampWhere[] ChampWheres);
        void Load(ContexteMetier ContexteMetier, long numero);
        /// <summary>
        /// Reload is false unless the caller asks for it.
        /// </summary>
        void Sauvegarde(ContexteMetier ContexteMetier, bool Reload = false);
        void NewMetier();
        bool IsModification();
        string GetPrincipalTable();
        string GetPrincipalAlias();
    }

    public interface IPluginMetier
    {
        System.Collections.Generic.List<PluginMetier> PluginMetiers { get; }
    }
}
