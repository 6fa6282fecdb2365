using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using AvForm;
using AvForm.FormFlottante;
using LienSGBDM;
using Listes;
using LoadResources;
using norteRo.Metier.BaseSetup;
using RepMetier;
using Templates;
using VegaControl;
using VegaControl.Templates;

namespace Ralrifen
{
    /// <summary>
    /// ralrifen open sur un écran qui n'est pas une fenêtre :
    /// - une fiche (Listes.IBrowseRecordFormTemplate, ex. iCatalog.ManageWebsites.WebsiteModif) s'ouvre dans sa fenêtre, sur
    ///   l'enregistrement reference=N (sans reference : création), comme depuis la liste qui l'ouvre d'habitude ;
    /// - un onglet de la fiche magasin (un AvForm.FormFlottante.TabForm qui est un RepMetier.IPluginMetier, ex.
    ///   iCatalog.PluginsBaseSetup.Magasin) s'ouvre dans la fenêtre de paramétrage du magasin de la session (--magasin) : le magasin
    ///   (norteRo MetierMagasin) est chargé avec les PluginMetiers de l'onglet, et « Enregistrer » sauvegarde le magasin avec eux.
    /// </summary>
    public static partial class Hote
    {
        /// <summary>Vrai si ralrifen open sait montrer ce type d'écran, qui n'est pas une fenêtre.</summary>
        static bool EstHebergeable(Type type)
        {
            return typeof(IBrowseRecordFormTemplate).IsAssignableFrom(type)
                || (typeof(TabForm).IsAssignableFrom(type) && typeof(IPluginMetier).IsAssignableFrom(type));
        }

        /// <summary>La fenêtre qui montre la fiche ou l'onglet de ce type ; nom=valeur : reference=N pour une fiche.</summary>
        static Form FenetreHote(Type type, IList<string> affectations, long? magasin)
        {
            Dictionary<string, string> valeurs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string a in affectations)
            {
                int egal = a.IndexOf('=');
                if (egal <= 0) throw new ArgumentException(LoadPack.StringFormat("Argument « {0} » : il faut nom=valeur", a));
                valeurs[a.Substring(0, egal)] = a.Substring(egal + 1);
            }
            if (typeof(IBrowseRecordFormTemplate).IsAssignableFrom(type))
            {
                string reference;
                valeurs.TryGetValue("reference", out reference);
                foreach (string nom in valeurs.Keys)
                    if (!string.Equals(nom, "reference", StringComparison.OrdinalIgnoreCase))
                        throw new ArgumentException(LoadPack.StringFormat("La fiche {0} ne prend que reference=N, pas « {1} »", type.FullName, nom));
                // Dans le programme, les fiches d'un assemblage qui a des fenêtres de gestion (ex. WebsiteModif, WebsitePrestaShop et
                // WebsitesList) ne s'ouvrent que depuis elles, qui ne permettent de créer et de modifier qu'avec leurs droits (Rights) :
                // ouverte seule, la fiche les demande aussi.
                foreach (Type t in type.Assembly.GetTypes().Where(x => typeof(ManagingWindow).IsAssignableFrom(x) && !x.IsAbstract))
                    using (ManagingWindow gestion = (ManagingWindow)Activator.CreateInstance(t))
                        if (gestion.Rights != 0 && !SGBDM.Replicateur.CurrentRights.ContainsAll(gestion.Rights))
                            throw new UnauthorizedAccessException(LoadPack.StringFormat("Droits insuffisants pour la fiche {0} (il faut le droit {1} de {2})",
                                type.FullName, (int)gestion.Rights, t.FullName));
                IBrowseRecordFormTemplate fiche = (IBrowseRecordFormTemplate)Activator.CreateInstance(type);
                Form fenetre = fiche.CreateRecordWindow(null);
                fiche.LoadData(reference ?? "", false);
                return fenetre;
            }
            if (valeurs.Count > 0)
                throw new ArgumentException(LoadPack.StringFormat("L'onglet {0} ne prend pas d'argument", type.FullName));
            if (magasin == null)
                throw new ArgumentException(LoadPack.StringFormat("L'onglet {0} se montre dans la fiche d'un magasin : donnez-le (--magasin N)", type.FullName));
            return new FicheMagasin(magasin.Value, (TabForm)Activator.CreateInstance(type));
        }

