using LoadResources;
using PlugIns;
using TemplateObjet.ParamsControl;

namespace iCatalog
{
    /// <summary>
    /// Le module des écrans des sites Internet (iCatalog) : il n'a pas d'entrée ; il déclare le site Internet proposé par défaut dans
    /// les fiches (l'onglet « Informations Internet » des magasins le choisit d'emblée) et le donne aux écrans
    /// (PreParamsComportement.NoWebsiteDefaut).
    /// </summary>
    public class PluginICatalog : Plugin
    {
        protected override string GetName()
        {
            return "iCatalog";
        }

        protected override PluginEntry[] GetEntries()
        {
            return new PluginEntry[0];
        }

        public override void SetParamsList(ParamsSet Params)
        {
            base.SetParamsList(Params);
            Params.AddParam(new Param("OptionsSitesInternet", "NoWebsiteDefaut", LoadPack.Translate("Site Internet par défaut"), ParamType.StringType, "",
                ParamLocation.Local, LoadPack.Translate("Numéro du site Internet proposé d'emblée dans les fiches (informations Internet des magasins)")));
        }

        public override void ApplyParams(IParamsValues ParamsValues)
        {
            base.ApplyParams(ParamsValues);
            ParamsValues.Comportement.NoWebsiteDefaut = ParamsValues.GetString("NoWebsiteDefaut");
        }
    }
}
