using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace VegaControl.Templates
{
    /// <summary>Les modèles de boutons : chacun donne l'image, le résultat de dialogue et les couleurs du bouton.</summary>
    public enum VButtonTemplateType
    {
        /// <summary>Valider (image « Ok », résultat OK).</summary>
        OK = 0,
        /// <summary>Annuler (image « Annuler », résultat Cancel).</summary>
        Cancel = 1,
        /// <summary>Annuler la saisie (image « Annuler », résultat Cancel).</summary>
        Annuler = 2,
        /// <summary>Annuler, sans image.</summary>
        btCancel = 3,
        /// <summary>Fermer la fenêtre (image « Fermer », résultat Cancel).</summary>
        Fermer = 4,
        /// <summary>Enregistrer (image « Enregistrer », résultat OK).</summary>
        Enregistrer = 5,
        /// <summary>Modifier, sur fond jaune (image « Modifier »).</summary>
        ModifierJaune = 6,
        /// <summary>Quitter, sur fond rouge (image « Quitter », résultat Cancel).</summary>
        QuitterRouge = 7,
        /// <summary>Image et texte libres (ImageFromIconPack, Text) : le modèle n'impose rien.</summary>
        MultiImageTexte = 8,
    }

    /// <summary>
    /// Un bouton fait sur un modèle (ButtonTemplate) : le modèle lui donne son texte, son image, son résultat de dialogue et ses
    /// couleurs ; le texte et l'image donnés après le modèle le précisent.
    /// </summary>
    public class VButtonTemplate : VButton
    {
        VButtonTemplateType _ButtonTemplate = VButtonTemplateType.MultiImageTexte;

        public VButtonTemplate()
        {
            IconSize = 32;
            TextImageRelation = TextImageRelation.ImageBeforeText;
        }

        [DefaultValue(VButtonTemplateType.MultiImageTexte)]
        public VButtonTemplateType ButtonTemplate
        {
            get { return _ButtonTemplate; }
            set
            {
                _ButtonTemplate = value;
                Appliquer();
            }
        }

        /// <summary>Le texte du modèle (traduit).</summary>
        void Legende(string Texte)
        {
            Text = LoadResources.LoadPack.Translate(Texte);
        }

        void Appliquer()
        {
            UseVisualStyleBackColor = true;
            switch (_ButtonTemplate)
            {
                case VButtonTemplateType.OK:
                    Legende("&OK");
                    ImageFromIconPack = "Ok";
                    DialogResult = DialogResult.OK;
                    break;
                case VButtonTemplateType.Cancel:
                case VButtonTemplateType.Annuler:
                    Legende("&Annuler");
                    ImageFromIconPack = "Annuler";
                    DialogResult = DialogResult.Cancel;
                    break;
                case VButtonTemplateType.btCancel:
                    Legende("&Annuler");
                    Image = null;
                    DialogResult = DialogResult.Cancel;
                    break;
                case VButtonTemplateType.Fermer:
                    Legende("&Fermer");
                    ImageFromIconPack = "Fermer";
                    DialogResult = DialogResult.Cancel;
                    break;
                case VButtonTemplateType.Enregistrer:
                    Legende("&Enregistrer");
                    ImageFromIconPack = "Enregistrer";
                    DialogResult = DialogResult.OK;
                    break;
                case VButtonTemplateType.ModifierJaune:
                    Legende("&Modifier");
                    ImageFromIconPack = "Modifier";
                    BackColor = Color.FromArgb(255, 236, 140);
                    UseVisualStyleBackColor = false;
                    break;
                case VButtonTemplateType.QuitterRouge:
                    Legende("&Quitter");
                    ImageFromIconPack = "Quitter";
                    BackColor = Color.FromArgb(230, 80, 70);
                    ForeColor = Color.White;
                    UseVisualStyleBackColor = false;
                    DialogResult = DialogResult.Cancel;
                    break;
            }
        }
    }

    /// <summary>
    /// Un texte d'explication des écrans, précédé de son image (Image, ImageAlign) ; ColorFix : il garde ses couleurs d'aide
    /// (fond et texte des bulles d'aide du système), sinon il prend celles de son parent.
    /// </summary>
    public class VExplainations : Label
    {
        bool _ColorFix;

        public VExplainations()
        {
            ImageAlign = ContentAlignment.TopLeft;
            TextAlign = ContentAlignment.TopLeft;
            BorderStyle = BorderStyle.None;
        }

        [DefaultValue(false)]
        public bool ColorFix
        {
            get { return _ColorFix; }
            set
            {
                _ColorFix = value;
                if (value)
                {
                    BackColor = SystemColors.Info;
                    ForeColor = SystemColors.InfoText;
                }
                else
                {
                    ResetBackColor();
                    ResetForeColor();
                }
            }
        }
    }
}
