/*
 * Pairs a reflected property with one PrestaShopAttribute found on it. Both fields are readonly,
 * so the pairing cannot change after construction.
 */
using System.Collections.Concurrent;
using System.Reflection;
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
    class PrestaShopProperty
    {
        public readonly PropertyInfo PropInfos;
        public readonly PrestaShopAttribute Attributes;

        public PrestaShopProperty(PropertyInfo propInfo, PrestaShopAttribute attr)
        {
            PropInfos = propInfo;
            Attributes = attr;
        }
    }
}
