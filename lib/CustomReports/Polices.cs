/*
 * Supplies PdfSharp with font data. Installer registers one Polices instance as the global
 * resolver. ResolveTypeface maps every request to one of two face names. GetFont turns a face name
 * into the bytes of "<face>.ttf", which Chercher finds on disk and which are then kept in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LoadResources;
using PdfSharp.Fonts;

namespace CustomReports
{
    /// <summary>
    /// Les polices des PDF : DejaVu Sans (normale, grasse) prise dans les polices du système (paquet Debian fonts-dejavu-core ;
    /// sous Windows, le dossier Fonts), incorporée aux PDF. Toute famille demandée est rendue en DejaVu Sans.
    /// </summary>
    class Polices : IFontResolver
    {
        const string Normale = "DejaVuSans", Grasse = "DejaVuSans-Bold";
        static readonly object Verrou = new object();
        readonly Dictionary<string, byte[]> _Fichiers = new Dictionary<string, byte[]>();

        /// <summary>
        /// The lock and the type test make repeated or concurrent calls install a single resolver;
        /// a resolver of another type that is already set gets replaced.
        /// </summary>
        internal static void Installer()
        {
            lock (Verrou)
                if (!(GlobalFontSettings.FontResolver is Polices))
                    GlobalFontSettings.FontResolver = new Polices();
        }

        /// <summary>
        /// familyName and italic are ignored: bold requests get "DejaVuSans-Bold", all others
        /// "DejaVuSans".
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            return new FontResolverInfo(bold ? Grasse : Normale);
        }

        public byte[] GetFont(string faceName)
        {
            // Each face file is read once and then cached for this instance; the lock serialises
            // concurrent first reads.
            lock (_Fichiers)
            {
                byte[] octets;
                if (!_Fichiers.TryGetValue(faceName, out octets))
                    _Fichiers[faceName] = octets = File.ReadAllBytes(Chercher(faceName + ".ttf"));
                return octets;
            }
        }

        /// <summary>
        /// Searches the Unix font folders, then the user's ".fonts", then the Fonts folder when the
        /// platform reports one, recursing into subfolders; the first file with that exact name
        /// wins. Folders that don't exist are skipped, and no match throws FileNotFoundException.
        /// </summary>
        static string Chercher(string fichier)
        {
            List<string> dossiers = new List<string> { "/usr/share/fonts", "/usr/local/share/fonts",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts") };
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            if (!string.IsNullOrEmpty(windows)) dossiers.Add(windows);
            foreach (string dossier in dossiers)
            {
                if (!Directory.Exists(dossier)) continue;
                foreach (string chemin in Directory.EnumerateFiles(dossier, fichier, SearchOption.AllDirectories))
                    return chemin;
            }
            throw new FileNotFoundException(LoadPack.StringFormat("Police {0} introuvable dans les polices du système (paquet fonts-dejavu-core)", fichier), fichier);
        }
    }
}
