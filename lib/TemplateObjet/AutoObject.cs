using System;
using System.Reflection;

namespace TemplateObjet
{
    public static class AutoObject
    {
        static readonly MethodInfo _MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Copie superficielle de l'objet (sans passer par un constructeur) : chaque champ est copié, sauf ceux marqués
        /// [NonClone], qui gardent leur valeur par défaut.
        /// </summary>
        public static object StaticClone(object source)
        {
            if (source == null) return null;
            object copie = _MemberwiseClone.Invoke(source, null);
            for (Type type = source.GetType(); type != null && type != typeof(object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.IsDefined(typeof(NonCloneAttribute), false))
                        field.SetValue(copie, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            return copie;
        }
    }
}