        /// <summary>
        /// La fiche d'un magasin avec un onglet de module (IPluginMetier) : le magasin est chargé avec les PluginMetiers de l'onglet, puis
        /// enregistré avec eux.
        /// </summary>
        public class FicheMagasin : VForm
        {
            readonly long _NoMagasin;
            readonly TabForm _Onglet;
            readonly VLabel _Magasin = new VLabel();
            readonly VButtonTemplate _Enregistrer = new VButtonTemplate();
            readonly VButtonTemplate _Fermer = new VButtonTemplate();
            MetierMagasin _Metier;

            public FicheMagasin(long NoMagasin, TabForm Onglet)
            {
                _NoMagasin = NoMagasin;
                _Onglet = Onglet;
                Text = LoadPack.Translate("Paramétrage du magasin");
                Size taille = Onglet.Size;
                VTabControl onglets = new VTabControl { Dock = DockStyle.Fill };
                VTabPage page = new VTabPage { Text = Onglet.Titre };
                Onglet.Dock = DockStyle.Fill;
                page.Controls.Add(Onglet);
                onglets.TabPages.Add(page);
                _Magasin.Dock = DockStyle.Top;
                _Magasin.Height = 24;
                _Magasin.TextAlign = ContentAlignment.MiddleLeft;
                _Magasin.Font = new Font(Font, FontStyle.Bold);
                Panel bas = new Panel { Dock = DockStyle.Bottom, Height = 40 };
                _Enregistrer.ButtonTemplate = VButtonTemplateType.Enregistrer;
                _Enregistrer.Text = LoadPack.Translate("&Enregistrer");
                _Enregistrer.Size = new Size(110, 28);
                _Enregistrer.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                _Enregistrer.Enabled = false;
                _Enregistrer.Click += (s, e) => Enregistrer();
                _Fermer.ButtonTemplate = VButtonTemplateType.Fermer;
                _Fermer.Text = LoadPack.Translate("&Fermer");
                _Fermer.Size = new Size(100, 28);
                _Fermer.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                _Fermer.Click += (s, e) => Close();
                bas.Controls.Add(_Enregistrer);
                bas.Controls.Add(_Fermer);
                bas.Layout += (s, e) =>
                {
                    _Fermer.Location = new Point(bas.ClientSize.Width - _Fermer.Width - 8, 6);
                    _Enregistrer.Location = new Point(_Fermer.Left - _Enregistrer.Width - 6, 6);
                };
                CancelButton = _Fermer;
                ClientSize = new Size(Math.Max(taille.Width + 12, 440), taille.Height + 24 + 40 + 30);
                Controls.Add(onglets);
                Controls.Add(_Magasin);
                Controls.Add(bas);
                // Le magasin est lu avant que l'onglet ne paraisse : l'onglet s'y rattache en s'affichant (PluginMetier chargés).
                Charger();
            }

            void Charger()
            {
                List<PluginMetier> plugins = ((IPluginMetier)_Onglet).PluginMetiers;
                MetierMagasin metier = null;
                SGBDM.Action(this,
                    c => metier = MetierMagasin.LoadFromMagasin(c, _NoMagasin.ToString(CultureInfo.InvariantCulture), plugins, SGBDM.Replicateur.CurrentLicence),
                    t =>
                    {
                        _Metier = metier;
                        _Magasin.Text = LoadPack.StringFormat("Magasin {0} : {1}", metier.GetMagasinCodeMagasin(), metier.GetMagasinNom());
                        _Enregistrer.Enabled = true;
                    });
            }

            /// <summary>Enregistre le magasin, et avec lui ce que l'onglet a modifié.</summary>
            public void Enregistrer()
            {
                if (_Metier == null) return;
                MetierMagasin metier = _Metier;
                SGBDM.Action(this, c => metier.Sauvegarde(c, true),
                    t => new VCtrlHotSpot(_Enregistrer, LoadPack.Translate("Enregistrement"), LoadPack.Translate("Le magasin est enregistré."),
                        AvForm.HotSpot.VCtrlHotSpotMode.Auto));
            }
        }
    }
}
