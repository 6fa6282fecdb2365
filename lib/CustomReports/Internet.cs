using TemplateObjet.ParamsControl;

namespace CustomReports
{
    public partial class CustomReport
    {
        /// <summary>
        /// Le paramètre qui choisit le rapport d'un format d'impression (Code, p. ex. « INTERNET_FACTURE ») : nommé GetParamName(Code),
        /// rangé dans la catégorie Categorie, sa valeur est l'uid de la définition de rapport à utiliser — par défaut DefaultGuid, le
        /// rapport livré pour ce format. GetConfigurationFor lit cette valeur pour trouver le rapport.
        /// </summary>
        public static Param CreateParamsForReport(string Code, string Libelle, string Categorie, string DefaultGuid, ParamLocation Location)
        {
            return new Param(Categorie, GetParamName(Code), Libelle, ParamType.StringType, DefaultGuid ?? "", Location,
                LoadResources.LoadPack.StringFormat("Rapport utilisé pour « {0} » (uid ou numéro de la définition de rapport)", Libelle));
        }
    }
}
