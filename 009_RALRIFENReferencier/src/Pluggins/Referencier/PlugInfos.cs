/*
 * Declares a plugin that registers import options, gives a fixed name, asks for one licence option
 * and lists four scheduled import-export tasks. The host reads all four of these through the
 * overridden members below.
 */
using TemplateObjet.ParamsControl;
using IOLicence;
using PlugIns;
using LoadResources;
using mellaNia.TacheCron;

namespace mellaNia
{
    public class PlugInfos : Plugin
    {
        public override void SetParamsList(TemplateObjet.ParamsControl.ParamsSet Params)
        {
            // The inherited parameters are added first, then the import category and its three
            // parameters.
            base.SetParamsList(Params);

            // The three parameters below name "OptionImportation" as their category, which matches
            // the key given to this category.
            Params.AddCategory(new ParamCategory("OptionsGenerales", "OptionImportation", LoadPack.Translate("Options Importation"), ""));
            // Each of the three parameters is kept per user login, and its translated label is
            // used both as its caption and as its description.
            Params.AddParam(new Param("OptionImportation", "ParamsGTSousFamille", 5020, LoadPack.Translate("Grille de tailles pour l'importation des sous-familles"), ParamType.GT, "", ParamLocation.UserLoginOnly, LoadPack.Translate("Grille de tailles pour l'importation des sous-familles")));
            Params.AddParam(new Param("OptionImportation", "ParamsEtipSousFamille", 5030, LoadPack.Translate("Etiquettes pour l'importation des sous-familles"), ParamType.ETIP, "", ParamLocation.UserLoginOnly, LoadPack.Translate("Etiquettes pour l'importation des sous-familles")));
            Params.AddParam(new Param("OptionImportation", "ParamsSaisonSousFamille", 5040, LoadPack.Translate("Saison pour l'importation des sous-familles"), ParamType.SAISON, "", ParamLocation.UserLoginOnly, LoadPack.Translate("Saison pour l'importation des sous-familles")));
        }

        protected override string GetName()
        {
            // The name is a fixed string, so every instance reports the same plugin name.
            return "ralrifen-Referencier";
        }

        protected override IOLicence.IOLicenceOptions[] GetLicenceNeed()
        {
            // The array has exactly one slot, so the plugin asks only for the TREFERENCIER licence
            // option.
            IOLicence.IOLicenceOptions[] Options = new IOLicenceOptions[1];
            Options[0] = IOLicenceOptions.TREFERENCIER;
            return Options;
        }

        protected override PluginEntry[] GetEntries()
        {
            // Each task entry pairs a task type with the name of its argument type, written as
            // "Type, Assembly". All four entries share the "Import - Export" group and need the
            // same two rights.
            return new PluginEntry[]{
            new PluginCronTache(LoadPack.Translate("Importations"), typeof(mellaNia.TacheCron.TacheCronImportation), "Referencier.Utilitaires.ArgsImportations, Referencier", LoadPack.Translate("Import - Export"), CSTRights.RIGHT_IMPORT_EXPORT, CSTRights.RIGHT_SERVICECRON),
            new PluginCronTache(LoadPack.Translate("Exportation EDI"), typeof(mellaNia.TacheCron.TacheCronExportEDI), "Referencier.Utilitaires.ArgsExportationEDI, Referencier", LoadPack.Translate("Import - Export"), CSTRights.RIGHT_IMPORT_EXPORT, CSTRights.RIGHT_SERVICECRON),
            new PluginCronTache(LoadPack.Translate("Importation de photos"), typeof(mellaNia.TacheCron.TacheCronPhotoParDossier), "Referencier.Utilitaires.ArgsPhotoParDossier, Referencier", LoadPack.Translate("Import - Export"), CSTRights.RIGHT_IMPORT_EXPORT, CSTRights.RIGHT_SERVICECRON),
            new PluginCronTache(LoadPack.Translate("Retaillage des photos"), typeof(mellaNia.TacheCron.TacheCronPhotoReTaille), "Referencier.Utilitaires.ArgsPhotoReTaille, Referencier", LoadPack.Translate("Import - Export"), CSTRights.RIGHT_IMPORT_EXPORT, CSTRights.RIGHT_SERVICECRON)
            };
        }
    }
}
