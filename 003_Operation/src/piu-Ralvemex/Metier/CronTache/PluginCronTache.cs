/*
 * Registers the plug-in: it declares a parameter category with four ini-file settings and exposes
 * the export and import task classes as scheduled tasks with their access rights.
 */
using PlugIns;

namespace evleNex
{
    public class PlugInfos : Plugin
    {
        public override void SetParamsList(TemplateObjet.ParamsControl.ParamsSet Params)
        {
            base.SetParamsList(Params);
            Params.AddCategory(new TemplateObjet.ParamsControl.ParamCategory("OptionsGenerales", "Ralvemex", LoadResources.LoadPack.Translate("Option PL-P8-02122-0232"), ""));
            // The three counter keys match the variable names TacheRalvemex reads and saves, so
            // these fields show and edit the current file numbers. Their default here is 1, while
            // the task itself falls back to 0 when the variable is absent.
            Params.AddParam(new TemplateObjet.ParamsControl.Param("Ralvemex", "ralvemexcptarticle", LoadResources.LoadPack.Translate(@"Compteur de fichier article"), TemplateObjet.ParamsControl.ParamType.IntTextBox, 1, TemplateObjet.ParamsControl.ParamLocation.FileIni, LoadResources.LoadPack.Translate("")));
            Params.AddParam(new TemplateObjet.ParamsControl.Param("Ralvemex", "ralvemexcptcde", LoadResources.LoadPack.Translate(@"Compteur de fichier commande"), TemplateObjet.ParamsControl.ParamType.IntTextBox, 1, TemplateObjet.ParamsControl.ParamLocation.FileIni, LoadResources.LoadPack.Translate("")));
            Params.AddParam(new TemplateObjet.ParamsControl.Param("Ralvemex", "ralvemexcpttra", LoadResources.LoadPack.Translate(@"Compteur de fichier transfert"), TemplateObjet.ParamsControl.ParamType.IntTextBox, 1, TemplateObjet.ParamsControl.ParamLocation.FileIni, LoadResources.LoadPack.Translate("")));
            // Unlike the counters, this setting uses the CarteDeFid editor and takes its default
            // as text.
            Params.AddParam(new TemplateObjet.ParamsControl.Param("Ralvemex", "ralvemexcarte", LoadResources.LoadPack.Translate(@"Carte privilège"), TemplateObjet.ParamsControl.ParamType.CarteDeFid, "16384", TemplateObjet.ParamsControl.ParamLocation.FileIni, LoadResources.LoadPack.Translate("")));
        }

        protected override string GetName()
        {
            return "piu-Ralvemex";
        }

        /// <summary>
        /// Returned as the plug-in's specific requirement, distinct from the name returned by
        /// GetName.
        /// </summary>
        protected override string GetSpecificsNeed()
        {
            return "Ralvemex";
        }

        protected override PluginEntry[] GetEntries()
        {
            // Two cron entries. Each gives a translated display name, the task class, the argument
            // type name, the menu path, and the Admin, Modify and Consult rights combined with a
            // bitwise OR.
            return new PluginEntry[]
            {
                new PluginCronTache(LoadResources.LoadPack.Translate(@"PL-P8-02122-0232 exportation SED"), typeof(TacheRalvemex) ,"Ralvemex.ArgsRalvemex, Ralvemex", LoadResources.LoadPack.Translate(@"Import - Export/PL-P8-02122-0232"), IOLicence.CSTRights.Admin | IOLicence.CSTRights.Modify | IOLicence.CSTRights.Consult),
                new PluginCronTache(LoadResources.LoadPack.Translate(@"PL-P8-02122-0232 mise à jour de transfert"), typeof(TacheRalvemexImport) ,"Ralvemex.ArgsRalvemexImport, Ralvemex", LoadResources.LoadPack.Translate(@"Import - Export/PL-P8-02122-0232"), IOLicence.CSTRights.Admin | IOLicence.CSTRights.Modify | IOLicence.CSTRights.Consult)
            };
        }
    }
}
