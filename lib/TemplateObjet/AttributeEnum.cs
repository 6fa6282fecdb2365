using System;
using TemplateObjet.Interfaces;

namespace TemplateObjet
{
    /// <summary>Lit la donnée (Tag) de l'attribut T posé sur une valeur d'énumération.</summary>
    public static class AttributeEnum<T> where T : Attribute, IAttributeEnum
    {
        /// <summary>Le Tag de l'attribut T de la valeur ; null si la valeur n'en porte pas.</summary>
        public static object Return(Enum value)
        {
            System.Reflection.FieldInfo field = value.GetType().GetField(value.ToString());
            if (field == null) return null;
            foreach (T attr in field.GetCustomAttributes(typeof(T), false))
                return attr.Tag;
            return null;
        }
    }
}
