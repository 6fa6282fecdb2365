/*
 * Caches, per API version and CLR type, the reflected mapping between PrestaShop field names and
 * the type's properties, so the reflection runs once per key. GetProperties looks the entry up by
 * a key made of the version and the type's full name, creates an empty entry when absent, and
 * fills it on first use. The class-level ignore attribute gives the set of field names to clean,
 * and the property-level attributes give the name-to-property map. In both cases the attribute
 * with the highest SpecificVersion not above the requested version is the one used.
 */
using System;
using System.Collections.Generic;
using sydaZo.PrestaShop.Objects;
using sydaZo.PrestaShop.Types;
using System.Collections.Concurrent;
using System.Reflection;

namespace sydaZo.PrestaShop
{
    internal static class PrestaShopMegaCache
    {
        public class TypeInfo
        {
            public ConcurrentDictionary<string, PrestaShopProperty> Properties;
            public HashSet<string> PropertiesToClean = new HashSet<string>();
        }


        static ConcurrentDictionary<string, TypeInfo> _CacheForTypes = new ConcurrentDictionary<string, TypeInfo>();
        public static TypeInfo GetProperties(Type objectType, Version version)
        {
            TypeInfo cache;
            // l'originalName est qui permet de décrire de manière unique le type
            var originalName = string.Format("{0:F2}-{1}", version, objectType.FullName);
            if (!_CacheForTypes.TryGetValue(originalName, out cache))
            {
                cache = new TypeInfo();
                _CacheForTypes.TryAdd(originalName, cache);
            }
            // A null Properties means reflection has not yet run for this key, so an entry created
            // above or left unfilled earlier is completed here.
            if (cache.Properties == null)
            {
                PrestaShopIgnoreAttribute propertyVersion = null;
                var attributes = objectType.GetCustomAttributes(typeof(PrestaShopIgnoreAttribute), false) as object[];
                foreach (PrestaShopIgnoreAttribute att in attributes)
                {
                    // For example, with attributes for 1.5 and 1.6, a requested version of 1.6
                    // picks 1.6, a requested 1.5 picks 1.5, and a requested 1.4 picks none, so
                    // nothing is cleaned.
                    if (att.SpecificVersion <= version)
                        if (propertyVersion == null || att.SpecificVersion > propertyVersion.SpecificVersion)
                            propertyVersion = att;
                }
                if (propertyVersion != null && propertyVersion.Names != null)
                    foreach (var att in propertyVersion.Names)
                        cache.PropertiesToClean.Add(att.ToLower());



                ConcurrentDictionary<string, PrestaShopProperty> props;
                props = new ConcurrentDictionary<string, PrestaShopProperty>();

                foreach (PropertyInfo prop in objectType.GetProperties())
                {
                    PrestaShopAttribute propAtt = null;
                    foreach (PrestaShopAttribute att in prop.GetCustomAttributes(typeof(PrestaShopAttribute), false))
                    {
                        if (att.SpecificVersion <= version)
                            if (propAtt == null || att.SpecificVersion > propAtt.SpecificVersion)
                                propAtt = att;
                    }
                    // A property is mapped only when an attribute was chosen, that attribute
                    // carries a name, and the property type derives from PrestaShopBaseType.
                    // Entries are keyed by the attribute name, and a later property with the same
                    // name is dropped by TryAdd.
                    if (propAtt != null && propAtt.Name != null
                        && prop.PropertyType.IsSubclassOf(typeof(PrestaShopBaseType)))
                        props.TryAdd(propAtt.Name, new PrestaShopProperty(prop, propAtt));

                }
                cache.Properties = props;
            }
            return cache;
        }
    }
}
