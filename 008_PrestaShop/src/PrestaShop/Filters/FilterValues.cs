/*
 * Appends one PrestaShop webservice filter clause to a query string being built, matching objects
 * whose property equals any of the given values. For example, property "id" with values "1" and
 * "2" makes CompleteQuery add "&filter[id]=[1|2]".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace sydaZo.PrestaShop
{
    public class FilterValues : IFilter
    {
        public string PropertyName;
        public IEnumerable<string> Values;
        /// <summary>
        /// Retourne tous les objets dont la propriété vaut l'une des valeurs données
        /// </summary>
        /// <param name="property"></param>
        /// <param name="values"></param>
        public FilterValues(string property, IEnumerable<string> values)
        {
            PropertyName = property;
            Values = values;
        }

        public void CompleteQuery(StringBuilder str)
        {
            str.Append("&");
            str.Append("filter[");
            str.Append(PropertyName);
            str.Append("]=");
            str.Append("[");
            int i = 0;
            foreach (var v in Values)
            {
                if (i != 0)
                    str.Append("|");
                // The pipe separates alternatives, so a pipe inside a value is first turned into a
                // percent sign and the value is then URL-escaped. For example, "a|b" becomes "a%b"
                // and is sent as "a%25b".
                str.Append(Uri.EscapeDataString(v.Replace("|", "%")));
                ++i;
            }
            str.Append("]");
        }        


    }
}
