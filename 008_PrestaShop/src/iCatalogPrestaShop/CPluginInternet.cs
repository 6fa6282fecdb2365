/*
 * Declares a plugin named "sydaZoPrestaShop" that requires the RepInternetEcommerce licence option
 * and exposes one scheduled task. That task runs PrestaShopCron under a translated synchronisation
 * label and an import-export category, using the given configuration key.
 */
using PlugIns;
using LoadResources;
using IOLicence;
using TemplateObjet.ParamsControl;
using RepMetier;
using sydaZo;

namespace sydaZo
{
    public class PluginInternetPrestaShop : Plugin
    {
        protected override string GetName()
        {
            return "sydaZoPrestaShop";
        }
        protected override IOLicenceOptions[] GetLicenceNeed()
        {
            return new IOLicenceOptions[] { IOLicenceOptions.RepInternetEcommerce };
        }
        protected override PluginEntry[] GetEntries()
        {
           // Returns a single cron entry, whose arguments are its label, the task type, the
           // configuration key and the category.
           return new PluginEntry[]
            {
                new PluginCronTache(LoadPack.Translate("Synchronisation PrestaShop"), typeof(sydaZo.PrestaShop.Cron.PrestaShopCron),"iCatalog.PluginsTacheCron.ArgsPrestaShopSyncConf", LoadPack.Translate("Import - Export"))
            };
        }
    }
}
