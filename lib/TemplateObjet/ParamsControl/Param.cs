using System;

namespace TemplateObjet.ParamsControl
{
    /// <summary>Une catégorie de paramètres (un nœud de l'arbre des paramètres).</summary>
    public class ParamCategory
    {
        public readonly string Parent;
        public readonly string Name;
        public readonly int Ordre;
        public readonly string Libelle;
        public readonly string Icone;

        public ParamCategory(string parent, string name, string libelle, string icone) : this(parent, name, 0, libelle, icone) { }

        public ParamCategory(string parent, string name, int ordre, string libelle, string icone)
        {
            Parent = parent ?? "";
            Name = name;
            Ordre = ordre;
            Libelle = libelle;
            Icone = icone;
        }
    }

    /// <summary>Un paramètre déclaré par un module : sa catégorie, son nom, sa valeur par défaut et où sa valeur est gardée.</summary>
    public class Param
    {
        public readonly string Category;
        public readonly string Name;
        public readonly int Ordre;
        public readonly string Libelle;
        public readonly ParamType Type;
        public readonly object DefaultValue;
        public readonly ParamLocation Location;
        public readonly string Aide;
        /// <summary>Les valeurs proposées (énumérations), toutes si null.</summary>
        public readonly Array Choix;

        public Param(string category, string name, string libelle, ParamType type, object defaultValue, ParamLocation location, string aide, Array choix = null)
            : this(category, name, 0, libelle, type, defaultValue, location, aide, choix) { }

        public Param(string category, string name, int ordre, string libelle, ParamType type, object defaultValue, ParamLocation location, string aide, Array choix = null)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException(LoadResources.LoadPack.Translate("Un paramètre doit avoir un nom"));
            Category = category;
            Name = name;
            Ordre = ordre;
            Libelle = libelle;
            Type = type;
            DefaultValue = defaultValue;
            Location = location;
            Aide = aide;
            Choix = choix;
        }
    }

    /// <summary>Le paramètre Param n'est en vigueur que si le paramètre DependsOn vaut Value ; sinon il garde sa valeur par défaut.</summary>
    public class ParamDependency
    {
        public readonly string Param;
        public readonly string DependsOn;
        public readonly object Value;

        public ParamDependency(string param, string dependsOn, object value)
        {
            Param = param;
            DependsOn = dependsOn;
            Value = value;
        }
    }
}
