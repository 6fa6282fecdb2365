/*
 * Declares a plugin named "sydaZo" that contributes no entries and exists to register settings.
 * SetParamsList first lets the base class register its own parameters, then adds categories and
 * the parameters that refer to them. These cover an order-assignment alert toggle, five custom
 * report definitions, automatic invoicing for remote sales, and Colissimo webservice credentials,
 * label format, print offsets and printers. Each Param call takes a category id, a key, a
 * translated label, a type, a default value, a storage location and translated help text.
 */
using LoadResources;
using PlugIns;
using RepGestionBase;
using TemplateObjet.ParamsControl;
using RepMetier;
using RepCommon;
using CustomReports;
using IOLicence;
using RepGestionBase.Replication;

namespace sydaZo
{
    public class PluginInternet : Plugin
    {
        protected override string GetName()
        {
            return "sydaZo";
        }
        /// <summary>
        /// Returns an empty array, so this plugin adds nothing to the entry lists and only
        /// contributes parameters.
        /// </summary>
        protected override PluginEntry[] GetEntries()
        {
            return new PluginEntry[0];
        }

        public override void SetParamsList(ParamsSet Params)
        {
            // Base parameters are registered before the ones below.
            base.SetParamsList(Params);

            // A boolean defaulting to true and stored with the Local location.
            Params.AddParam(new Param("OptionsSitesInternet", "ParamsSitesAlertProfil", LoadPack.Translate("Envoyer un message d'affectation de commande au profil concerné")
                , ParamType.BooleanType, true, ParamLocation.Local, LoadPack.Translate("Cochez pour envoyer un message d'affectation de commande lors de l'affectation d'une commande à un profil préparateur")));

            // The five report parameters below name this category's id, "custom-reports-internet".
            Params.AddCategory(new ParamCategory("custom-reports", "custom-reports-internet", LoadPack.Translate("Editions Site Internet"), "EditionPrivee"));
            // Each report takes a code, a translated label, the category id, a fixed identifier
            // string and the Documentaire location.
            Params.AddParam(CustomReport.CreateParamsForReport("INTERNET_CDE_PREPA", LoadPack.Translate("Bons de préparation"), "custom-reports-internet", "{97785c92-dc29-4efd-9629-88cfcd21d6b06}", ParamLocation.Documentaire));
            Params.AddParam(CustomReport.CreateParamsForReport("INTERNET_CDE_PREPA_GLOBAL", LoadPack.Translate("Bon de préparation globalisé"), "custom-reports-internet", "{e20af537-e69e-48c8-ac24-9c3a37d44eed}", ParamLocation.Documentaire));
            Params.AddParam(CustomReport.CreateParamsForReport("INTERNET_CDE_BONCDE", LoadPack.Translate("Bons de commandes"), "custom-reports-internet", "{e050c995-e6ca-481c-a8c5-6240128131c5c016}", ParamLocation.Documentaire));
            Params.AddParam(CustomReport.CreateParamsForReport("INTERNET_CDE_BL", LoadPack.Translate("Bons de livraison"), "custom-reports-internet", "{97785c92-dc29-4efd-9629-88cfcd21d6b07}", ParamLocation.Documentaire));
            Params.AddParam(CustomReport.CreateParamsForReport("INTERNET_FACTURE", LoadPack.Translate("Facture Internet"), "custom-reports-internet", "{97785c92-dc29-4efd-9629-88cfcd21d6b03}", ParamLocation.Documentaire));


            // The next parameter belongs to this "VAD" category and is stored with the Common
            // location, unlike the Local options elsewhere in this method.
            Params.AddCategory(new ParamCategory("OptionsVente", "VAD", LoadPack.Translate("Vente à distance"), ""));
            Params.AddParam(new Param("VAD", "AutoGenerateFacture", LoadPack.Translate("Sortir automatiquement une facture lors de l'envoi d'un colis"),
                ParamType.BooleanType, true, ParamLocation.Common, LoadPack.Translate("Génère automatiquement la facture lorsque le colis est prêt à être envoyé.")));

            // This AddCategory overload takes an extra numeric argument, passed as 0.
            Params.AddCategory(new ParamCategory("OptionsServices", "OptionsColissimo", 0, LoadPack.Translate("Webservice Colissimo"), ""));
            // Contract number and password both default to empty and are stored locally; the
            // password uses PasswordType.
            Params.AddParam(new Param("OptionsColissimo", "ParamsColissimoContractNo", LoadPack.Translate("Numéro contrat"),
                    ParamType.StringType, "", ParamLocation.Local, LoadPack.Translate("Numéro du contrat Colissimo")));
            Params.AddParam(new Param("OptionsColissimo", "ParamsColissimoContractPassword", LoadPack.Translate("Mot de passe"),
                    ParamType.PasswordType, "", ParamLocation.Local, LoadPack.Translate("Mot de passe du service Colissimo")));
            // The default label format comes from WebserviceColissimo.FormatsEtq.PDF_A4_300dpi.
            Params.AddParam(new Param("OptionsColissimo", "ParamsColissimoFormatEtq", LoadPack.Translate("Format étiquette"),
                    ParamType.StringCombo, sydaZo.TransportIntegration.WebserviceColissimo.FormatsEtq.PDF_A4_300dpi, ParamLocation.Local, LoadPack.Translate("Format de l'étiquette Colissimo")));
            // Both print offsets are integers defaulting to 0, and their help text is empty.
            Params.AddParam(new Param("OptionsColissimo", "ParamsColissimoDecalageX", LoadPack.Translate("Décalage d'impression horizontal"),
                ParamType.IntType, 0, ParamLocation.Local, LoadPack.Translate("")));
            Params.AddParam(new Param("OptionsColissimo", "ParamsColissimoDecalageY", LoadPack.Translate("Décalage d'impression vertical"),
                ParamType.IntType, 0, ParamLocation.Local, LoadPack.Translate("")));

            // Both printer choices use WindowsPrintingCombo and default to an empty name.
            Params.AddParam(new Param("OptionsColissimo", "ParamsColissimoEtqPrinter", LoadPack.Translate("Imprimante de sortie des étiquettes"),
                ParamType.WindowsPrintingCombo, "", ParamLocation.Local, LoadPack.Translate("Nom de l'imprimante Windows sur laquelle générer l'impression de l'étiquette")));
            Params.AddParam(new Param("OptionsColissimo", "ParamsColissimoCN23Printer", LoadPack.Translate("Imprimante de sortie des CN23"),
                ParamType.WindowsPrintingCombo, "", ParamLocation.Local, LoadPack.Translate("Nom de l'imprimante Windows sur laquelle générer l'impression des formulaires CN23")));
        }
    }
}
