/*
 * Shows a site's key read-only and lets the user draw a new one. The caller passes the current key
 * and a function that creates and records a new key; the dialog itself stores nothing and only
 * displays what it receives. Montrer refreshes the key box and the explanation together, and the
 * explanation's wording depends on whether the key is empty.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AvForm;
using LoadResources;
using VegaControl;
using VegaControl.Templates;

namespace iCatalog.ManageWebsites
{
    /// <summary>
    /// La clé d'un site iPolarisStore (si_site.auth_id) : celle qu'il faut donner au site pour que le serveur et lui se reconnaissent
    /// (ses 16 premiers caractères chiffrent les envois). « Nouvelle clé » en tire une autre, prise par la fiche du site et enregistrée
    /// avec elle ; le site doit alors recevoir la nouvelle.
    /// </summary>
    internal class CleSite : VForm
    {
        readonly VTextBox _Cle = new VTextBox();
        readonly VLabel _Explication = new VLabel();
        readonly VButton _Nouvelle = new VButton();
        readonly VButtonTemplate _Fermer = new VButtonTemplate();

        public CleSite(string Cle, Func<string> Nouvelle)
        {
            Text = LoadPack.Translate("Clé du site Internet");
            ClientSize = new Size(420, 130);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            _Explication.Location = new Point(12, 10);
            _Explication.Size = new Size(396, 32);
            _Cle.Location = new Point(12, 46);
            _Cle.Size = new Size(396, 20);
            _Cle.ReadOnly = true;
            _Cle.Font = new Font(FontFamily.GenericMonospace, 9F);
            _Nouvelle.Name = "vButtonNouvelleCle";
            _Nouvelle.Text = LoadPack.Translate("&Nouvelle clé");
            _Nouvelle.Location = new Point(12, 88);
            _Nouvelle.Size = new Size(120, 28);
            _Nouvelle.Click += (s, e) =>
            {
                // Replacing an existing key needs confirmation first. An empty key is replaced
                // without asking, since no site can depend on it yet.
                if (_Cle.Text != "" && MessageBox.Show(this, LoadPack.Translate("Le site devra recevoir la nouvelle clé pour rester synchronisé. Remplacer la clé ?"),
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                // The callback is what keeps the new key on the caller's side, for its next save;
                // this dialog only shows the returned value.
                Montrer(Nouvelle());
            };
            _Fermer.ButtonTemplate = VButtonTemplateType.Fermer;
            _Fermer.Text = LoadPack.Translate("&Fermer");
            _Fermer.Location = new Point(308, 88);
            _Fermer.Size = new Size(100, 28);
            _Fermer.Click += (s, e) => Close();
            CancelButton = _Fermer;
            Controls.AddRange(new Control[] { _Explication, _Cle, _Nouvelle, _Fermer });
            // A null key is shown as empty, which selects the "no key yet" explanation.
            Montrer(Cle ?? "");
        }

        void Montrer(string cle)
        {
            _Cle.Text = cle;
            _Explication.Text = cle == ""
                ? LoadPack.Translate("Ce site n'a pas encore de clé : il n'est pas synchronisé. Tirez-en une, puis enregistrez la fiche.")
                : LoadPack.Translate("Donnez cette clé au site Internet (elle est enregistrée avec la fiche) :");
        }
    }
}
