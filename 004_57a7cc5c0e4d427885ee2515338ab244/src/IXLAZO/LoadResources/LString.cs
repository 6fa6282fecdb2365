/*
 * Holds text plus optional format arguments and renders them through LoadPack on Translate or
 * ToString; a null argument array selects plain translation, anything else selects formatting.
 */
using System.Globalization;

namespace LoadResources
{
    public class LString : ILString
    {
        public readonly string Txt;
        public readonly object[] Args;

        public LString(string txt)
        {
            Txt = txt;
            Args = null;
        }

        public LString(string txt, object arg1)
        {
            Txt = txt;
            Args = new object[] {arg1};
        }

        public LString(string txt, object arg1, object arg2)
        {
            Txt = txt;
            Args = new object[] {arg1, arg2};
        }

        /// <summary>
        /// The array is stored as given, so passing null here behaves like the text-only
        /// constructor.
        /// </summary>
        public LString(string txt, object[]  args)
        {
            Txt = txt;
            Args = args;
        }

        public string Translate(CultureInfo renderCulture = null)
        {
            if (renderCulture == null)
            {
                renderCulture = LoadPack.CurrentCulture;
            }

            // An empty array still goes to formatting; only a null array skips it.
            if (Args == null)
            {
                return LoadPack.Translate(renderCulture, Txt);
            }
            else
            {
                return LoadPack.StringLangFormat(renderCulture, Txt, Args);
            }
        }

        public override string ToString()
        {
            return Translate();
        }

        public static readonly LString Empty = new LString("");
    }
}
