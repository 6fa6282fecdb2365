using PlugIns;
using LoadResources;
using ralrifen_Gestion.Taches;

namespace torbeZo
{
    /// <summary>
    /// Registers a single cron task, TacheFidelisa, and files it under the OpeCommerciale right.
    /// </summary>
    public class PlugInfos : Plugin
    {
        protected override string GetName()
        {
            return "ralrifen-Fidelisa";
        }

        protected override string GetSpecificsNeed() // exemple : ANOFF;PT
        {
            return ""; // on retourne ici les specifs nécessaires à la licence de ce plugin, séparés par des ;
        }

        protected override PluginEntry[] GetEntries()
        {
            return new[]
			{
				new PluginCronTache(LoadPack.Translate("Gestion des cartes sur mobiles"), typeof(TacheFidelisa), "CronDesigner.CronTabConfControls.ArgsFidelisa,CronDesigner", LoadPack.Translate("Import - Export/Cartes sur mobiles"), IOLicence.CSTRights.OpeCommerciale)
            };
        }
    }
}
