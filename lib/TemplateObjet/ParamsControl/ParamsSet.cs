using System;
using System.Collections.Generic;

namespace TemplateObjet.ParamsControl
{
    /// <summary>L'ensemble des paramètres que les modules déclarent (Plugin.SetParamsList) : catégories, paramètres, dépendances.</summary>
    public class ParamsSet
    {
        readonly Dictionary<string, ParamCategory> _Categories = new Dictionary<string, ParamCategory>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Param> _Params = new Dictionary<string, Param>(StringComparer.OrdinalIgnoreCase);
        readonly List<ParamDependency> _Dependencies = new List<ParamDependency>();

        public IEnumerable<ParamCategory> Categories { get { return _Categories.Values; } }
        public IEnumerable<Param> Params { get { return _Params.Values; } }

        /// <summary>Ajoute une catégorie ; une catégorie déjà déclarée (par un autre module) est gardée telle quelle.</summary>
        public void AddCategory(ParamCategory category)
        {
            if (!_Categories.ContainsKey(category.Name))
                _Categories.Add(category.Name, category);
        }

        /// <summary>Ajoute un paramètre ; une nouvelle déclaration du même nom remplace la précédente.</summary>
        public void AddParam(Param param)
        {
            _Params[param.Name] = param;
        }

        public void AddDependency(ParamDependency dependency)
        {
            _Dependencies.Add(dependency);
        }

        /// <summary>Le paramètre déclaré sous ce nom (sans tenir compte de la casse), null sinon.</summary>
        public Param GetParam(string name)
        {
            Param param;
            return _Params.TryGetValue(name, out param) ? param : null;
        }

        /// <summary>Les dépendances dont le paramètre dépend.</summary>
        public IEnumerable<ParamDependency> GetDependencies(string name)
        {
            return _Dependencies.FindAll(d => string.Equals(d.Param, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
