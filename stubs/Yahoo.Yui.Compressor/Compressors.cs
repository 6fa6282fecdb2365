// Stand-in for the YUI Compressor for .NET (package YUICompressor.NET, not served here): its two compressors,
// as HttpResourceFromStream calls them, hand the work on to the NuGet package NUglify.
using System;
using NUglify;

namespace Yahoo.Yui.Compressor
{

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
