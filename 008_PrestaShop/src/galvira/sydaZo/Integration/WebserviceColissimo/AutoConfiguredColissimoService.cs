/*
 * ColissimoService subclass that reads its contract number, password and label output settings
 * from a user parameter store once, in the constructor. It then only exposes them through
 * read-only properties. Two static helpers read the preferred printer names for labels and CN23
 * forms from the same store, turning an empty setting into null.
 */
using System.Text;
using TemplateObjet.ParamsControl;
using TemplateObjet;

namespace sydaZo.TransportIntegration.WebserviceColissimo
{
    public class AutoConfiguredColissimoService : ColissimoService
    {
        /// <summary>
        /// Starts as PDF_A4_300dpi; the constructor then overwrites its printing type and both
        /// offsets with the stored values.
        /// </summary>
        OutputFormat _FormatEtiquette = new OutputFormat(FormatsEtq.PDF_A4_300dpi);
        string _ContractID;
        string _ContractPW;

        public OutputFormat FormatEtiquette
        {
            get { return _FormatEtiquette; }
        }

        public string NumeroContrat
        {
            get { return this._ContractID; }
        }

        public string MotDePasse
        {
            get { return this._ContractPW; }
        }

        public static string GetPreferedPrinter(IParamsValues userParams)
        {
            string imp = userParams.GetString("ParamsColissimoEtqPrinter");
            // An empty setting means no printer chosen and is reported as null rather than as an
            // empty string.
            if (imp == "")
                return null;

            return imp;
        }

        public static string GetPreferedPrinterCN23(IParamsValues userParams)
        {
            string imp = userParams.GetString("ParamsColissimoCN23Printer");
            if (imp == "")
                return null;

            return imp;
        }
        public AutoConfiguredColissimoService(IParamsValues userParams)
            : base()
        {
            this._ContractID = userParams.GetString("ParamsColissimoContractNo");
            this._ContractPW = userParams.GetString("ParamsColissimoContractPassword");
            // The stored value is cast straight to FormatsEtq, and the X and Y offsets are read as
            // integers into the same OutputFormat.
            this._FormatEtiquette.outputPrintingType = (FormatsEtq) userParams.GetValue("ParamsColissimoFormatEtq");
            this._FormatEtiquette.x = userParams.GetInt32("ParamsColissimoDecalageX");
            this._FormatEtiquette.y = userParams.GetInt32("ParamsColissimoDecalageY");
        }
    }
}
