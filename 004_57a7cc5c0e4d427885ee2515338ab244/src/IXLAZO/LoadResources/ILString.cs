/*
 * Defines text that renders itself for a culture, which callers may omit.
 */
using System.Globalization;

namespace LoadResources
{
    public interface ILString
    {
        string Translate(CultureInfo renderCulture = null);
    }
}
