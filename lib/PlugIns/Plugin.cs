using System;
using IOLicence;
using LoadResources;
using TemplateObjet.ParamsControl;

namespace PlugIns
{
    /// <summary>
    /// Un module de l'application : son nom, ce que sa licence doit contenir, ses paramètres et ses entrées
    /// (tâches cron, traitements, récepteurs SOAP). Le PluginManager en crée une instance par classe trouvée.
    /// </summary>
    public abstract class Plugin
    {
        protected internal abstract string GetName();

        /// <summary>Les entrées du module.</summary>
        protected internal abstract PluginEntry[] GetEntries();

        /// <summary>Les spécifiques (modules sur mesure) que la licence doit contenir, séparés par des ; ("" : aucun).</summary>
        protected internal virtual string GetSpecificsNeed()
        {
            return "";
        }

        /// <summary>Les options que la licence doit ouvrir.</summary>
        protected internal virtual IOLicenceOptions[] GetLicenceNeed()
        {
            return new IOLicenceOptions[0];
        }

        /// <summary>Déclare les paramètres du module.</summary>
        public virtual void SetParamsList(ParamsSet Params)
        {
        }

        /// <summary>Tire des valeurs des paramètres les réglages du module.</summary>
        public virtual void ApplyParams(IParamsValues ParamsValues)
        {
        }

        /// <summary>Appelé une fois, quand le module est chargé.</summary>
        protected internal virtual void OnInitialization()
        {
        }

        public string Name { get { return GetName(); } }

        /// <summary>Null si la licence contient ce que le module demande ; sinon la raison du refus.</summary>
        public string RefusLicence(IOLicence.IOLicence licence)
        {
            IOLicenceOptions[] options = GetLicenceNeed() ?? new IOLicenceOptions[0];
            string specifiques = GetSpecificsNeed() ?? "";
            if (options.Length == 0 && specifiques.Trim(' ', ';') == "")
                return null;
            if (licence == null)
                return LoadPack.StringFormat("Le module {0} demande une licence, et il n'y en a pas de valide", Name);
            foreach (IOLicenceOptions option in options)
                if (!licence.HaveOption(option))
                    return LoadPack.StringFormat("La licence n'ouvre pas l'option {0} que demande le module {1}", option, Name);
            if (!licence.ContainsAllSpecifics(specifiques))
                return LoadPack.StringFormat("La licence n'a pas les spécifiques {0} que demande le module {1}", specifiques, Name);
            return null;
        }
    }
}
