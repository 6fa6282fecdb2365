/*
 * Describes the plugin to its host: its name, the specific it needs, and one entry that registers
 * TacheJalrelix as a cron task with its argument type name, menu path and required rights.
 */
using PlugIns;
using IOLicence;
using TemplateObjet.ParamsControl;
using TemplateObjet;

namespace galreTo
{
    public class PlugInfos : Plugin 
    {
        public override void SetParamsList(ParamsSet Params)
        {
            base.SetParamsList(Params);
        }

        protected override string GetName()
        {
            return "ralrifen-Jalrelix";
        }

        protected override string GetSpecificsNeed()
        {
            return "Jalrelix";
        }

        protected override PluginEntry[] GetEntries()
        {
            // The rights are combined into a single flag value by bitwise OR.
            return new PluginEntry[]{ new PluginCronTache(LoadResources.LoadPack.Translate("MarketPlace Jalrelix"), typeof(TacheJalrelix), "Jalrelix.ArgsJalrelix, Jalrelix", LoadResources.LoadPack.Translate("Import - Export/MarketPlace Jalrelix"), new CSTRights[]{ CSTRights.gestion | CSTRights.consultation | CSTRights.reception | CSTRights.modification} ) };
        }
    }
}
