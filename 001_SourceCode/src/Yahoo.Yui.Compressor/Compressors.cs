using System;
using NUglify;

namespace Yahoo.Yui.Compressor
{
    // The YUI Compressor for .NET (package YUICompressor.NET) is not served here: these two classes give its
    // Compress calls, as HttpResourceFromStream uses them, over the NuGet package NUglify.

    /// <summary>Minifie un script JavaScript.</summary>
    public class JavaScriptCompressor
    {
        public string Compress(string source) { return Result(Uglify.Js(source)); }

        internal static string Result(UglifyResult result)
        {
            if (result.HasErrors) throw new FormatException(string.Join("; ", result.Errors));
            return result.Code;
        }
    }

    /// <summary>Minifie une feuille de style CSS.</summary>
    public class CssCompressor
    {
        public string Compress(string source) { return JavaScriptCompressor.Result(Uglify.Css(source)); }
    }
}
