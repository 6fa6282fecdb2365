using logger;

namespace RepCommon
{
    /// <summary>Les messages courants des bulles de saisie (AvForm.VCtrlHotSpot) : une erreur de saisie de l'utilisateur.</summary>
    public static class CodeMessages
    {
        /// <summary>Une information obligatoire n'est pas donnée.</summary>
        public static UEG_Error CM01
        {
            get { return new UEG_Error((int)ErrorType.UserBAD, LoadResources.LoadPack.Translate("Cette information est obligatoire : elle doit être renseignée.")); }
        }
    }
}
