/*
 * Exercises the LoadPack localisation and formatting helpers. The built executable is launched
 * under mono to check that its output language follows the --lang option. Static calls check
 * translation fallback, LocalizableString, size and duration formatting, and image resizing and
 * encoding. The tests share only the database fixture, whose URL is passed to the executable on
 * its command line.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using LoadResources;
using Xunit;

namespace Ralrifen.Tests.LoadResources
{
    [Collection("db")]
    public class LoadPackTests
    {
        readonly DbFixture _Db;
        public LoadPackTests(DbFixture db) { _Db = db; }

        static readonly CultureInfo English = CultureInfo.GetCultureInfo("en-US");

        /// <summary>
        /// Runs the executable found in the test output directory under mono and returns all of its
        /// standard output. The output is read to the end before WaitForExit so that the child
        /// cannot block on a full pipe. Standard error is not redirected, so it is not part of the
        /// result.
        /// </summary>
        static string RunStart(string args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ralrifen.exe");
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void StartSpeaksTheLanguageGivenByLang()
        {
            Assert.Contains("Database open: ", RunStart("--lang en-US --db " + _Db.Url));
            // Without --lang the same command prints the French wording, so this call expects the
            // French form of the open-database line.
            Assert.Contains("Base ouverte : ", RunStart("--db " + _Db.Url));
        }

        [Fact]
        public void TextsWithoutTranslationFallBackToTheSource()
        {
            // A text with no translation comes back unchanged, whether the culture is English or
            // German.
            Assert.Equal("Texte sans traduction", LoadPack.Translate(English, "Texte sans traduction"));
            Assert.Equal("jours", LoadPack.Translate(CultureInfo.GetCultureInfo("de-DE"), "jours"));
            Assert.Equal("Commande inconnue : x", LoadPack.StringFormat("Commande inconnue : {0}", "x"));
            Assert.Equal("Commande inconnue : x", "Commande inconnue : {0}".ToLString("x").Translate(English));

            LocalizableString text = new LocalizableString { French = "jours", English = "days" };
            Assert.Equal("days", text.Translate(English));
            Assert.Equal("jours", text.Translate(CultureInfo.GetCultureInfo("fr-FR")));
            Assert.True(text.IsSame((LocalizableString)text.Clone()));
        }

        [Fact]
        public void SizesAndDurationsAreFormatted()
        {
            CultureInfo fr = CultureInfo.GetCultureInfo("fr-FR");
            // 512 stays in bytes and 2048 becomes 2 ko. With the boolean set, 1500000 becomes 1,50
            // mio., with two decimals and the French decimal comma.
            Assert.Equal("512 o.", LoadPack.FormatSize(fr, false, 512L));
            Assert.Equal("2 ko.", LoadPack.FormatSize(fr, false, 2048L));
            Assert.Equal("1,50 mio.", LoadPack.FormatSize(fr, true, 1500000L));
            Assert.Equal("1jours 2heures 3mins 4secs", LoadPack.FormatDuration(new TimeSpan(1, 2, 3, 4)));
            // The approximate form keeps only the largest unit: 2 h 3 min 4 s gives 2h.
            Assert.Equal("2h", LoadPack.FormatApproxDuration(new TimeSpan(2, 3, 4)));
        }

        [Fact]
        public void ImagesAreResizedAndSaved()
        {
            using (Bitmap src = new Bitmap(200, 100))
            {
                // The 200×100 source keeps its 2:1 ratio when scaled with 50, giving 50×25.
                using (Bitmap small = LoadPack.RetailImg(src, 50))
                    Assert.Equal(new Size(50, 25), small.Size);
                // With true the result takes the full 60×60 box; with false it shrinks to the
                // fitted 60×30.
                using (Image box = LoadPack.RetailImg(src, 60, 60, true, Color.White))
                    Assert.Equal(new Size(60, 60), box.Size);
                using (Image fit = LoadPack.RetailImg(src, 60, 60, false, Color.White))
                    Assert.Equal(new Size(60, 30), fit.Size);

                // Bmp is passed, yet the first two bytes are the JPEG start marker FF D8, so this
                // call produces JPEG data.
                byte[] hiRes = LoadPack.HiResSaveImg(src, ImageFormat.Bmp);
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { hiRes[0], hiRes[1] });
                MemoryStream png = new MemoryStream();
                LoadPack.SaveImage(src, png, ImageFormat.Png);
                // 0x89 is the first byte of the PNG signature.
                Assert.Equal(0x89, png.ToArray()[0]);
                MemoryStream jpeg = new MemoryStream();
                LoadPack.SaveImage(src, jpeg, ImageFormat.Jpeg);
                // The JPEG output is decoded again and its format is identified by GUID.
                using (Image back = Image.FromStream(jpeg))
                    Assert.Equal(ImageFormat.Jpeg.Guid, back.RawFormat.Guid);
            }
        }
    }
}
