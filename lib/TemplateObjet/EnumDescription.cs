using System;
using System.ComponentModel;
using System.Reflection;

namespace TemplateObjet
{
    public static class EnumDescription
    {
        /// <summary>Le texte de l'attribut [Description] de la valeur, traduit ; sinon son nom.</summary>
        public static string ReturnDescription(this Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            if (field != null)
                foreach (DescriptionAttribute attr in field.GetCustomAttributes(typeof(DescriptionAttribute), false))
                    return LoadResources.LoadPack.Translate(attr.Description);
            // Une valeur qui a plusieurs noms (alias) : la description de celui de ses noms qui en a une.
            foreach (FieldInfo autre in value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static))
                if (Equals(autre.GetValue(null), value))
                    foreach (DescriptionAttribute attr in autre.GetCustomAttributes(typeof(DescriptionAttribute), false))
                        return LoadResources.LoadPack.Translate(attr.Description);
            return value.ToString();
        }
    }

    /// <summary>Marque un champ qui ne doit pas être copié quand l'objet est cloné.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class NonCloneAttribute : Attribute { }
}
