using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AvForm;
using LoadResources;
using VegaControl.Templates;

namespace iCatalog.ManageWebsites
{
    /// <summary>
    /// Une fenêtre qui montre un texte : l'aperçu d'un message aux internautes (son sujet, ses copies, son corps HTML mis en texte :
    /// paragraphes, lignes de tableau, cases séparées par des tabulations) ou le rapport d'un audit.
    /// </summary>
    internal class ApercuMessage : VForm
    {
        readonly RichTextBox _Texte = new RichTextBox();
        readonly VButtonTemplate _Fermer = new VButtonTemplate();

        /// <summary>Le message (Sujet, Copies, CorpsHtml) ; ou, CorpsHtml nul, le texte Texte sous le titre Sujet.</summary>
        public ApercuMessage(string Sujet, string CorpsHtml, string Copies, string Texte = null)
        {
            Text = CorpsHtml == null ? Sujet : LoadPack.Translate("Aperçu du message");
            ClientSize = new Size(560, 420);
            StartPosition = FormStartPosition.CenterParent;
            _Texte.ReadOnly = true;
            _Texte.BackColor = SystemColors.Window;
            _Texte.Dock = DockStyle.Fill;
            _Texte.WordWrap = true;
            _Texte.Font = new Font(FontFamily.GenericSansSerif, 9F);
            Panel bas = new Panel { Dock = DockStyle.Bottom, Height = 40 };
            _Fermer.ButtonTemplate = VButtonTemplateType.Fermer;
            _Fermer.Text = LoadPack.Translate("&Fermer");
            _Fermer.Size = new Size(100, 28);
            _Fermer.Click += (s, e) => Close();
            bas.Controls.Add(_Fermer);
            bas.Layout += (s, e) => _Fermer.Location = new Point(bas.ClientSize.Width - _Fermer.Width - 8, 6);
            CancelButton = _Fermer;
            Controls.Add(_Texte);
            Controls.Add(bas);
            _Texte.Text = CorpsHtml == null ? (Texte ?? "")
                : LoadPack.Translate("Sujet : ") + Sujet + "\n"
                  + (string.IsNullOrEmpty(Copies) ? "" : LoadPack.Translate("Copie à : ") + Copies + "\n")
                  + "\n" + EnTexte(CorpsHtml);
        }

        /// <summary>Le texte que montre une page HTML simple (paragraphes, sauts de ligne, listes, tableaux).</summary>
        internal static string EnTexte(string html)
        {
            string t = Regex.Replace(html ?? "", @"<(head|style|script)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\s*\n\s*", " ");
            t = Regex.Replace(t, @"<br\s*/?>|</(p|div|tr|h[1-6]|li|table|thead|tbody|ul|ol)>", "\n", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"<li[^>]*>", "• ", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"</t[dh]>", "\t", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"<[^>]+>", "");
            t = WebUtility.HtmlDecode(t);
            t = Regex.Replace(t, @"[ ]*\n[ ]*", "\n");
            t = Regex.Replace(t, @"\n{3,}", "\n\n");
            return t.Trim();
        }
    }
}
