using IOLicence;
using TemplateObjet.ParamsControl;

namespace RepGestionBase
{
    /// <summary>Ce que l'hôte donne au contexte : les paramètres de l'utilisateur, ses droits et la licence.</summary>
    public partial class ContexteMetier
    {
        /// <summary>Les valeurs des paramètres du profil qui travaille.</summary>
        public IParamsValues UserParams { get; set; }

        /// <summary>Les droits de l'utilisateur (aucun si l'hôte ne les a pas donnés).</summary>
        public Rights Rights { get; set; } = new Rights(false);

        /// <summary>La licence de l'installation, null si elle n'a pas été accordée.</summary>
        public global::IOLicence.IOLicence IOLicence { get; set; }
    }
}
