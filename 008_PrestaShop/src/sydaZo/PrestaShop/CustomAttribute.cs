/*
 * Defines two attributes that tie classes and properties to PrestaShop web service fields, each
 * tagged with a version held as System.Version. PrestaShopIgnoreAttribute lists field names on a
 * class for one version, and PrestaShopAttribute gives a property its field name and a read-only
 * flag. Both allow several instances on one target.
 */
using System;

namespace sydaZo.PrestaShop.Objects
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PrestaShopIgnoreAttribute : Attribute
    {
        public Version SpecificVersion;
        public string[] Names;

        public PrestaShopIgnoreAttribute(string specificVersion, params string[] names)
        {
            // A null version becomes Version 0.0 because the Version string constructor does not
            // accept null. A malformed string such as "1.x" throws a FormatException.
            if (specificVersion == null)
                SpecificVersion = new Version();
            else
                SpecificVersion = new Version(specificVersion);
            Names = names;
        }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class PrestaShopAttribute : Attribute
    {
        public Version SpecificVersion;
        public string Name;
        public bool ReadOnly;

        /// <summary>
        /// Only the name is required. With no version and no readOnly argument, the attribute
        /// carries version 0.0 and is writable.
        /// </summary>
        public PrestaShopAttribute(string name, string specificVersion = null, bool readOnly = false)
        {
            if(specificVersion == null)
                SpecificVersion = new Version();
            else
                SpecificVersion = new Version(specificVersion);
            Name = name;
            ReadOnly = readOnly;
        }
    }
}
